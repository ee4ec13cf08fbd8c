using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Sockets;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RemotePC
{
    sealed record ChatSend(Guid Id, string Text);
    sealed record ChatMessage(long Sequence, Guid Id, bool FromHost, string Text, DateTimeOffset At);
    sealed record ChatFeed(string Store, ChatMessage[] Messages, long Latest, bool HostReady, bool Truncated);
    sealed record ChatThreadInfo(string DeviceId, string Name, long Latest, long Incoming, bool Connected);
    sealed record HostChatRequest(string Action, string? DeviceId = null, long After = 0, string? Store = null, ChatSend? Message = null);

    static class BrowserVideoOffer
    {
        internal static string BindToAuthenticatedPeer(string sdp, string ip)
        {
            // The offer must parse as a peer address, stay within 14,000 characters and carry a
            // SHA-256 fingerprint for DTLS to bind to.
            if (!IPAddress.TryParse(ip, out var peerAddress) || sdp.Length > 14_000 ||
                !sdp.Contains("a=fingerprint:sha-256", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(L.T("Ofertă video invalidă."));
            var lines = new List<string>();
            int candidates = 0;
            foreach (var line in sdp.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Never let the signaling browser steer media or private topology.
                if (line.StartsWith("a=remote-candidates:", StringComparison.Ordinal) ||
                    line.StartsWith("a=rtcp:", StringComparison.Ordinal)) continue;
                // Every connection line is rewritten so the only address left is the authenticated
                // peer.
                if (line.StartsWith("c=", StringComparison.Ordinal))
                    lines.Add("c=IN " + (peerAddress.AddressFamily == AddressFamily.InterNetwork ? "IP4 " : "IP6 ") + peerAddress);
                else if (line.StartsWith("a=candidate:", StringComparison.Ordinal))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Only component-1 UDP host candidates on ports 1024 to 65535 survive, and
                    // each gets the authenticated peer's address in place of whatever the browser
                    // claimed. Taking eight fields drops trailing attributes such as generation.
                    if (parts.Length >= 8 && parts[1] == "1" &&
                        parts[2].Equals("udp", StringComparison.OrdinalIgnoreCase) &&
                        parts[6] == "typ" && parts[7] == "host" &&
                        int.TryParse(parts[5], out int port) && port is >= 1024 and <= 65_535)
                    {
                        parts[4] = peerAddress.ToString();
                        lines.Add(string.Join(' ', parts.Take(8)));
                        ++candidates;
                    }
                    // Candidates that fail the filter are dropped rather than passed through
                    // unchanged.
                    continue;
                }
                else
                    lines.Add(line);
            }
            // With no usable candidate there is no media path, so the offer is rejected.
            if (candidates == 0)
                throw new ArgumentException(L.T("Browserul nu a oferit candidați video UDP. JPEG rămâne disponibil."));
            // SDP requires CRLF endings, including after the last line.
            return string.Join("\r\n", lines) + "\r\n";
        }
    }

    static class CertificateIdentity
    {
        internal static string KeyPin(X509Certificate2 certificate) =>
            Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

        internal static bool Accept(X509Certificate2 certificate,
            string certificatePin, string? keyPin, DateTimeOffset now)
        {
            // A certificate that is not yet valid or already expired is refused before any pin is
            // compared.
            if (certificate.NotBefore.ToUniversalTime() > now.UtcDateTime || certificate.NotAfter.ToUniversalTime() <= now.UtcDateTime) return false;
            string expected = keyPin is null ? certificate.GetCertHashString(HashAlgorithmName.SHA256) : KeyPin(certificate);
            // A key pin, when given, takes precedence over the certificate pin. Both must be valid
            // hex, or FromHexString throws instead of returning false.
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(keyPin ?? certificatePin),
                Convert.FromHexString(expected));
        }

        /// <summary>
        /// The renewed certificate reuses the old RSA key, subject and extensions, so a stored key
        /// pin still matches afterwards while the certificate hash pin does not.
        /// </summary>
        internal static string Renew(string encoded, DateTimeOffset now)
        {
            using var old = X509CertificateLoader.LoadPkcs12(
                Convert.FromBase64String(encoded), null,
                X509KeyStorageFlags.EphemeralKeySet |
                X509KeyStorageFlags.Exportable);
            using var key = old.GetRSAPrivateKey() ?? throw new CryptographicException(L.T("Cheia gazdei lipsește."));
            var request = new CertificateRequest(old.SubjectName, key,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            foreach (var extension in old.Extensions)
                request.CertificateExtensions.Add(new X509Extension(extension.Oid!, extension.RawData, extension.Critical));
            // Starting five minutes in the past tolerates small clock skew against Accept's
            // NotBefore check.
            using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(180));
            return Convert.ToBase64String(certificate.Export(X509ContentType.Pfx));
        }
    }
}
