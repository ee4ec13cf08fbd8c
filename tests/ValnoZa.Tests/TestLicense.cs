using System.Reflection;

// The lease is process-wide, so a test that revokes it must not run beside one that needs it.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RemotePC.Tests;

/// <summary>
/// Tests begin behind the licence: this sets HostLicenseRuntime's lease fields as a valid lease
/// would, from the test's own call. Nothing in the program does this.
/// </summary>
internal static class TestLicense
{
    internal static void Grant(TimeSpan? length = null)
    {
        var span = length ?? TimeSpan.FromHours(1);
        Set("expires", DateTimeOffset.UtcNow.Add(span).ToUnixTimeSeconds());
        Set("deadline", Environment.TickCount64 + (long)span.TotalMilliseconds);
        Set("lastUtc", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    internal static void Revoke() => Set("expires", 0L);

    static void Set(string name, long value) =>
        typeof(HostLicenseRuntime).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
}
