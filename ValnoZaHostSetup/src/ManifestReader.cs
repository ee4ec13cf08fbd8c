/*
 * Checks a payload manifest against a release policy: the raw bytes must match the approved hash,
 * then the parsed product, version and file list are checked. Each entry needs a safe relative
 * path, a name unique ignoring case, a non-negative size and a valid hash, and every file the
 * policy requires must be listed.
 */
using System.Text.Json;

namespace ValnoZa.Viewer.Setup;

internal static class ManifestReader
{
    internal static PayloadManifest Read(byte[] bytes, ReleasePolicy policy)
    {
        policy.Validate();
        // The hash is checked before parsing, so unapproved bytes never reach the deserializer.
        if (Hash.Of(bytes) != policy.ManifestSHA256) throw new InvalidDataException("Manifest hash is not approved.");
        var manifest = JsonSerializer.Deserialize<PayloadManifest>(bytes) ?? throw new InvalidDataException("Empty manifest.");
        if (manifest.Product != "Host" || manifest.Version != policy.Version || manifest.Files.Length == 0) throw new InvalidDataException("Product/version mismatch.");
        // Names are compared ignoring case, so "a.dll" and "A.DLL" count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            var name = RelativeName(entry.Path);
            if (!names.Add(name) || entry.Bytes < 0 || !Hash.IsValid(entry.SHA256)) throw new InvalidDataException("Invalid/duplicate manifest entry.");
        }

        foreach (var required in policy.SignedPayloadFiles)
            if (!names.Contains(required)) throw new InvalidDataException("Missing owned binary.");
        return manifest;
    }

    internal static string RelativeName(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.StartsWith('/') || path.Contains(':')) throw new InvalidDataException("Non-canonical payload path.");
        // Splitting "a//b" or "a/" yields an empty segment, which is rejected; "com1.txt" matches
        // the device-name pattern.
        foreach (var segment in path.Split('/'))
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') ||
                segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || System.Text.RegularExpressions.Regex.IsMatch(segment, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new InvalidDataException("Unsafe payload path.");
        // Valid paths are returned unchanged.
        return path;
    }
}
