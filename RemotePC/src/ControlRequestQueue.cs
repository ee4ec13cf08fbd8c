/*
 * Runs asynchronous operations one at a time; a waiting caller can cancel before its turn starts.
 */
namespace RemotePC;

internal sealed class ControlRequestQueue
{
    private readonly SemaphoreSlim gate = new(1, 1);
    internal async Task Run(Func<Task> operation, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { await operation(); }
        finally { gate.Release(); }
    }
}
