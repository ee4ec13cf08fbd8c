/*
 * Keeps an encrypted backup of the Viewer archive: Stage seals a snapshot into one pending file
 * per stream, and Synchronize copies that file into a per-stream folder, verifies it and records
 * it in the history. Configure creates or updates the settings, which Save writes as a
 * DPAPI-protected JSON file. The local semaphore guards state and the pending file, while upload
 * allows one synchronization at a time. Synchronize releases local during the slow file copy and
 * re-checks StreamId afterwards, so a reconfiguration made meanwhile is not overwritten. Prune
 * deletes the oldest history entries beyond KeepCopies.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemotePC;
// Automatic Viewer backup keeps a pending encrypted copy and a bounded set of historical portable backups.
internal sealed class AutomaticViewerBackup
{
    private readonly string configPath, pendingDirectory;
    private readonly SemaphoreSlim local = new(1, 1), upload = new(1, 1);
    private AutomaticBackupState? state;
    private string? stagedHash;
    private string status = L.T("Backup automat neconfigurat.");
    private DateTimeOffset retryAfter;
    /// <summary>
    /// With no loaded state this reports disabled, an empty folder, 30 copies and the fourth value
    /// false, which is the only case where that value is false.
    /// </summary>
    internal AutomaticBackupSettings Settings => state is null ? new(false, "", 30, false, null) : new(state.Enabled, state.Folder, state.KeepCopies, true, state.LastSuccess);
    internal string Status => status;
    internal bool NeedsAttention { get; private set; }
    internal AutomaticViewerBackup(string profileDirectory)
    {
        configPath = Path.Combine(profileDirectory, "automatic-backup.dpapi"); pendingDirectory = Path.Combine(profileDirectory, "automatic-backup-pending");
        try {
            if (!File.Exists(configPath)) return;
            // The read is given 1 << 18, i.e. 262,144, as its size limit; the decrypted plaintext
            // is wiped below whether or not it parses.
            var plain = Dpapi.Transform(SafeFiles.Read(configPath, 1 << 18), false);
            try {
                state = JsonSerializer.Deserialize<AutomaticBackupState>(plain) ?? throw new InvalidDataException();
                Validate(state);
            } finally { CryptographicOperations.ZeroMemory(plain); }
            status = state.Enabled ? L.T("Backup automat: verific modificările…") : L.T("Backup automat oprit.");
        } catch {
            state = null; NeedsAttention = true;
            status = L.T("Configurarea backupului nu poate fi citită. Deschide «Backup automat…».");
        }
    }

    internal Task Configure(bool enabled, string folder, int keepCopies, string? password)
    {
        return Task.Run(async () => {
            await local.WaitAsync();
            try {
                var current = state;
                if (!enabled && current is null) { status = L.T("Backup automat oprit."); return; }
                // Disabling keeps the stream, password and history, so enabling again with the
                // same folder and password continues the same stream.
                if (!enabled) { Save(current! with { Enabled = false }); status = L.T("Backup automat oprit. Copiile existente sunt păstrate."); return; }
                folder = Folder(folder);
                // An empty password reuses the stored one; with no stored state there is nothing
                // to reuse, so the call fails.
                string effectivePassword = string.IsNullOrEmpty(password) ? current?.Password ?? throw new ArgumentException(L.T("Alege parola pentru copiile automate.")) : password;
                PortableBackup.ValidatePassword(effectivePassword);
                // Only an unchanged folder and password keep the existing StreamId, history and
                // LastContentHash; any change starts a new stream with a fresh GUID, and therefore
                // a new output subfolder and an empty history.
                var next = current is not null && current.Folder == folder && current.Password == effectivePassword
                    ? current with { Enabled = true, KeepCopies = keepCopies }
                    : new(1, true, folder, keepCopies, Guid.NewGuid().ToString("N"), effectivePassword, null, null, []);
                // Clearing stagedHash makes the next Stage seal again instead of trusting a hash
                // staged under the old settings.
                Save(next); stagedHash = null; retryAfter = default; NeedsAttention = false;
                status = L.T("Backup automat: pregătesc prima copie…");
            } finally { local.Release(); }
        });
    }
    internal Task Stage(ViewerArchive snapshot, bool force = false)
    {
        return Task.Run(async () => {
            await local.WaitAsync();
            try {
                var current = state;
                if (current is null || !current.Enabled) return;
                string hash = ContentHash(snapshot);
                // Skips sealing when this content is already pending, or when it equals the last
                // uploaded content and nothing is pending; force always seals.
                if (!force && (hash == stagedHash && File.Exists(Pending(current)) || hash == current.LastContentHash && !File.Exists(Pending(current))))
                    return;
                byte[] sealed_ = PortableBackup.Seal(snapshot, current.Password, BackupKind.Viewer);
                Directory.CreateDirectory(pendingDirectory); SafeFiles.Write(Pending(current), sealed_);
                stagedHash = hash; status = L.T("Backup automat: copie criptată local, în așteptarea salvării.");
            } catch { NeedsAttention = true; status = L.T("Backup automat: copia locală nu a putut fi creată. Verifică spațiul și permisiunile."); throw; }
            finally { local.Release(); }
        });
    }
    internal async Task<bool> Synchronize(bool force = false)
    {
        // Without force, calls before retryAfter (five minutes after a failure) are refused, and a
        // second caller waits at most one second for a running upload before returning false.
        if ((!force && DateTimeOffset.UtcNow < retryAfter) || !await upload.WaitAsync(TimeSpan.FromSeconds(1))) return false;
        try { return await SynchronizeCore(); }
        catch { retryAfter = DateTimeOffset.UtcNow.AddMinutes(5); NeedsAttention = true; status = L.T("Backup automat: copia nu a putut fi salvată în folderul ales."); throw; }
        finally { upload.Release(); }
    }
    private async Task<bool> SynchronizeCore()
    {
        AutomaticBackupState current; byte[]? sealed_ = null; string? snapshotHash = null;
        // Pending content is decrypted under the lock so its content hash can be compared with the
        // uploaded copy later.
        await local.WaitAsync();
        try {
            var snapshotState = state; if (snapshotState is null || !snapshotState.Enabled) return false;
            current = snapshotState;
            if (File.Exists(Pending(current))) {
                sealed_ = SafeFiles.Read(Pending(current), PortableBackup.MaximumBytes);
                snapshotHash = ContentHash(PortableBackup.Open<ViewerArchive>(sealed_, current.Password, BackupKind.Viewer));
            }
        } finally { local.Release(); }
        string directory = OutputFolder(current.Folder, current.StreamId);
        if (sealed_ is null || snapshotHash is null) {
            // With nothing pending, the call still prunes old copies and returns false because no
            // new file was written.
            await Prune(current.StreamId, directory); NeedsAttention = false; status = current.LastSuccess is null ? L.T("Backup automat: aștept modificări.") : L.F($"Backup automat: ultima copie {current.LastSuccess.Value.LocalDateTime:g}.");
            return false;
        }
        Directory.CreateDirectory(directory);
        // A folder that is a reparse point, such as a junction or symbolic link, is refused.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException(L.T("Folder link nepermis."));
        // The name is local time plus a GUID, which gives exactly the 82-character shape that
        // OwnedName accepts.
        string name = "Viewer-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".remotepc-viewer-backup";
        string final = Path.Combine(directory, name); string temp = final + ".tmp";
        try {
            // CreateNew fails instead of overwriting an existing file, and WriteThrough together
            // with Flush(true) pushes the bytes to disk before they are read back.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.WriteThrough)) { stream.Write(sealed_); stream.Flush(true); }
            var verifyBytes = SafeFiles.Read(temp, PortableBackup.MaximumBytes);
            // The file must match byte for byte and also decrypt to the same content hash before
            // it gets its final name.
            if (!verifyBytes.SequenceEqual(sealed_) || ContentHash(PortableBackup.Open<ViewerArchive>(verifyBytes, current.Password, BackupKind.Viewer)) != snapshotHash)
                throw new IOException(L.T("Verificarea copiei nu a reușit."));
            File.Move(temp, final);
        } finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        // Prune later compares this hash with the file on disk before deleting it.
        var record = new AutomaticBackupFile(name, Convert.ToHexString(SHA256.HashData(sealed_)));
        await local.WaitAsync();
        try {
            // If the configuration switched to another stream during the upload, the copied file
            // is not recorded in the new stream's history.
            var now = state; if (now is null || now.StreamId != current.StreamId) return false;
            Save(now with { LastContentHash = snapshotHash, LastSuccess = DateTimeOffset.UtcNow, History = [.. now.History, record] });
            // Only the copy that was committed and verified is consumed; a later edit remains pending.
            if (File.Exists(Pending(current)) && SafeFiles.Read(Pending(current), PortableBackup.MaximumBytes).SequenceEqual(sealed_)) File.Delete(Pending(current));
            NeedsAttention = false; retryAfter = default; status = L.F($"Backup automat: ultima copie {state!.LastSuccess!.Value.LocalDateTime:g}.");
        } finally { local.Release(); }
        await Prune(current.StreamId, directory);
        return true;
    }

    private async Task Prune(string streamId, string directory)
    {
        var current = state; if (current is null || current.StreamId != streamId) return;
        // Takes the oldest entries beyond the limit, e.g. 33 entries with KeepCopies 30 gives the
        // first 3; with 30 or fewer it gives none.
        var old = current.History.Take(Math.Max(0, current.History.Count - current.KeepCopies)).ToArray();
        HashSet<string> retired = new();
        // Files are judged only by exact owned name + exact stored hash. Any overwrite/rename/link is externally owned.
        foreach (var item in old) {
            string path = Path.Combine(directory, item.Name);
            // Entries with a foreign name, or whose file is a link or has a different hash, leave
            // the history without their file being touched; a missing file is also dropped from
            // the history.
            if (!OwnedName(item.Name) || File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || ViewerUpdateInstaller.Hash(path) != item.Hash)) { retired.Add(item.Name); continue; }
            if (File.Exists(path)) File.Delete(path); retired.Add(item.Name);
        }
        // Returns early so an unchanged history is not written again.
        if (retired.Count == 0) return;
        await local.WaitAsync();
        // Only the retired names are removed from the current state, so records added during the
        // deletions are kept.
        try { var now = state; if (now is not null && now.StreamId == streamId) Save(now with { History = now.History.Where(f => !retired.Contains(f.Name)).ToList() }); }
        finally { local.Release(); }
    }
    private static string Folder(string value)
    {
        // Relative paths are rejected before GetFullPath, so they are never resolved against the
        // working directory.
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
            throw new ArgumentException(L.T("Alege un folder complet pentru backup."));
        string full = Path.GetFullPath(value.Trim());
        if (full.StartsWith(@"\\?\", StringComparison.Ordinal) || full.StartsWith(@"\\.\", StringComparison.Ordinal))
            throw new ArgumentException(L.T("Alege un folder normal Windows sau de rețea."));
        // Removing the trailing separator makes C:\Backups\ and C:\Backups compare equal in
        // Configure.
        return Path.TrimEndingDirectorySeparator(full);
    }
    private static void Validate(AutomaticBackupState s)
    {
        // Allows version 1 only, 5 to 100 kept copies, a 32-digit GUID stream id and at most 2000
        // history entries.
        if (s.Version != 1 || s.KeepCopies is < 5 or > 100 || !Guid.TryParseExact(s.StreamId, "N", out _) || s.History is null || s.History.Count > 2000)
            throw new InvalidDataException(L.T("Configurare de backup invalidă."));
        Folder(s.Folder); PortableBackup.ValidatePassword(s.Password);
        if (s.LastContentHash is not null && !IsHash(s.LastContentHash)) throw new InvalidDataException();
        foreach (var item in s.History) {
            if (item is null || !OwnedName(item.Name) || !IsHash(item.Hash)) throw new InvalidDataException();
        }
        // Names must be unique ignoring case, because Windows file names are not case sensitive.
        if (s.History.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != s.History.Count)
            throw new InvalidDataException();
    }
    /// <summary>
    /// 64 hex digits is the length of a SHA-256 hash in hex.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Layout: "Viewer-" (7), a timestamp at 7–25 (19), '-' at 26, a 32-digit GUID at 27–58 and the
    /// 23-character extension, 82 characters in total.
    /// </summary>
    private static bool OwnedName(string name) => name.Length == 82 && name.StartsWith("Viewer-", StringComparison.Ordinal) && name.EndsWith(".remotepc-viewer-backup", StringComparison.Ordinal) && DateTime.TryParseExact(name.AsSpan(7, 19), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) && name[26] == '-' && Guid.TryParseExact(name.AsSpan(27, 32), "N", out _);
    private string Pending(AutomaticBackupState s) => Path.Combine(pendingDirectory, s.StreamId + ".remotepc-viewer-backup");
    internal static string OutputFolder(string folder, string id) => Path.Combine(folder, "ValnoZa-Viewer-" + id);
    /// <summary>
    /// Only Computers and Organization are hashed, so changes to other archive fields neither start
    /// a new copy nor count as a difference.
    /// </summary>
    internal static string ContentHash(ViewerArchive archive)
    {
        ViewerTransfer.Validate(archive);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { archive.Computers, archive.Organization });
        try { return Convert.ToHexString(SHA256.HashData(json)); } finally { CryptographicOperations.ZeroMemory(json); }
    }
    private void Save(AutomaticBackupState next)
    {
        // Validation runs before writing, and state is replaced only after the write succeeds, so
        // a failed save leaves the previous configuration in effect.
        Validate(next);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(next);
        try { SafeFiles.Write(configPath, Dpapi.Transform(json, true)); state = next; }
        finally { CryptographicOperations.ZeroMemory(json); }
    }
}
