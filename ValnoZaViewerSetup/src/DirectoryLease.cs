using Microsoft.Win32.SafeHandles;

namespace ValnoZa.Viewer.Setup;

/// <summary>
/// Holds an existing directory open without delete sharing, so it cannot be renamed, deleted or
/// swapped while leased. Files and folders inside it can still be created and renamed, and several
/// leases on one directory coexist.
/// </summary>
internal sealed class DirectoryLease : IDisposable
{
    private readonly SafeFileHandle handle;
    /// <param name="noLinks">Also refuse a directory that is itself a reparse point.</param>
    internal DirectoryLease(string path, bool noLinks)
    {
        // FILE_LIST_DIRECTORY counts as read access, so the missing FILE_SHARE_DELETE is enforced.
        handle = SafeFiles.Open(path, 0x81, 3 /* FILE_SHARE_READ | FILE_SHARE_WRITE */, 3, 0x02000000 | (noLinks ? 0x00200000u : 0), out var information);
        if ((information.Attributes & (uint)FileAttributes.Directory) == 0 || noLinks && (information.Attributes & (uint)FileAttributes.ReparsePoint) != 0)
        { handle.Dispose(); throw new IOException("Cannot lease " + path + ": not a plain directory."); }
    }
    public void Dispose() => handle.Dispose();
}
