namespace RemotePC;

internal interface IHostUpdateTarget
{
    string Version { get; }
    Task<UpdateState> Status(CancellationToken ct);
    Task<UpdateState> Begin(long length, CancellationToken ct);
    Task Chunk(string id, long offset, byte[] bytes, int count, CancellationToken ct);
    Task Action(string id, string action, CancellationToken ct);
    Task Reconnect(CancellationToken ct);
}

/// <summary>
/// Reconnect only reconnects a connection this target owns; for a shared one it completes at once.
/// </summary>
internal sealed class NativeUpdateTarget(NativeConnection connection, bool ownsConnection) : IHostUpdateTarget
{
    public string Version => connection.HostVersion;
    public Task<UpdateState> Status(CancellationToken ct) => connection.UpdateStatus(ct);
    public Task<UpdateState> Begin(long length, CancellationToken ct) => connection.BeginUpdate(length, ct);
    public Task Chunk(string id, long offset, byte[] bytes, int count, CancellationToken ct) => connection.UploadUpdate(id, offset, bytes, count, ct);
    public Task Action(string id, string action, CancellationToken ct) => connection.UpdateAction(id, action, ct);
    public Task Reconnect(CancellationToken ct) => ownsConnection ? connection.Connect(ct) : Task.CompletedTask;
}

internal sealed record HostUpdateResult(string Phase, string Message);

internal static class BatchHostUpdate
{
    /// <summary>
    /// Hosts count as the same if they share enrollment, have equal fingerprints ignoring case, or
    /// both have non-null public key pins that match ignoring case.
    /// </summary>
    internal static bool SameHost(SavedPc a, SavedPc b) => a.SharesEnrollment(b)
        || string.Equals(a.Fingerprint, b.Fingerprint, StringComparison.OrdinalIgnoreCase)
        || (a.PublicKeyPin is not null && b.PublicKeyPin is not null && string.Equals(a.PublicKeyPin, b.PublicKeyPin, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws on an empty list, on the first host not enrolled, and on any host matching an earlier
    /// one in the list. Checks run in list order, so the first problem found is the one reported.
    /// </summary>
    internal static void ValidateSelection(IReadOnlyList<SavedPc> computers)
    {
        if (computers.Count == 0) throw new ArgumentException(L.T("Bifează gazdele de actualizat."));
        for (int i = 0; i < computers.Count; i++)
        {
            if (!computers[i].IsEnrolled) throw new ArgumentException(L.T("Înrolează mai întâi ") + computers[i].Name);
            // Compares each host only with those before it, so a duplicate pair is reported under
            // the later entry's name.
            if (computers.Take(i).Any(pc => SameHost(pc, computers[i])))
                throw new ArgumentException(L.T("Ai selectat aceeași gazdă de două ori. Alege fie adresa locală, fie cea externă: ") + computers[i].Name);
        }
    }
}
