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

    /// <summary>
    /// Updates one host with the shared package: begin, upload in 1 MiB chunks, prepare, wait for
    /// the host's verification, install, then reconnect and wait for the host to report the
    /// outcome. Until the install is sent, a failure or stop cancels the host's job; after it, a
    /// stop or a host that does not answer within three minutes gives "unconfirmed".
    /// </summary>
    internal static async Task<HostUpdateResult> Run(IHostUpdateTarget target, Stream package, Version version, Action<string> status, CancellationToken ct)
    {
        status(L.T("transfer pachet…"));
        // The same stream serves every host of the batch, so each upload starts from the beginning.
        package.Position = 0;
        UpdateState state = await target.Begin(package.Length, ct);
        try
        {
            var buffer = new byte[1_048_576];
            long offset = 0;
            for (int read; (read = await package.ReadAsync(buffer, ct)) > 0; offset += read)
            {
                await target.Chunk(state.Id, offset, buffer, read, ct);
                status(L.F($"transfer pachet {(offset + read) * 100 / package.Length}%"));
            }
            status(L.T("verificare pe gazdă…"));
            await target.Action(state.Id, "prepare", ct);
            for (; ; await Task.Delay(1000, ct))
            {
                state = await target.Status(ct) ?? throw new InvalidOperationException(L.T("Gazda nu a confirmat starea actualizării."));
                if (state.Phase == "ready") break;
                if (state.Phase is "cancelled" or "failed" or "succeeded" or "rolled_back") return new(state.Phase, state.Message);
            }
        }
        catch
        {
            // Best effort within four seconds, as HostUpdateWindow does when it is closed early.
            try { using var stop = new CancellationTokenSource(4000); await target.Action(state.Id, "cancel", stop.Token); } catch { }
            throw;
        }
        status(L.F($"instalare {version}…"));
        await target.Action(state.Id, "install", ct);
        var deadline = DateTime.UtcNow.AddMinutes(3);
        try
        {
            // The install restarts the host service, so failed requests are expected until it is back.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(3000, ct);
                try
                {
                    await target.Reconnect(ct);
                    var now = await target.Status(ct);
                    if (now is null || now.Id != state.Id) continue;
                    if (now.Phase == "succeeded")
                        return System.Version.TryParse(now.Version, out var installed) && installed == version
                            ? new(now.Phase, L.F($"actualizată la {version}"))
                            : new("unconfirmed", L.F($"Neconfirmat: gazda raportează versiunea {now.Version}, nu {version}."));
                    if (now.Phase is "rolled_back" or "failed" or "cancelled") return new(now.Phase, now.Message);
                    status(L.T("instalare în curs…"));
                }
                catch (Exception) when (!ct.IsCancellationRequested) { status(L.T("aștept repornirea gazdei…")); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        return new("unconfirmed", L.T("Neconfirmat: instalarea a fost trimisă, dar gazda nu a raportat rezultatul. Verifică gazda înainte de a retrimite pachetul."));
    }
}
