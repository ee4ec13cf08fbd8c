/*
 * Replaces the host's identity file with a backup's state under an on-disk journal, so an
 * interrupted restore can be rolled back. Apply validates the archive and refuses to run if a
 * journal already exists. It checks the current file against expectedDigest before and after
 * calling stop, and records the old bytes in the journal before overwriting. Recover replays a
 * leftover journal: it stops the host, writes back any recorded bytes, restarts the host if it was
 * running and deletes the journal.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RemotePC;

internal static class HostRestoreTransaction
{
    internal const string JournalName = "backup-restore.dpapi";
    /// <summary>
    /// A null Previous means the identity file was not yet overwritten, so recovery only has to
    /// restart the host.
    /// </summary>
    private sealed record Journal(byte[]? Previous, bool WasRunning);

    internal static bool Recover(string directory, Action stop,
        Action start)
    {
        var journal = Path.Combine(directory, JournalName);
        if (!File.Exists(journal)) return false;
        // This limit is larger than MaxStateBytes because the journal embeds the previous state as
        // base64 text inside JSON.
        var plain = Dpapi.Transform(SafeFiles.Read(journal,
            16_777_216), false);
        try
        {
            var value = JsonSerializer.Deserialize<Journal>(plain)
                ?? throw new InvalidDataException(
                    L.T("Jurnalul restaurării este invalid."));
            // Bad sizes are rejected before stop, so an invalid journal leaves the host untouched.
            if (value.Previous is { Length: < 1 or > HostBackupData.MaxStateBytes })
                throw new InvalidDataException(
                    L.T("Jurnalul restaurării este invalid."));
            stop();
            if (value.Previous is not null) SafeFiles.Write(
                Path.Combine(directory, "identity.dpapi"), value.Previous);
            if (value.WasRunning) start();
            // The journal is deleted last, so a failure before this point lets a later Recover
            // repeat the rollback.
            File.Delete(journal);
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static void Apply(string directory, HostArchive archive,
        string expectedDigest, bool wasRunning, Action stop, Action start)
    {
        HostBackupData.Validate(archive);
        if (File.Exists(Path.Combine(directory, JournalName)))
            throw new IOException(
                L.T("O restaurare întreruptă trebuie recuperată mai întâi."));
        // Protecting before stop means a failure here leaves the running host alone.
        var protectedState = HostBackupData.Protect(archive.State);
        if (HostBackupData.Digest(directory) != expectedDigest)
            throw new IOException(L.T("Datele gazdei s-au schimbat. " +
                "Redeschide backupul și confirmă din nou restaurarea."));
        void Write(byte[]? previous)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(
                new Journal(previous, wasRunning));
            try
            {
                SafeFiles.Write(Path.Combine(directory, JournalName),
                    Dpapi.Transform(plain, true));
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        // The first journal marks a restore in progress with no previous bytes.
        Write(null);
        var replaced = false;
        try
        {
            stop();
            if (HostBackupData.Digest(directory) != expectedDigest)
                throw new IOException(L.T("Datele s-au schimbat în timpul " +
                    "opririi. Restaurarea a fost anulată."));
            // The old bytes are saved in the journal before the overwrite, so a crash after it can
            // be undone.
            Write(SafeFiles.Read(Path.Combine(directory, "identity.dpapi"),
                HostBackupData.MaxStateBytes));
            SafeFiles.Write(Path.Combine(directory, "identity.dpapi"),
                protectedState);
            replaced = true;
            if (wasRunning) start();
            File.Delete(Path.Combine(directory, JournalName));
        }
        catch
        {
            // After replacement, Recover restores the old file from the journal. Before it, only a
            // restart and journal removal are needed. The original exception is rethrown either
            // way.
            if (replaced) Recover(directory, stop, start);
            else
            {
                if (wasRunning) start();
                File.Delete(Path.Combine(directory, JournalName));
            }
            throw;
        }
    }
}
