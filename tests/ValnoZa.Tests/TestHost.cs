using Microsoft.Win32;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RemotePC.Tests;

/// <summary>
/// A Host data folder for tests. Under Wine .NET can neither create an RSA certificate with its
/// private key nor serve TLS, so the folder is seeded with a test identity that Storage loads as its own.
/// </summary>
internal static class TestHost
{
    internal static bool UnderWine => Registry.CurrentUser.OpenSubKey(@"Software\Wine") is not null;

    internal static string Directory()
    {
        var directory = System.IO.Directory.CreateTempSubdirectory("valnoza-host-").FullName;
        var state = new StoredState { Certificate = Identity };
        File.WriteAllBytes(Path.Combine(directory, "identity.dpapi"), Dpapi.Transform(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state), true));
        return directory;
    }

    /// <summary>A self-signed RSA certificate with its key, as PKCS#12, made with BouncyCastle (which works under Wine).</summary>
    static readonly string Identity = Make();

    static string Make()
    {
        var keys = GeneratorUtilities.GetKeyPairGenerator("RSA");
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var pair = keys.GenerateKeyPair();
        var name = new X509Name("CN=RemotePC-Test");
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.One); generator.SetIssuerDN(name); generator.SetSubjectDN(name); generator.SetPublicKey(pair.Public);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1)); generator.SetNotAfter(DateTime.UtcNow.AddYears(20));
        // Certificates in 3DES too: Wine's bcrypt has no RC2, the default.
        var store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        store.SetKeyEntry("identity", new AsymmetricKeyEntry(pair.Private), [new X509CertificateEntry(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)))]);
        using var pfx = new MemoryStream();
        store.Save(pfx, [], new SecureRandom());
        return Convert.ToBase64String(pfx.ToArray());
    }
}
