/*
 * Reads, checks and re-protects the host's stored identity state. Read loads identity.dpapi from a
 * directory, unprotects it with Dpapi.Transform, deserializes a StoredState and wraps it in a
 * HostArchive that Validate must accept before it is returned. Validate enforces size and format
 * limits, ties the version to BrowserAuthority, loads the PKCS#12 certificate and returns a
 * preview. Digest hashes the file's protected bytes so callers can detect changes between steps,
 * and Protect turns a state back into file bytes. Plaintext buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace RemotePC;

internal sealed record HostArchive(int Version,
    DateTimeOffset CreatedUtc, string ComputerName, StoredState State);

internal sealed record HostBackupPreview(string ComputerName,
    DateTimeOffset CreatedUtc, int Viewers, bool ResumeAccess,
    string Fingerprint);

internal static class HostBackupData
{
    /// <summary>
    /// Size cap for the protected identity file, 8 MiB (8 × 1024 × 1024), shared by Read, Digest
    /// and the restore journal check.
    /// </summary>
    internal const int MaxStateBytes = 8_388_608;

    /// <summary>
    /// Any failed check throws, so a returned preview means the archive passed every rule here.
    /// </summary>
    internal static HostBackupPreview Validate(HostArchive value)
    {
        // Certificate text must be 100 to 262144 characters. There are at most 100 devices, each
        // with an Id and Name of 1 to 128 non-control characters and a TokenHash of exactly 64 hex
        // digits. Ids must be distinct ordinally, but token hashes are compared upper-cased, so
        // "ab…" and "AB…" count as duplicates.
        if ((value.Version != 1 && value.Version != 2)
            || value.ComputerName is null
            || value.ComputerName.Length > 255
            || value.ComputerName.Any(char.IsControl)
            || value.State is not { Certificate: not null } state
            || state.Certificate.Length is < 100 or > 262144
            || state.Devices is null || state.Devices.Count > 100
            || state.Devices.Any(d => d is null
                || string.IsNullOrEmpty(d.Id) || d.Id.Length > 128
                || d.Id.Any(char.IsControl)
                || string.IsNullOrEmpty(d.Name) || d.Name.Length > 128
                || d.Name.Any(char.IsControl)
                || d.TokenHash is null || d.TokenHash.Length != 64
                || !d.TokenHash.All(Uri.IsHexDigit))
            || state.Devices.Select(d => d.Id).Distinct().Count()
                != state.Devices.Count
            || state.Devices.Select(d => d.TokenHash.ToUpperInvariant())
                .Distinct().Count() != state.Devices.Count)
            throw new InvalidDataException(
                L.T("Datele gazdei din backup sunt invalide."));
        // Version 2 requires a BrowserAuthority and version 1 forbids one.
        if (value.Version == 2
            != (state.BrowserAuthority is not null))
            throw new InvalidDataException(
                L.T("Versiunea backupului nu corespunde identității Safari."));
        var pfx = Convert.FromBase64String(state.Certificate);
        if (state.BrowserAuthority is { } authority)
            BrowserCertificates.ValidateBackup(
                state.Certificate, authority);
        try
        {
            // No password is given, and EphemeralKeySet keeps the private key in memory rather
            // than in a key store.
            using var loaded = X509CertificateLoader.LoadPkcs12(pfx, null,
                X509KeyStorageFlags.EphemeralKeySet);
            using var rsa = loaded.GetRSAPrivateKey();
            // The certificate must carry an RSA private key of at least 2048 bits.
            if (!loaded.HasPrivateKey || rsa is null || rsa.KeySize < 2048)
                throw new InvalidDataException(
                    L.T("Backupul nu conține o identitate completă a gazdei."));
            // The fingerprint is the certificate's SHA-256 hash as hex.
            return new(value.ComputerName, value.CreatedUtc,
                state.Devices.Count, state.ResumeAccess,
                loaded.GetCertHashString(HashAlgorithmName.SHA256));
        }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    internal static HostArchive Read(string directory)
    {
        var path = Path.Combine(directory, "identity.dpapi");
        var plain = Dpapi.Transform(
            SafeFiles.Read(path, MaxStateBytes), false);
        try
        {
            var state = (JsonSerializer.Deserialize<StoredState>(plain,
                new JsonSerializerOptions { MaxDepth = 16 })
                ?? throw new InvalidDataException(
                    L.T("Identitatea gazdei lipsește.")));
            // The version comes from BrowserAuthority, so the version rule in Validate holds by
            // construction. The time and machine name are taken now, not from the file.
            var archive = new HostArchive(
                state.BrowserAuthority is null ? 1 : 2,
                DateTimeOffset.UtcNow, Environment.MachineName, state);
            Validate(archive);
            return archive;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Hashes the still-protected bytes, so any rewrite of the file changes the digest.
    /// </summary>
    internal static string Digest(string directory) => Convert.ToHexString(
        SHA256.HashData(SafeFiles.Read(Path.Combine(directory, "identity.dpapi"),
            MaxStateBytes)));

    internal static byte[] Protect(StoredState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        try { return Dpapi.Transform(plain, true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
