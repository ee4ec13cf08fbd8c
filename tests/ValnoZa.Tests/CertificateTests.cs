using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RemotePC.Tests;

/// <summary>The Host's certificate: renewal and the browser authority keep the key that viewers pin.</summary>
public sealed class CertificateTests
{
    const string NoRsa = "Wine's bcrypt gives .NET no RSA private key, so certificates are issued only on Windows.";
    public static bool UnderWine => TestHost.UnderWine;

    /// <summary>
    /// Skipped under Wine, where no RSA private key is available.
    /// </summary>
    [Fact(Skip = NoRsa, SkipWhen = nameof(UnderWine))]
    public void RenewalAndBrowserTrustKeepThePinnedKey()
    {
        var storage = new Storage(Directory.CreateTempSubdirectory("valnoza-cert-").FullName);
        var pin = CertificateIdentity.KeyPin(storage.Certificate);
        // Thirty days before expiry the certificate is reissued for the same key.
        var renewed = storage.CurrentCertificate(DateTimeOffset.UtcNow.AddDays(160));
        // Renewal must keep the key, so the pin viewers hold stays valid.
        Assert.Equal(pin, CertificateIdentity.KeyPin(renewed));
        // The reissued certificate runs well past the old one's expiry.
        Assert.True(renewed.NotAfter > DateTime.UtcNow.AddDays(180));

        var trust = storage.PrepareBrowserTrust(DateTimeOffset.UtcNow);
        // Preparing browser trust must not change the pinned key.
        Assert.Equal(pin, CertificateIdentity.KeyPin(storage.Certificate));
        // The authority is kept as base64 PKCS#12 without a password.
        using var authority = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(storage.State.BrowserAuthority!), null);
        Assert.Equal(authority.Subject, storage.Certificate.Issuer);
        Assert.Contains(Convert.ToBase64String(authority.RawData), trust.Profile);
        BrowserCertificates.ValidateBackup(storage.State.Certificate, storage.State.BrowserAuthority!);
        // A freshly created authority does not match the stored certificate, so the backup is
        // refused.
        Assert.ThrowsAny<Exception>(() => BrowserCertificates.ValidateBackup(storage.State.Certificate, BrowserCertificates.CreateAuthority(DateTimeOffset.UtcNow)));
    }
}
