/*
 * Both ends of a chunked file transfer protocol live here. FileExchangeStore runs on the host and
 * keeps a table of open transfers keyed by a random id and tied to the connection owner. An upload
 * is written to a hidden ".remotepc-" partial file and SHA-256 hashed as it arrives; on finish it
 * is checked, tagged with a Zone.Identifier stream and moved to its final name. FileTransferClient
 * drives the same commands from the other side: a start command, sequential write or read chunks,
 * then finish, and always a closing cancel.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RemotePC;

/// <summary>
/// When allowedRoots is null, locations decides the roots: null means only the configured folder is
/// reachable, otherwise any fixed or removable drive root is.
/// </summary>
internal sealed class FileExchangeStore(string folder, RemoteFolder[]? locations = null, string[]? allowedRoots = null) : IDisposable
{
    internal const int ChunkSize = 256 * 1024;
    /// <summary>
    /// One GiB per file and ten GiB per destination folder.
    /// </summary>
    internal const long MaxFile = 1_073_741_824, MaxFolder = 10_737_418_240;
    /// <summary>
    /// Not synchronized; callers must not run Execute concurrently.
    /// </summary>
    private readonly Dictionary<string, Transfer> transfers = new();

    internal static string ValidName(string name)
    {
        // Device names are rejected with or without an extension, so "con.txt" and "LPT1" both
        // fail, as do names hiding the store's own partial-file prefix.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 180 || name != name.Trim() || name.EndsWith('.') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Any(char.IsControl) || name is "." or ".." || name.StartsWith(".remotepc-", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase)) throw new ArgumentException(L.T("Nume de fișier invalid."));
        return name;
    }
    private string ResolveFolder(string? requested)
    {
        string value = requested ?? folder;
        // Only absolute drive paths of the form "X:\..." are accepted; UNC paths, forward slashes
        // and a colon anywhere after the drive letter are refused before normalization.
        if (value.Length > 240 || value.Length < 3 || !char.IsAsciiLetter(value[0]) || value[1] != ':' || value[2] != '\\' || value[2..].Contains(':') || value.Contains('/') || value.Any(char.IsControl)) throw new ArgumentException(L.T("Alege un folder local de pe gazdă, de exemplu C:\\Users\\... ."));
        // Each path segment must also pass ValidName, which also rules out ".." traversal.
        foreach (string part in value[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries)) ValidName(part);
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        string[] roots = allowedRoots ?? (locations is null ? [folder] : [.. DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable).Select(d => d.RootDirectory.FullName)]);
        if (!roots.Any(root => Within(full, root))) throw new UnauthorizedAccessException(L.T("Folderul nu este disponibil pentru transfer."));
        // Walks every ancestor up to the drive root, so a junction anywhere above the target is
        // refused, not only on the target itself.
        for (DirectoryInfo? ancestor = new(full); ancestor is not null; ancestor = ancestor.Parent)
            if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException(L.T("Folderele de tip legătură nu sunt disponibile pentru transfer."));
        // Only the default folder is created on demand; any other requested folder must already
        // exist.
        if (full.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)), StringComparison.OrdinalIgnoreCase)) Directory.CreateDirectory(full);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(L.T("Folderul ales nu există pe gazdă."));
        return full;
    }
    private static bool Within(string path, string root)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The appended separator keeps "C:\Data2" from counting as inside "C:\Data"; a drive root
        // such as "C:\" already ends with one.
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + "\\", StringComparison.OrdinalIgnoreCase);
    }
    private static string FilePath(string folder, string name)
    {
        string path = Path.Combine(folder, ValidName(name));
        // A reparse point is refused only when the name already exists; a new name simply yields
        // the combined path.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(L.T("Legăturile nu se transferă."));
        return path;
    }
    internal FileReply Execute(string owner, FileCommand command)
    {
        // Every call first purges transfers idle for over two minutes, which closes their streams
        // and deletes unfinished uploads.
        foreach (string expired in transfers.Where(p => p.Value.LastUse < DateTime.UtcNow.AddMinutes(-2)).Select(p => p.Key).ToArray()) Cancel(expired);
        if (command.Operation == "list")
        {
            string current = ResolveFolder(command.Folder);
            // Reading one entry past the 2000 cap lets the reply flag the listing as truncated.
            string[] entries = [.. Directory.EnumerateFileSystemEntries(current).Take(2001)];
            string? parent = Directory.GetParent(current)?.FullName;
            // The parent is offered only if it also passes ResolveFolder; otherwise navigation
            // upward is hidden.
            if (parent is not null) try { parent = ResolveFolder(parent); } catch { parent = null; }
            return new FileReply(null, null, 0, null, null, entries.Select(p => new FileInfo(p)).Where(p => (p.Attributes & FileAttributes.ReparsePoint) == 0 && !p.Name.StartsWith(".remotepc-", StringComparison.OrdinalIgnoreCase)).Where(p => (p.Attributes & FileAttributes.Directory) == 0).Take(2000).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Select(p => new RemoteFile(p.Name, p.Length)).ToArray(), current, locations is null ? [] : entries.Select(p => new DirectoryInfo(p)).Where(p => (p.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory).Take(2000).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Select(p => new RemoteFolder(p.Name, p.FullName)).ToArray(), locations, parent, entries.Length > 2000);
        }
        if (command.Operation is "upload" or "download")
        {
            // At most four transfers at once across all owners, and one per owner.
            if (transfers.Count >= 4 || transfers.Values.Any(t => t.Owner == owner)) throw new InvalidOperationException(L.T("Finalizează sau anulează transferul curent."));
            string id = Guid.NewGuid().ToString("N"), name = ValidName(command.Name!), current = ResolveFolder(command.Folder);
            if (command.Operation == "upload")
            {
                if (command.Length is < 0 or > MaxFile) throw new ArgumentException(L.T("Maximum 1 GiB per fișier."));
                FileInfo[] files = [.. Directory.EnumerateFiles(current).Take(2001).Select(p => new FileInfo(p))];
                // The quota adds the files already here, the bytes still expected by every pending
                // upload in any folder, and this request; for example 9.5 GiB present plus a 0.6
                // GiB upload exceeds 10 GiB and is refused.
                if (files.Length >= 2000 || files.Sum(p => p.Length) + transfers.Values.Where(t => t.Upload).Sum(t => Math.Max(0, t.Length - t.Stream.Length)) + command.Length > MaxFolder) throw new IOException(L.T("Folderul de transfer este plin (maximum 10 GiB / 2000 fișiere). Eliberează spațiu pe gazdă."));
                string path = Path.Combine(current, ".remotepc-" + id + ".partial");
                // CreateNew makes the call fail rather than reuse a file that already has this
                // partial name.
                FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                transfers.Add(id, new(owner, name, path, current, stream, command.Length, true));
                return new(id, name, command.Length);
            }
            string target = FilePath(current, name);
            FileStream download = new(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (download.Length > MaxFile) { download.Dispose(); throw new ArgumentException(L.T("Maximum 1 GiB per fișier.")); }
            transfers.Add(id, new(owner, name, target, current, download, download.Length, false));
            return new(id, name, download.Length);
        }
        // Unknown, expired or another owner's ids all get the same 410 reply.
        if (command.Id is null || !transfers.TryGetValue(command.Id, out Transfer? active) || active.Owner != owner) throw new AccessException(410, L.T("Transferul nu mai este disponibil pentru această conexiune."));
        active.LastUse = DateTime.UtcNow;
        if (command.Operation == "cancel") { Cancel(command.Id); return new(); }
        if (command.Operation == "write" && active.Upload)
        {
            // Chunks must arrive strictly in order, hold 1 to 256 KiB, and never run past the
            // declared length.
            if (command.Data is not { Length: > 0 and <= ChunkSize } || command.Offset != active.Stream.Position || command.Data.Length > active.Length - active.Stream.Position) throw new ArgumentException(L.T("Fragment de fișier invalid."));
            active.Stream.Write(command.Data); active.Hash.AppendData(command.Data); return new(null, null, active.Stream.Position);
        }
        if (command.Operation == "read" && !active.Upload)
        {
            if (command.Offset != active.Stream.Position) throw new ArgumentException(L.T("Poziție invalidă."));
            // A 600 KiB file is served as 256, 256 and 88 KiB; once the end is reached the chunk
            // is empty.
            byte[] chunk = new byte[(int)Math.Min(ChunkSize, active.Length - active.Stream.Position)];
            active.Stream.ReadExactly(chunk); active.Hash.AppendData(chunk); return new(null, null, active.Length, chunk);
        }
        if (command.Operation == "finish")
        {
            if (active.Stream.Position != active.Length) throw new IOException(L.T("Transfer incomplet."));
            string hash = Convert.ToHexString(active.Hash.GetHashAndReset());
            // A mismatch cancels the transfer, which deletes the partial file.
            if (active.Upload && !hash.Equals(command.Sha256, StringComparison.OrdinalIgnoreCase)) { Cancel(command.Id); throw new IOException(L.T("Verificarea SHA-256 a eșuat. Fișierul incomplet a fost eliminat.")); }
            if (active.Upload)
            {
                // The folder is checked again because it may have been removed or replaced by a
                // link during the upload.
                ResolveFolder(active.Folder);
                active.Stream.Flush(true); active.Stream.Dispose();
                // ZoneId=3 marks the file as coming from the Internet zone, as Windows does for
                // downloads.
                File.WriteAllText(active.Path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
                string target = FilePath(active.Folder, active.Name);
                // On a name clash the id's first eight characters are inserted before the
                // extension, e.g. "report.pdf" becomes "report-0123abcd.pdf".
                if (File.Exists(target) || Directory.Exists(target)) { active.Name = Path.GetFileNameWithoutExtension(active.Name) + "-" + command.Id[..8] + Path.GetExtension(active.Name); target = FilePath(active.Folder, active.Name); }
                File.Move(active.Path, target);
                // Clearing Upload stops the Cancel below from deleting the file that was just
                // moved into place.
                active.Upload = false;
            }
            // The reply is built first because Cancel disposes the transfer.
            FileReply reply = new(null, active.Name, active.Length, null, hash, Folder: active.Folder); Cancel(command.Id); return reply;
        }
        throw new ArgumentException(L.T("Operație de fișier invalidă."));
    }
    private void Cancel(string id) { if (transfers.Remove(id, out Transfer? transfer)) transfer.Dispose(); }
    public void Dispose() { foreach (string id in transfers.Keys.ToArray()) Cancel(id); }
    /// <summary>
    /// Dispose deletes the file at Path only for uploads still unfinished; downloads keep their
    /// source file.
    /// </summary>
    private sealed class Transfer(string owner, string name, string path, string folder, FileStream stream, long length, bool upload) : IDisposable { internal string Owner = owner, Name = name, Path = path, Folder = folder; internal FileStream Stream = stream; internal long Length = length; internal bool Upload = upload; internal DateTime LastUse = DateTime.UtcNow; internal IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); public void Dispose() { Stream.Dispose(); Hash.Dispose(); if (Upload) File.Delete(Path); } }
}

internal static class FileTransferClient
{
    /// <summary>
    /// Sends the whole file in ChunkSize pieces while hashing the same bytes, then asks the host to
    /// verify the hash on finish.
    /// </summary>
    internal static async Task<FileReply> Upload(NativeConnection connection, string path, IProgress<int>? progress, CancellationToken ct, string? folder = null)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > FileExchangeStore.MaxFile) throw new IOException(L.T("Maximum 1 GiB per fișier."));
        FileReply job = await connection.Files(new("upload", null, Path.GetFileName(path), stream.Length, 0, null, null, folder), ct);
        try
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[FileExchangeStore.ChunkSize]; long offset = 0;
            for (int count; (count = await stream.ReadAsync(buffer, ct)) > 0;)
            {
                hash.AppendData(buffer, 0, count);
                // The range copies just the bytes read, so a short final read sends no stale
                // buffer data.
                await connection.Files(new("write", job.Id, null, 0, offset, buffer[..count]), ct);
                offset += count;
                // Percent of bytes sent; Math.Max avoids dividing by zero for empty files.
                progress?.Report((int)(offset * 100 / Math.Max(1, stream.Length)));
            }
            return await connection.Files(new("finish", job.Id, null, 0, 0, null, Convert.ToHexString(hash.GetHashAndReset())), ct);
        }
        finally { await Cancel(connection, job.Id!); }
    }
    internal static async Task Download(NativeConnection connection, string name, string path, IProgress<int>? progress, CancellationToken ct, string? folder = null)
    {
        FileReply job = await connection.Files(new("download", null, name, 0, 0, null, null, folder), ct);
        // Data goes to a uniquely named sibling file, so an existing file at path is only replaced
        // after the hash matches.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            if (job.Length is < 0 or > FileExchangeStore.MaxFile) throw new InvalidDataException();
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                long offset = 0;
                while (offset < job.Length)
                {
                    FileReply reply = await connection.Files(new("read", job.Id, null, 0, offset), ct);
                    // The host's reply is checked the same way the host checks uploads: non-empty,
                    // within ChunkSize, and not past the announced length.
                    if (reply.Data is not { Length: > 0 and <= FileExchangeStore.ChunkSize } bytes || bytes.Length > job.Length - offset) throw new InvalidDataException();
                    await output.WriteAsync(bytes, ct); hash.AppendData(bytes); offset += bytes.Length;
                    progress?.Report((int)(offset * 100 / Math.Max(1, job.Length)));
                }
                // Both sides produce uppercase hex through Convert.ToHexString, so an ordinal
                // comparison suffices.
                if ((await connection.Files(new("finish", job.Id), ct)).Sha256 != Convert.ToHexString(hash.GetHashAndReset())) throw new IOException(L.T("Verificarea SHA-256 a eșuat."));
                output.Flush(true);
            }
            File.WriteAllText(temporary + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            // Overwrites any existing file at path, carrying the Zone.Identifier stream along.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); await Cancel(connection, job.Id!); }
    }
    /// <summary>
    /// The three-second token is separate from the caller's, so cleanup is still attempted after
    /// the caller cancels.
    /// </summary>
    private static async Task Cancel(NativeConnection connection, string id) { using CancellationTokenSource timeout = new(3000); try { await connection.Files(new("cancel", id), timeout.Token); } catch { } }
}
