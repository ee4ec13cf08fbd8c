/*
 * Loads persisted state from identity.dpapi in the given directory, or starts empty and generates
 * a self-signed RSA 3072 server certificate on first run. Save passes the state through
 * Dpapi.Transform and writes it via a temporary file. CurrentCertificate renews the identity when
 * it has not yet begun or is within 30 days of expiry. PrepareBrowserTrust switches to an identity
 * issued by a stored or newly created authority. Both change State, save, and restore the old
 * fields if saving throws.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace RemotePC;

public sealed class Storage
{
    private readonly string path;
    /// <summary>
    /// Certificates loaded by renewal or browser trust are kept here rather than disposed when
    /// replaced; only DisposeRenewedCertificates releases them, and the one loaded in the
    /// constructor is never added.
    /// </summary>
    private readonly List<X509Certificate2> renewedCertificates = [];

    public Storage(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "identity.dpapi");
        // A missing file yields a fresh state with an empty Certificate, which triggers generation
        // below; an existing file is passed through Dpapi.Transform with false before
        // deserializing.
        State = File.Exists(path) ? JsonSerializer.Deserialize<StoredState>(Dpapi.Transform(File.ReadAllBytes(path), false))! : new StoredState();
        if (State.Certificate.Length == 0)
        {
            using var key = System.Security.Cryptography.RSA.Create(3072);
            var request = new CertificateRequest("CN=RemotePC-" + Environment.MachineName, key,
                System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddDnsName("localhost");
            alternativeNames.AddDnsName(Environment.MachineName);
            alternativeNames.AddIpAddress(IPAddress.Loopback);
            // Distinct drops an address that appears on several interfaces; loopback is added
            // separately because Addresses excludes loopback interfaces.
            foreach (var address in Addresses().Distinct()) alternativeNames.AddIpAddress(address);
            request.CertificateExtensions.Add(alternativeNames.Build());
            // Marks the certificate as critical and not a certificate authority.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                [new("1.3.6.1.5.5.7.3.1")], false));
            // Validity begins five minutes in the past, so a peer whose clock is slightly behind
            // still accepts it, and lasts 180 days.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(180));
            State.Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx));
            Save();
        }
        Certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(State.Certificate), null, X509KeyStorageFlags.UserKeySet);
    }

    public StoredState State { get; }
    public X509Certificate2 Certificate { get; private set; }

    public void Save()
    {
        var payload = Dpapi.Transform(JsonSerializer.SerializeToUtf8Bytes(State), true);
        // Writing to .tmp and then moving over the target means a failed write leaves the previous
        // identity.dpapi intact.
        File.WriteAllBytes(path + ".tmp", payload);
        File.Move(path + ".tmp", path, true);
    }

    internal X509Certificate2 CurrentCertificate(DateTimeOffset now)
    {
        // Keeps the current certificate only if it has started and more than 30 days remain; one
        // expiring in 20 days is replaced.
        if (Certificate.NotBefore.ToUniversalTime() <= now.UtcDateTime &&
            Certificate.NotAfter.ToUniversalTime() > now.AddDays(30).UtcDateTime) return Certificate;
        var previous = State.Certificate;
        // Once a browser authority exists, renewal reissues from it with the current addresses;
        // otherwise CertificateIdentity.Renew extends the stored identity.
        var renewed = State.BrowserAuthority is { } authority
            ? BrowserCertificates.Issue(previous, authority, Addresses(), now)
            : CertificateIdentity.Renew(previous, now);
        var renewedCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(renewed), null, X509KeyStorageFlags.UserKeySet);
        State.Certificate = renewed;
        // If saving fails, State and Certificate keep the previous identity and the newly loaded
        // certificate is disposed before rethrowing.
        try { Save(); }
        catch
        {
            State.Certificate = previous;
            renewedCertificate.Dispose();
            throw;
        }
        renewedCertificates.Add(renewedCertificate);
        Certificate = renewedCertificate;
        return Certificate;
    }

    internal void DisposeRenewedCertificates()
    {
        foreach (var certificate in renewedCertificates) certificate.Dispose();
        renewedCertificates.Clear();
    }

    internal BrowserTrust PrepareBrowserTrust(DateTimeOffset now)
    {
        var previousAuthority = State.BrowserAuthority;
        var previousIdentity = State.Certificate;
        // Reuses a stored authority, so repeated calls keep the same one; a new authority is
        // created only on the first call.
        var authority = previousAuthority ?? BrowserCertificates.CreateAuthority(now);
        var identity = BrowserCertificates.Issue(previousIdentity, authority, Addresses(), now);
        var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(identity), null, X509KeyStorageFlags.UserKeySet);

        State.BrowserAuthority = authority;
        State.Certificate = identity;
        // Both fields are restored together on failure, so State never holds an authority without
        // its issued identity.
        try { Save(); }
        catch
        {
            State.BrowserAuthority = previousAuthority;
            State.Certificate = previousIdentity;
            certificate.Dispose();
            throw;
        }
        renewedCertificates.Add(certificate);
        Certificate = certificate;
        // Returns the authority's export, not the server identity.
        return BrowserCertificates.Export(authority);
    }

    public static IEnumerable<IPAddress> Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
}
