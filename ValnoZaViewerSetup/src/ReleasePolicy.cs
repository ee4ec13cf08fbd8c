using System.IO;
using System.Text.RegularExpressions;

namespace ValnoZa.Viewer.Setup;

/// <summary>
/// Embedded policy that pins the one approved manifest hash and the publisher certificates for a
/// release.
/// </summary>
internal sealed record ReleasePolicy(
    string Product, string Version, string ManifestSHA256,
    string[] PublisherCertificateSHA256, string[] SignedPayloadFiles)
{
    internal void Validate()
    {
        // Rejects a policy unless its product is Viewer, its version parses, every hash is 64
        // uppercase hex digits, at least one certificate is pinned and the signed files are
        // exactly ValnoZa.dll and ValnoZa.exe in any order.
        if (Product is not "Viewer"
            || !System.Version.TryParse(Version, out _)
            || !Hash.IsValid(ManifestSHA256)
            || PublisherCertificateSHA256.Length == 0
            || PublisherCertificateSHA256.Any(hash => !Hash.IsValid(hash))
            || !SignedPayloadFiles.Order().SequenceEqual(new[]
            {
                "ValnoZa.dll",
                "ValnoZa.exe"
            }.Order()))
            throw new InvalidDataException("Invalid embedded Viewer release policy.");
    }
}

internal static class Hash
{
    /// <summary>
    /// Uppercase only, matching Convert.ToHexString output, so hashes compare with plain string
    /// equality; null fails.
    /// </summary>
    internal static bool IsValid(string? value) =>
        Regex.IsMatch(value ?? "", "\\A[0-9A-F]{64}\\z");

    internal static string Of(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    internal static string Of(Stream stream)
    {
        // Hashes from the start and rewinds afterwards so the caller can read the same stream
        // again.
        stream.Position = 0;
        var value = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        stream.Position = 0;
        return value;
    }
}
