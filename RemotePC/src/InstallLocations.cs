using Microsoft.Win32;

namespace RemotePC;

/// <summary>
/// Install folders as the setups register them in the 64-bit HKLM view: the Host under
/// SOFTWARE\ValnoZa\Host, the Viewer (viewer: true, the technician's side) under
/// SOFTWARE\ValnoZa\Viewer, each with a Program Files default. The path comes back full and
/// without a trailing separator, since callers compare it with AppContext.BaseDirectory and append
/// ".candidate-"/".backup-" suffixes.
/// </summary>
internal static class InstallLocations
{
    internal static string Get(bool viewer)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(viewer ? @"SOFTWARE\ValnoZa\Viewer" : @"SOFTWARE\ValnoZa\Host");
        var directory = key?.GetValue("InstallDirectory") as string;
        if (string.IsNullOrWhiteSpace(directory))
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), viewer ? "ValnoZa Viewer" : "ValnoZa Host");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }
}
