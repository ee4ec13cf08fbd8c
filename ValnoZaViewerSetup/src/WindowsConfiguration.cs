using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValnoZa.Viewer.Setup;

/// <summary>
/// Records the Viewer's registry values and the shortcuts it rewrites, so a failed install can be
/// undone in process or from a snapshot file.
/// </summary>
internal sealed class WindowsConfiguration : IRecoverableConfiguration, IDisposable
{
#if HOST_SETUP
    // The Host setup builds this file too; its registration and language live under the Host key.
    internal const string ProductKey = @"SOFTWARE\ValnoZa\Host";
#else
    internal const string ProductKey = @"SOFTWARE\ValnoZa\Viewer";
#endif
    /// <summary>
    /// The 64-bit view is opened explicitly so the same key is read and written whatever the
    /// process bitness.
    /// </summary>
    private readonly RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    private readonly object? directory;
    private readonly object? language;
    private readonly List<(string Path, byte[] Bytes)> shortcuts = [];
    private bool changed;
    private string? snapshotPath;
    internal WindowsConfiguration()
    {
        using var key = machine.OpenSubKey(ProductKey);
        // These are kept as raw objects from before any change, so CaptureSnapshot can refuse
        // non-string values and Rollback can restore them.
        directory = key?.GetValue("InstallDirectory"); language = key?.GetValue("Language");
    }
    internal string? Registered => directory as string;
    internal string HostDirectory => InstallDirectory("Host");
    internal string ViewerDirectory => InstallDirectory("Viewer");
    /// <summary>The product's registered folder, or its default under Program Files.</summary>
    private string InstallDirectory(string product)
    {
        using var key = machine.OpenSubKey(@"SOFTWARE\ValnoZa\" + product);
        return key?.GetValue("InstallDirectory") as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ValnoZa " + product);
    }
    public void Apply(string destination, string? previous, string selectedLanguage)
    {
        changed = true;
        using var key = machine.CreateSubKey(ProductKey);
        key.SetValue("InstallDirectory", destination, RegistryValueKind.String); key.SetValue("Language", selectedLanguage, RegistryValueKind.String);
        // Shortcuts move only when the folder really changes; the comparison ignores case.
        if (previous is not null && !previous.Equals(destination, StringComparison.OrdinalIgnoreCase)) ChangeShortcuts(previous, destination, false);
    }
    public void Remove(string destination)
    {
        changed = true;
        using var key = machine.OpenSubKey(ProductKey, true);
        key?.DeleteValue("InstallDirectory", false);
        ChangeShortcuts(destination, null, true);
    }
    private void ChangeShortcuts(string previous, string? destination, bool remove)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Shortcut API unavailable.");
        // The scratch folder sits beside the install folder, gets a new name on every call and is
        // deleted at the end of it.
        var snapshots = Path.Combine(Path.GetDirectoryName(destination ?? previous)!, ".valnoza-shortcuts-" + Guid.NewGuid().ToString("N"));
        SafeFiles.Protect(snapshots);
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            // Removal scans only the common desktop and does not recurse. A move scans four shell
            // folders recursively, and Distinct drops folders whose paths coincide.
            foreach (var folder in remove
                ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) }
                : new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }.Distinct())
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var link in EnumerateLinks(folder, remove ? false : true))
                {
                    if (remove && !new[] { "RemotePC.lnk", "RemotePC Viewer.lnk", "ValnoZa.lnk", "ValnoZa Gazda.lnk", "ValnoZa Viewer.lnk" }.Contains(Path.GetFileName(link))) continue;
                    using var parent = new DirectoryLease(Path.GetDirectoryName(link)!, true);
                    using var stream = SafeFiles.OpenSingleLinkForUpdate(link, false);
                    using var memory = new MemoryStream(); stream.CopyTo(memory);
                    // The shell object parses a private copy of the bytes instead of the live
                    // link.
                    var snapshot = Path.Combine(snapshots, Guid.NewGuid().ToString("N") + ".lnk"); File.WriteAllBytes(snapshot, memory.ToArray());
                    dynamic shortcut = shell.CreateShortcut(snapshot);
                    try
                    {
                        string target = shortcut.TargetPath;
                        // Only links whose target is one of these two executables under the
                        // previous folder are touched. All other links are skipped.
                        if (!new[] { Path.Combine(previous, "ValnoZa.exe"), Path.Combine(previous, "RemotePC.exe") }.Contains(target, StringComparer.OrdinalIgnoreCase)) continue;
                        // A linked shortcut stops the whole operation rather than being skipped.
                        if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked shortcut rejected.");
                        // The original bytes are saved to the snapshot before the file is changed,
                        // so an interruption after this point can still be undone.
                        shortcuts.Add((link, memory.ToArray())); PersistSnapshot();
                        if (remove) { SafeFiles.MarkForDeletion(stream); continue; }
                        var replacement = Path.Combine(snapshots, Guid.NewGuid().ToString("N") + ".lnk");
                        dynamic written = shell.CreateShortcut(replacement);
                        // The rewritten link always targets ValnoZa.exe, even when the old one
                        // targeted RemotePC.exe.
                        try { written.TargetPath = Path.Combine(destination!, "ValnoZa.exe"); written.WorkingDirectory = destination; written.IconLocation = Path.Combine(destination!, "ValnoZa.exe") + ",0"; written.Arguments = shortcut.Arguments; written.Description = shortcut.Description; written.Hotkey = shortcut.Hotkey; written.WindowStyle = shortcut.WindowStyle; written.Save(); }
                        finally { Marshal.FinalReleaseComObject(written); }
                        var bytes = File.ReadAllBytes(replacement);
                        // SetLength truncates when the new link is shorter than the old one.
                        // Flush(true) forces the data to disk.
                        stream.Position = 0; stream.Write(bytes); stream.SetLength(bytes.Length); stream.Flush(true);
                    }
                    finally { Marshal.FinalReleaseComObject(shortcut); }
                }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); try { Directory.Delete(snapshots, true); } catch { } }
    }
    private static IEnumerable<string> EnumerateLinks(string folder, bool recurse)
    {
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) yield break;
        foreach (var file in Directory.EnumerateFiles(folder, "*.lnk")) if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file;
        if (recurse) foreach (var child in Directory.EnumerateDirectories(folder)) foreach (var file in EnumerateLinks(child, true)) yield return file;
    }
    public void Rollback()
    {
        // Links are restored in reverse, so the most recent change is undone first.
        foreach (var item in shortcuts.AsEnumerable().Reverse()) { using var parent = new DirectoryLease(Path.GetDirectoryName(item.Path)!, true); using var stream = SafeFiles.OpenSingleLinkForUpdate(item.Path, true); stream.Position = 0; stream.Write(item.Bytes); stream.SetLength(item.Bytes.Length); stream.Flush(true); }
        // The registry is rewritten only if Apply or Remove ran.
        if (!changed) return; using var key = machine.CreateSubKey(ProductKey); Restore(key, "InstallDirectory", directory); Restore(key, "Language", language);
    }
    public void CaptureSnapshot(string path)
    {
        // The snapshot stores only strings, so any other value type would be lost.
        if (directory is not null and not string || language is not null and not string) throw new IOException("Unexpected Viewer registry value type.");
        snapshotPath = path; PersistSnapshot();
    }
    /// <summary>
    /// This does nothing until CaptureSnapshot sets a path. Each call writes the full list.
    /// </summary>
    private void PersistSnapshot() { if (snapshotPath is not null) DurableJson.Write(snapshotPath, new Snapshot(directory as string, language as string, shortcuts.Select(s => new SavedShortcut(s.Path, s.Bytes)).ToArray())); }
    public void RestoreSnapshot(string path)
    {
        var snapshot = DurableJson.Read<Snapshot>(path);
        foreach (var shortcut in ((IEnumerable<SavedShortcut>)snapshot.Shortcuts).Reverse())
        {
            var allowed = new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }.Select(Environment.GetFolderPath);
            // Paths read from disk must end in .lnk, sit under a listed shell folder and already
            // be normalized. The added backslash keeps a sibling folder such as "Desktop2" from
            // matching "Desktop".
            if (!shortcut.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || !allowed.Any(p => shortcut.Path.StartsWith(p.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)) || Path.GetFullPath(shortcut.Path) != shortcut.Path) throw new IOException("Snapshot shortcut is outside the allowed shell folders.");
            using var parent = new DirectoryLease(Path.GetDirectoryName(shortcut.Path)!, true); using var stream = SafeFiles.OpenSingleLinkForUpdate(shortcut.Path, true); stream.Position=0; stream.Write(shortcut.Bytes); stream.SetLength(shortcut.Bytes.Length); stream.Flush(true);
        }
        using var key = machine.CreateSubKey(ProductKey); Restore(key, "InstallDirectory", snapshot.Directory); Restore(key, "Language", snapshot.Language);
    }
    /// <summary>
    /// A null value deletes the entry, and a missing entry is not an error.
    /// </summary>
    private static void Restore(RegistryKey key, string name, object? value) { if (value is null) key.DeleteValue(name, false); else key.SetValue(name, value, RegistryValueKind.String); }
    public void Dispose() => machine.Dispose();
    internal sealed record Snapshot(string? Directory, string? Language, SavedShortcut[] Shortcuts);
    internal sealed record SavedShortcut(string Path, byte[] Bytes);
}
