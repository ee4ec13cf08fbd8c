namespace ValnoZa.Viewer.Setup;

/// <summary>
/// Setup loads its runtime and libraries from its own folder, so it must run from a local folder
/// with no links that only administrators can change (SafeFiles.ProtectedTree); a copy started
/// from a folder other users can write stops here.
/// </summary>
internal static class BootstrapGuard
{
    internal static void Validate(string exe)
    {
        var full = Path.GetFullPath(exe);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(full)) throw new IOException("Setup must run from a local folder.");
        SafeFiles.ProtectedTree(Path.GetDirectoryName(full)!);
    }
}
