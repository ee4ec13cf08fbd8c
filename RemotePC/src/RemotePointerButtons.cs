namespace RemotePC;

/// <summary>
/// The remote mouse buttons this viewer has pressed and not yet released (0 left, 2 right), so a
/// press is sent once and every held button can be released when capture or focus is lost.
/// </summary>
internal sealed class RemotePointerButtons
{
    private readonly SortedSet<int> held = [];

    internal bool Any => held.Count > 0;

    /// <summary>False when the button is already held.</summary>
    internal bool Down(int button) => held.Add(button);

    /// <summary>False when the button was not held.</summary>
    internal bool Up(int button) => held.Remove(button);

    /// <summary>Forgets every held button and returns them, so the caller can send their "up".</summary>
    internal IEnumerable<int> Release()
    {
        int[] released = [.. held];
        held.Clear();
        return released;
    }

    /// <summary>Forgets the held buttons without sending anything, when control ends.</summary>
    internal void Clear() => held.Clear();
}
