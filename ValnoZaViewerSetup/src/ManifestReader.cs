/*
 * Loads a payload manifest only when its raw bytes hash to the value pinned in the release policy.
 * It then requires the policy's product and version, at least one file, and no duplicate paths,
 * negative sizes or malformed hashes. Every file the policy names as signed must also be listed.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValnoZa.Viewer.Setup;

internal static class ManifestReader
{
    internal static PayloadManifest Read(byte[] bytes, ReleasePolicy policy)
    {
        policy.Validate();
        if (Hash.Of(bytes) != policy.ManifestSHA256)
            throw new InvalidDataException("Manifest hash is not approved.");
        var manifest = JsonSerializer.Deserialize<PayloadManifest>(bytes)
            ?? throw new InvalidDataException("Empty manifest.");
        if (manifest.Product != policy.Product || manifest.Version != policy.Version || manifest.Files.Length == 0)
            throw new InvalidDataException("Product/version mismatch.");
        // Paths are compared ignoring case, so a.dll and A.DLL count as duplicates, as they would
        // on a Windows file system.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            var name = RelativeName(entry.Path);
            if (!seen.Add(name) || entry.Bytes < 0 || !Hash.IsValid(entry.SHA256))
                throw new InvalidDataException("Invalid/duplicate manifest entry.");
        }
        // The seen set holds full relative paths, so the required signed files match only if they
        // are listed at the payload root.
        foreach (var required in policy.SignedPayloadFiles)
            if (!seen.Contains(required)) throw new InvalidDataException("Missing owned binary.");
        return manifest;
    }

    /// <summary>
    /// Returns the path unchanged only if it is relative and uses forward slashes, and every
    /// segment is a plain file name. A segment may not be empty, ".", "..", end in a dot or space,
    /// contain invalid characters or be a device name such as NUL or COM1.txt.
    /// </summary>
    internal static string RelativeName(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.StartsWith('/') || path.Contains(':'))
            throw new InvalidDataException("Non-canonical payload path.");
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ')
                || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Regex.IsMatch(part, "\\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|\\z)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Unsafe payload path.");
        }
        return path;
    }
}
