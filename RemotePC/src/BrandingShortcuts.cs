using System.Runtime.InteropServices;

namespace RemotePC;

/// <summary>
/// After a Viewer update, the shortcuts the Viewer setup manages (same names and folders as its
/// WindowsConfiguration) are pointed at the installed ValnoZa.exe again and take its icon, so a
/// renamed RemotePC.exe target or an old cached icon does not survive the update.
/// </summary>
internal static class BrandingShortcuts
{
    private static readonly string[] Names = ["RemotePC.lnk", "RemotePC Viewer.lnk", "ValnoZa.lnk", "ValnoZa Viewer.lnk"];

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    internal static void RefreshInstalled()
    {
        // A candidate running its self-test outside the install folder must not retarget anything.
        if (!ViewerUpdateInstaller.IsInstalledViewer) return;
        var install = ViewerUpdateInstaller.InstallDirectory;
        var executable = Path.Combine(install, "ValnoZa.exe");
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type is null) return;
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            foreach (var folder in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms }
                .Select(Environment.GetFolderPath).Where(Directory.Exists))
                foreach (var name in Names)
                {
                    var link = Path.Combine(folder, name);
                    if (!File.Exists(link) || (File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0) continue;
                    // Best effort: a shortcut that cannot be rewritten is left as it is.
                    try
                    {
                        dynamic shortcut = shell.CreateShortcut(link);
                        try
                        {
                            string target = shortcut.TargetPath;
                            if (!new[] { executable, Path.Combine(install, "RemotePC.exe") }.Contains(target, StringComparer.OrdinalIgnoreCase)) continue;
                            shortcut.TargetPath = executable;
                            shortcut.WorkingDirectory = install;
                            shortcut.IconLocation = executable + ",0";
                            shortcut.Save();
                        }
                        finally { Marshal.FinalReleaseComObject(shortcut); }
                    }
                    catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        // SHCNE_ASSOCCHANGED with SHCNF_IDLIST makes Explorer drop cached icons.
        SHChangeNotify(0x08000000, 0, 0, 0);
    }
}
