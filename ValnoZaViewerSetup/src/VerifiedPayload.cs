namespace ValnoZa.Viewer.Setup;

/// <summary>
/// A payload folder checked against the approved manifest: every listed file has its exact size
/// and SHA-256, and the signed binaries carry an approved publisher certificate. The files stay
/// open for reading only until Dispose, so what was checked is what gets copied.
/// </summary>
internal sealed class VerifiedPayload : IDisposable
{
    private readonly List<(Entry entry, FileStream stream)> files = [];
    internal IReadOnlyList<(Entry entry, FileStream stream)> Files => files;

    internal VerifiedPayload(string payload, string manifest, ReleasePolicy policy, IAuthenticode trust)
    {
        var root = Path.GetFullPath(payload);
        var approved = ManifestReader.Read(File.ReadAllBytes(manifest), policy);
        try
        {
            foreach (var entry in approved.Files)
            {
                var path = Path.Join(root, entry.Path);
                SafeFiles.NoLinks(path);
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                files.Add((entry, stream));
                if (stream.Length != entry.Bytes || Hash.Of(stream) != entry.SHA256)
                    throw new InvalidDataException("Payload file differs from the manifest: " + entry.Path);
                if (policy.SignedPayloadFiles.Contains(entry.Path, StringComparer.OrdinalIgnoreCase))
                    trust.Verify(path, policy.PublisherCertificateSHA256);
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Writes the verified files into an existing empty folder, creating subfolders, each file
    /// flushed to disk.
    /// </summary>
    internal void CopyTo(string dir)
    {
        foreach (var (entry, stream) in files)
        {
            var target = Path.Join(dir, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            stream.Position = 0;
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough);
            stream.CopyTo(output);
            output.Flush(true);
        }
    }

    public void Dispose()
    {
        foreach (var (_, stream) in files) stream.Dispose();
    }
}
