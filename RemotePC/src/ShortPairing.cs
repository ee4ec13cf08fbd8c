/*
 * Pairs a viewer with a host through an 8-character code using SRP-6a with SHA-256. The SRP
 * identity binds the host's TLS certificate fingerprint, a random enrolment id and the client
 * name. On the host, PendingShortPair turns the code into a verifier, issues the challenge (id,
 * salt, B), and Verify checks the client's A and proof before returning the host's proof. On the
 * viewer, ShortPairClient.Enroll posts to start, pins the first certificate seen, sends A and its
 * proof to finish, then checks the host's proof and the returned credential to build a SavedPc.
 * SmoothFrameScaler and StartupRegistration are small helpers for FFmpeg upscaling and the
 * per-user Run entry.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Primitives;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;

namespace RemotePC;

public sealed record ShortPairChallenge(int Version, string Id, string Salt, string B);
public sealed record ShortPairProof(string Id, string A, string Proof);
public sealed record ShortPairResult(string Proof, string Credential);

public static class ShortPairProtocol
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    // RFC 5054's 3072-bit group and BouncyCastle's complete SRP-6/6a proofs
    // provide mutual authentication and a non-zero shared secret.
    public static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_3072;

    /// <summary>
    /// Each of the 8 positions is drawn independently with RandomNumberGenerator.GetInt32(32), so
    /// every symbol is equally likely.
    /// </summary>
    public static string GenerateCode() =>
        new(Enumerable.Range(0, 8).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());

    public static string NormalizeCode(string value)
    {
        // Spaces and dashes are stripped and case is folded, so " abcd-efgh " becomes "ABCDEFGH"
        // and passes, while "ABCD0EFG" fails on the 0.
        string normalized = value.Trim().Replace(" ", "").Replace("-", "").ToUpperInvariant();
        if (normalized.Length != 8 || normalized.Any(c => !Alphabet.Contains(c)))
            throw new ArgumentException(L.T("Codul trebuie să aibă 8 litere/cifre, exact ca pe gazdă. Nu conține 0, 1, I sau O."));
        return normalized;
    }

    /// <summary>
    /// Both sides must produce identical bytes here, because a different fingerprint, id or name
    /// changes the SRP identity and the proofs will not match.
    /// </summary>
    public static byte[] Identity(string fingerprint, string id, string name) =>
        Encoding.UTF8.GetBytes("RemotePC-short-pair-v1\n" + fingerprint + "\n" + id + "\n" + name);

    /// <summary>
    /// Accepts only non-empty, even-length hex of at most maxBytes bytes. For example, maxBytes 32
    /// allows up to 64 characters, enough for a SHA-256 evidence value. Sign 1 reads the bytes as
    /// unsigned, so leading zeros are harmless.
    /// </summary>
    public static BigInteger ParseHex(string value, int maxBytes)
    {
        if (string.IsNullOrEmpty(value) || value.Length > maxBytes * 2 || value.Length % 2 != 0 || !value.All(Uri.IsHexDigit))
            throw new ArgumentException(L.T("Mesaj de înrolare invalid."));
        return new BigInteger(1, Convert.FromHexString(value));
    }

    public static BigInteger PublicValue(string value)
    {
        // 384 bytes is 3072 bits, the size of the group modulus N, so any longer input is rejected
        // before the range check.
        BigInteger number = ParseHex(value, 384);
        // Reject A/B = 0 and values congruent to 0 modulo N explicitly.
        if (number.SignValue <= 0 || number.CompareTo(Group.N) >= 0)
            throw new ArgumentException(L.T("Valoare publică SRP invalidă."));
        return number;
    }

    /// <summary>
    /// ToByteArrayUnsigned drops leading zero bytes, so the hex can be shorter than the full width.
    /// It is always even-length, which is what ParseHex requires.
    /// </summary>
    public static string Hex(BigInteger value) => Convert.ToHexString(value.ToByteArrayUnsigned());
}

/// <summary>
/// Holds the SRP server state for one issued code between the start and finish requests, so Verify
/// must run on the same instance that produced Challenge.
/// </summary>
sealed class PendingShortPair
{
    public string Name { get; }
    public string Ip { get; }
    public DateTimeOffset Expires { get; }
    public Srp6Server Server { get; } = new();
    public ShortPairChallenge Challenge { get; }

    public PendingShortPair(string code, string fingerprint, string name, string ip, DateTimeOffset expires)
    {
        Name = name; Ip = ip; Expires = expires;
        // 16 random bytes give the 32 hex characters that the client requires for Id.
        string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        Srp6VerifierGenerator generator = new();
        generator.Init(ShortPairProtocol.Group, new Sha256Digest());
        // The code acts as the SRP password, and the verifier is computed once here, before the
        // server state is initialised.
        BigInteger verifier = generator.GenerateVerifier(salt, ShortPairProtocol.Identity(fingerprint, id, name), Encoding.UTF8.GetBytes(code));
        Server.Init(ShortPairProtocol.Group, verifier, new Sha256Digest(), new SecureRandom());
        // B can only be generated after Server.Init, so this step has to come last.
        Challenge = new(1, id, Convert.ToHexString(salt), ShortPairProtocol.Hex(Server.GenerateServerCredentials()));
    }

    /// <summary>
    /// The order is fixed: CalculateSecret with A, then the client proof check, then the server
    /// proof. A malformed A surfaces as the ArgumentException from PublicValue, while a wrong code
    /// or a BouncyCastle failure becomes a 401.
    /// </summary>
    public string Verify(ShortPairProof proof)
    {
        try
        {
            Server.CalculateSecret(ShortPairProtocol.PublicValue(proof.A));
            if (!Server.VerifyClientEvidenceMessage(ShortPairProtocol.ParseHex(proof.Proof, 32)))
                throw new AccessException(401, L.T("Cod incorect. Verifică cele 8 caractere de pe gazdă."));
            return ShortPairProtocol.Hex(Server.CalculateServerEvidenceMessage());
        }
        catch (CryptoException)
        {
            throw new AccessException(401, L.T("Înrolarea nu a putut fi autentificată."));
        }
    }
}

public static class ShortPairClient
{
    public static async Task<SavedPc> Enroll(string host, string code, string name, CancellationToken ct = default, IProgress<string>? progress = null)
    {
        // The host string is turned into a base Uri first, so a bad host fails before any network
        // work.
        Uri address = NativeConnection.Address(host);
        code = ShortPairProtocol.NormalizeCode(code);
        name = name.Trim();
        // The saved display name must be 1 to 60 characters with no control characters. This is
        // separate from the name sent to the host.
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
            throw new ArgumentException(L.T("Numele trebuie să aibă 1–60 de caractere."));
        // Capped at 60 characters. For example, "Viewer " plus a 15-character machine name gives
        // 22 characters and is kept whole.
        string clientName = ("Viewer " + Environment.MachineName)[..Math.Min(60, ("Viewer " + Environment.MachineName).Length)];
        string? observedPin = null;
        string? observedKeyPin = null;
        using HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                // The certificate is accepted only inside its validity window. Chain errors are
                // ignored, so the only other gate is the fingerprint pin below.
                if (certificate is null || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
                    return false;
                string fingerprint = certificate.GetCertHashString(HashAlgorithmName.SHA256);
                // The first certificate seen is recorded atomically. Any later handshake in this
                // enrolment must present the same SHA-256 hash, and the key pin is refreshed only
                // for a matching certificate.
                string? pinned = Interlocked.CompareExchange(ref observedPin, fingerprint, null);
                if (pinned is null || pinned == fingerprint)
                    observedKeyPin = CertificateIdentity.KeyPin(certificate);
                return pinned is null || pinned == fingerprint;
            }
        };
        using HttpClient http = new(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 16 * 1024 };
        // This header is added to every request sent through the client.
        http.DefaultRequestHeaders.Add("X-RemotePC", "1");
        progress?.Report(L.T("Contactez gazda pentru înrolare…"));
        ShortPairChallenge challenge = await Send<ShortPairChallenge>("api/pair/short/start", new { client = clientName });
        // A null pin means no TLS handshake callback ran. Id and Salt must each be 32 characters,
        // that is 16 bytes in hex.
        if (observedPin is null || challenge.Version != 1 || challenge.Id?.Length != 32 || challenge.Salt?.Length != 32)
            throw new AccessException(401, L.T("Protocol de înrolare incompatibil."));
        // Called only to confirm that Id is valid hex; the parsed value is discarded.
        ShortPairProtocol.ParseHex(challenge.Id, 16);
        Srp6Client client = new();
        client.Init(ShortPairProtocol.Group, new Sha256Digest(), new SecureRandom());
        try
        {
            // The identity uses the observed certificate hash, so the host's proof only verifies
            // if the host built its verifier with the same certificate fingerprint.
            BigInteger clientCredentials = client.GenerateClientCredentials(
                Convert.FromHexString(challenge.Salt),
                ShortPairProtocol.Identity(observedPin, challenge.Id, clientName),
                Encoding.UTF8.GetBytes(code));
            // B is range-checked by PublicValue before it enters the secret calculation.
            client.CalculateSecret(ShortPairProtocol.PublicValue(challenge.B));
            progress?.Report(L.T("Gazda a răspuns. Confirm codul și autorizarea…"));
            ShortPairResult result = await Send<ShortPairResult>("api/pair/short/finish", new ShortPairProof(
                challenge.Id,
                ShortPairProtocol.Hex(clientCredentials),
                ShortPairProtocol.Hex(client.CalculateClientEvidenceMessage())));
            // The host's proof is checked before the credential is accepted, so a host that did
            // not know the code is rejected here.
            if (!client.VerifyServerEvidenceMessage(ShortPairProtocol.ParseHex(result.Proof, 32)))
                throw new AccessException(401, L.T("Identitatea gazdei nu a fost confirmată. Înrolarea a fost oprită."));
            // The credential must be exactly 64 hex characters.
            if (result.Credential?.Length != 64 || !result.Credential.All(Uri.IsHexDigit))
                throw new AccessException(401, L.T("Autorizație invalidă."));
            // Each enrolment creates a fresh random local id and stores both the certificate hash
            // and the key pin for later connections.
            return new SavedPc(Guid.NewGuid().ToString("N"), name, address.AbsoluteUri, observedPin, result.Credential)
            {
                PublicKeyPin = observedKeyPin
            };
        }
        catch (CryptoException)
        {
            throw new AccessException(401, L.T("Dovada criptografică a gazdei este invalidă."));
        }
        // A local function that captures http and ct so both calls share the client and the
        // cancellation token.
        Task<T> Send<T>(string path, object body) => SendEnrollment<T>(http, path, body, ct);
    }

    internal static async Task<T> SendEnrollment<T>(HttpClient http, string path, object body, CancellationToken ct)
    {
        // The path decides which stage is named in error messages and which timeout advice is
        // shown.
        bool finishing = path.EndsWith("/finish", StringComparison.Ordinal);
        string stage = finishing ? L.T("confirmarea codului") : L.T("contactarea gazdei");
        try
        {
            using ByteArrayContent content = new(JsonSerializer.SerializeToUtf8Bytes(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            content.Headers.ContentType = new("application/json");
            using HttpResponseMessage response = await http.PostAsync(path, content, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A 404 suggests the host lacks these endpoints. A JSON "error" property from the
                // host replaces the default text, and a non-JSON body keeps the default.
                string message = response.StatusCode == System.Net.HttpStatusCode.NotFound ? L.T("Actualizează ValnoZa și pe gazdă.") : L.T("Înrolarea a fost refuzată.");
                try
                {
                    JsonElement error = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
                    if (error.TryGetProperty("error", out JsonElement messageElement)) message = messageElement.GetString() ?? message;
                }
                catch (JsonException) { }
                throw new AccessException((int)response.StatusCode, message);
            }
            return await response.Content.ReadFromJsonAsync<T>(ct) ?? throw new ArgumentException(L.T("Răspuns de înrolare invalid."));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when the cancellation did not come from ct, which in practice is the
            // 20-second HttpClient timeout. A timeout during finish may leave the host having
            // authorised, so the user is told to generate a new code.
            throw new AccessException(504, L.T("Gazda nu a răspuns la ") + stage + ". " +
                (finishing ? L.T("Rezultatul autorizării nu este confirmat. Generează un cod nou înainte de reîncercare.") :
                 L.T("Verifică jurnalul ValnoZa de pe gazdă; conexiunea poate fi întârziată sau filtrată.")));
        }
        catch (HttpRequestException)
        {
            // Network and TLS failures land here, including a handshake rejected by the pin
            // callback.
            throw new AccessException(502, L.T("Conexiunea HTTPS a eșuat la ") + stage + L.T(
                ". Verifică IP-ul, data/ora ambelor PC-uri și aplicațiile de securitate. Nu dezactiva protecțiile Windows."));
        }
    }
}

/// <summary>
/// Keeps one FFmpeg scaler context, input and output buffers, and an output bitmap, and rebuilds
/// them only when the source size, source format or target size changes.
/// </summary>
sealed class SmoothFrameScaler : IDisposable
{
    unsafe SwsContext* context;
    Bitmap? output;
    Size sourceSize;
    PixelFormat sourceFormat;
    /// <summary>
    /// Once set, this flag stays true, so every later Scale call returns null at once.
    /// </summary>
    bool unavailable;
    nint inputBuffer;
    nint outputBuffer;
    int inputStride, outputStride;

    /// <summary>
    /// Enlarges a frame with FFmpeg's bicubic scaler into a bitmap the scaler owns, valid until the
    /// next call or Dispose. Returns null when FFmpeg cannot scale, and from then on, so the caller
    /// draws through GDI instead.
    /// </summary>
    internal unsafe Bitmap? Scale(Bitmap bitmap, Size size)
    {
        if (unavailable || size.Width <= 0 || size.Height <= 0) return null;
        var format = bitmap.PixelFormat;
        // Only 24bpp is treated as 3-byte BGR; every other format is copied as 4-byte BGRA.
        var bytesPerPixel = format == PixelFormat.Format24bppRgb ? 3 : 4;
        try
        {
            VideoRuntime.Ensure();
            if (context is null || sourceSize != bitmap.Size || sourceFormat != format || output?.Size != size)
            {
                DisposeBuffers();
                // Rows aligned to 32 bytes suit FFmpeg's vector code.
                inputStride = (bitmap.Width * bytesPerPixel + 31) & ~31;
                outputStride = (size.Width * 4 + 31) & ~31;
                context = ffmpeg.sws_getContext(bitmap.Width, bitmap.Height, bytesPerPixel == 3 ? AVPixelFormat.AV_PIX_FMT_BGR24 : AVPixelFormat.AV_PIX_FMT_BGRA,
                    size.Width, size.Height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BICUBIC, null, null, null);
                if (context is null) throw new NotSupportedException("No FFmpeg scaler for this frame");
                // The checked multiplications throw instead of allocating a wrapped-around size.
                inputBuffer = Marshal.AllocHGlobal(checked(inputStride * bitmap.Height));
                outputBuffer = Marshal.AllocHGlobal(checked(outputStride * size.Height));
                // The bitmap wraps outputBuffer, which is why DisposeBuffers disposes it first.
                output = new Bitmap(size.Width, size.Height, outputStride, PixelFormat.Format32bppRgb, outputBuffer);
                sourceSize = bitmap.Size; sourceFormat = format;
            }
            var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, format);
            try
            {
                // Stepping by Stride also covers bottom-up bitmaps, whose Scan0 is the top row.
                for (var row = 0; row < bitmap.Height; row++)
                    Buffer.MemoryCopy((void*)(data.Scan0 + row * data.Stride), (void*)(inputBuffer + row * inputStride), inputStride, bitmap.Width * bytesPerPixel);
            }
            finally { bitmap.UnlockBits(data); }
            // The whole source height is scaled in a single call into outputBuffer, which the
            // returned bitmap shares.
            ffmpeg.sws_scale(context, [(byte*)inputBuffer], [inputStride], 0, bitmap.Height, [(byte*)outputBuffer], [outputStride]);
            return output;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or NotSupportedException or InvalidOperationException)
        {
            // Any of the listed failures disables scaling permanently and releases whatever was
            // allocated.
            unavailable = true; DisposeBuffers(); return null;
        }
    }

    unsafe void DisposeBuffers()
    {
        // The context is freed first and each pointer is nulled, so a repeated call or a later
        // Dispose is harmless.
        if (context is not null) { ffmpeg.sws_freeContext(context); context = null; }
        output?.Dispose(); output = null;
        if (inputBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(inputBuffer); inputBuffer = IntPtr.Zero; }
        if (outputBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(outputBuffer); outputBuffer = IntPtr.Zero; }
    }
    public void Dispose() => DisposeBuffers();
}

/// <summary>
/// Manages the per-user Windows Run value that launches the host at sign-in with the --startup
/// switch.
/// </summary>
public static class StartupRegistration
{
    public const string ValueName = "RemotePC Host";
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static string Command(string executable)
    {
        // Relative paths and paths containing quotes are rejected so the quoted command line
        // cannot be broken up.
        if (!Path.IsPathFullyQualified(executable) || executable.Contains('"'))
            throw new ArgumentException(L.T("Calea executabilului este invalidă."));
        // For example, C:\Apps\RemotePC.exe becomes "C:\Apps\RemotePC.exe" --startup.
        return "\"" + executable + "\" --startup";
    }
    public static void Set(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath, true)!;
        // Disabling passes false to DeleteValue, so a missing value does not throw.
        if (enabled) key.SetValue(ValueName, Command(Environment.ProcessPath!), RegistryValueKind.String);
        else key.DeleteValue(ValueName, false);
    }
}
