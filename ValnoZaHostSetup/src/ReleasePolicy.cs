/*
 * Checks a release policy for the Host product and computes uppercase hex SHA-256 digests of byte
 * arrays or streams, which are the same format the policy's hash fields must have.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValnoZa.Viewer.Setup;

sealed record ReleasePolicy(string Product, string Version, string ManifestSHA256, string[] PublisherCertificateSHA256, string[] SignedPayloadFiles)
{
    internal void Validate()
    {
        // The payload list must hold exactly ValnoZa.dll and ValnoZa.exe in any order, so a
        // duplicate or extra name fails.
        if (Product != "Host" || !System.Version.TryParse(Version, out _) || !Hash.IsValid(ManifestSHA256) || PublisherCertificateSHA256.Length == 0 ||
            PublisherCertificateSHA256.Any(h => !Hash.IsValid(h)) || !SignedPayloadFiles.Order().SequenceEqual(new[] { "ValnoZa.dll", "ValnoZa.exe" }.Order()))
            throw new InvalidDataException("Invalid embedded Host release policy.");
    }
}

static class Hash
{
    /// <summary>
    /// The pattern accepts only 64 uppercase hex characters, matching what Convert.ToHexString
    /// produces, and a null value is treated as empty.
    /// </summary>
    internal static bool IsValid(string value) => Regex.IsMatch(value ?? "", @"\A[0-9A-F]{64}\z");
    internal static string Of(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// The stream must be seekable. It is rewound before and after hashing so the caller can read
    /// it again from the start.
    /// </summary>
    internal static string Of(Stream stream)
    {
        stream.Position = 0;
        var result = Convert.ToHexString(SHA256.HashData(stream));
        stream.Position = 0;
        return result;
    }
}
