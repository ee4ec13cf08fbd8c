using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // console, registry and Program Files are shared

namespace Setup.Tests;

/// <summary>A payload folder (ValnoZa.exe, ValnoZa.dll, lang/ro.json) and its manifest, made per test.</summary>
sealed class Payload : IDisposable
{
    /// <summary>
    /// Sixty-four hex digits, the length of a hex SHA-256, so the same string passes both as an
    /// approved certificate hash and as a file hash in manifest entries.
    /// </summary>
    internal const string Cert = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// A fresh folder per instance, so no test sees files left by another.
    /// </summary>
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "vz-" + Guid.NewGuid().ToString("N"));
    internal string Dir => Path.Combine(Root, "payload");
    internal string Manifest => Path.Combine(Root, "manifest.json");
    internal readonly string ManifestSha;
    internal Payload(string product)
    {
        var files = new[] { "ValnoZa.exe", "ValnoZa.dll", "lang/ro.json" }.Select(name =>
        {
            // Random content gives each file a new hash every test, so a check cannot pass on a
            // hash carried over from another run.
            var bytes = RandomNumberGenerator.GetBytes(1000);
            // lang/ro.json needs its subfolder to exist before it can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Join(Dir, name))!);
            File.WriteAllBytes(Path.Join(Dir, name), bytes);
            return Item(name, bytes.Length, Sha(bytes));
        }).ToArray();
        var manifest = ManifestBytes(product, "1.0.0", files);
        File.WriteAllBytes(Manifest, manifest);
        // Hashed from the exact bytes written to disk; serializing the manifest again is not
        // guaranteed to give the bytes this hash approves.
        ManifestSha = Sha(manifest);
    }
    internal static object Item(string path, long bytes, string sha) => new { Path = path, Bytes = bytes, SHA256 = sha };
    internal static byte[] ManifestBytes(string product, string version, object[] files) => JsonSerializer.SerializeToUtf8Bytes(new { Product = product, Version = version, Files = files });
    internal static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// A file still held open must not fail a test at cleanup; the temp folder is left behind
    /// instead.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    /// <summary>A private static method of Program (Main, Execute) as a delegate.</summary>
    internal static T Private<T>(Type program, string name) where T : Delegate => program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.CreateDelegate<T>();

    /// <summary>Returns what the action printed to standard output and error.</summary>
    internal static string Printed(Action run)
    {
        // Both streams go to one writer, so messages and errors come back in the order they were
        // printed.
        var (output, stdout, stderr) = (new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(output); Console.SetError(output);
        try { run(); return output.ToString(); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }
}
