using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ValnoZa.Viewer.Setup;

/// <summary>
/// Journal and snapshot files: each write is on disk before it returns and replaces the old file
/// whole, so a crash leaves either the previous or the new document.
/// </summary>
internal static class DurableJson
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(string source, string destination, uint flags);
    private const uint ReplaceExisting = 1, WriteThrough = 8;

    internal static void Write<T>(string path, T value)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { JsonSerializer.Serialize(stream, value); stream.Flush(true); }
            Move(temp, path, ReplaceExisting | WriteThrough);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Empty journal document: " + path);

    /// <summary>
    /// A rename only: no copy fallback, so the directory keeps its identity, and an existing
    /// destination makes it fail.
    /// </summary>
    internal static void MoveDirectory(string source, string destination)
    {
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Missing directory: " + source);
        Move(source, destination, WriteThrough);
    }

    private static void Move(string source, string destination, uint flags)
    {
        if (!MoveFileExW(source, destination, flags)) throw new IOException($"Cannot move {source} to {destination}.", new Win32Exception());
    }
}
