/*
 * Keeps a machine-bound licence lease as a signed ES256 token, stored with a device key in a file
 * encrypted by Windows DPAPI at machine scope. Contact creates or loads a P-256 device key, signs
 * a short-lived request token with it, posts it with the public key to the licensing server, then
 * verifies and saves the returned lease. Check works offline, reading the saved state and
 * re-verifying the lease against the trusted key, the machine id and the device key's thumbprint.
 * LastSeen holds the latest time observed, so a clock moved backwards can be caught.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemotePC;

sealed class HostLicense(string directory, string publicJwk, string machine, HttpClient http)
{
    /// <summary>
    /// PrivateKey is base64 PKCS#8 and stays empty until the first Contact; Lease is the raw token;
    /// LastSeen is in Unix seconds.
    /// </summary>
    private sealed record Saved(string PrivateKey, string? Lease, long LastSeen);
    internal sealed record Lease(string Id, long Expires, bool Trial = false);

    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    private const string Issuer = "https://admin.valnoza.example"; private const string Audience = "valnoza-host-v1"; private string StatePath => Path.Combine(directory, "license-state.bin");
    /// <summary>
    /// Decodes base64url by mapping the alphabet back and restoring padding: a 6-character value
    /// gets (4 - 2) % 4 = 2 '=' characters, an 8-character value gets none.
    /// </summary>
    private static byte[] Bytes(string value) => Convert.FromBase64String(value.Replace('-','+').Replace('_','/') + new string('=', (4 - value.Length % 4) % 4));
    private static string B64(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// A missing file gives an empty state with no key and no lease.
    /// </summary>
    private Saved Read() => File.Exists(StatePath) ? JsonSerializer.Deserialize<Saved>(ProtectedData.Unprotect(File.ReadAllBytes(StatePath), null, DataProtectionScope.LocalMachine), json) ?? throw new CryptographicException(L.T("Date de licență invalide.")) : new Saved("", null, 0);
    /// <summary>
    /// Writing to a uniquely named temp file and then moving it over the target means the state
    /// file is replaced whole. The finally block removes the temp file if the move did not happen.
    /// </summary>
    private void Save(Saved state) { Directory.CreateDirectory(directory); var temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllBytes(temp, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state, json), null, DataProtectionScope.LocalMachine)); File.Move(temp, StatePath, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    private static object PublicKey(ECDsa key) { var p=key.ExportParameters(false); return new { crv="P-256", kty="EC", x=B64(p.Q.X!), y=B64(p.Q.Y!) }; }
    /// <summary>
    /// Hashes the JWK with members in the order crv, kty, x, y, the member order RFC 7638 uses. A
    /// lease's deviceKey claim must equal this value.
    /// </summary>
    private static string Thumbprint(ECDsa key) => B64(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(PublicKey(key), json)));
    internal static Lease Verify(string token, string trustedJwk, string machine, string deviceKey, long now)
    {
        // The size cap is checked before any parsing.
        var parts = token.Split('.'); if (parts.Length != 3 || token.Length > 8192) throw new CryptographicException(L.T("Licență invalidă."));
        using var header = JsonDocument.Parse(Bytes(parts[0]));
        if (header.RootElement.GetProperty("alg").GetString() != "ES256") throw new CryptographicException(L.T("Semnătură invalidă."));
        using var trusted = JsonDocument.Parse(trustedJwk);
        if (trusted.RootElement.GetProperty("kty").GetString() != "EC" || trusted.RootElement.GetProperty("crv").GetString() != "P-256") throw new CryptographicException();
        using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new() { X=Bytes(trusted.RootElement.GetProperty("x").GetString()!), Y=Bytes(trusted.RootElement.GetProperty("y").GetString()!) } });
        // The signature is checked before the payload is read. It is the raw 64-byte r||s form
        // that JWS uses for ES256.
        if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Bytes(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new CryptographicException(L.T("Semnătură invalidă."));
        using var payload = JsonDocument.Parse(Bytes(parts[1]));
        var p = payload.RootElement; var exp = p.GetProperty("exp").GetInt64(); var iat = p.GetProperty("iat").GetInt64();
        // Lifetime exp - iat may be at most 2592000 seconds (30 days) and must be positive.
        if (p.GetProperty("iss").GetString() != Issuer || p.GetProperty("aud").GetString() != Audience || p.GetProperty("version").GetInt32() != 1 || p.GetProperty("machine").GetString() != machine || p.GetProperty("deviceKey").GetString() != deviceKey || now >= exp || exp - iat > 2592000 || exp <= iat) throw new CryptographicException(L.T("Licența este expirată sau aparține altui calculator."));
        // Up to 600 seconds of clock skew is tolerated for iat and nbf lying in the future.
        if (iat > now + 600 || p.GetProperty("nbf").GetInt64() > now + 600) throw new CryptographicException(L.T("Ora Windows diferă de ora serverului. Sincronizează data și ora, apoi reîncearcă activarea."));
        // A trial lease may last at most 1209600 seconds (14 days). The returned Id is the sub
        // claim.
        var trial = p.TryGetProperty("kind", out var k) && k.GetString() == "trial"; if (trial && exp - iat > 1209600) throw new CryptographicException(L.T("Probă gratuită invalidă.")); return new(p.GetProperty("sub").GetString() ?? throw new CryptographicException(), exp, trial);
    }
    internal Lease Check()
    {
        var state = Read(); var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Fails when the clock is more than 300 seconds behind LastSeen. For example, LastSeen
        // 1000 and now 600 gives 900 < 1000, so it throws.
        if (now + 300 < state.LastSeen) throw new CryptographicException(L.T("Ora Windows a fost mutată înapoi. Verifică licența online."));
        using var key = ECDsa.Create(); key.ImportPkcs8PrivateKey(Convert.FromBase64String(state.PrivateKey), out _);
        var lease = Verify(state.Lease ?? "", publicJwk, machine, Thumbprint(key), now);
        // Persists only when time has advanced more than 60 seconds, which limits file writes.
        if (now > state.LastSeen + 60) Save(state with { LastSeen = now });
        return lease;
    }
    internal async Task<Lease> Contact(string? code, CancellationToken ct = default, bool trial = false)
    {
        var state = Read(); using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A new key is saved before the request, so later calls sign with the same key the server
        // saw.
        if (state.PrivateKey.Length > 0) key.ImportPkcs8PrivateKey(Convert.FromBase64String(state.PrivateKey), out _); else Save(state = state with { PrivateKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
        var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds(); var action=trial?"trial":code is null?"renew":"activate"; string? renewId=null;
        // A renewal reads the lease id from the saved token's payload without verifying it. It
        // needs a saved lease.
        if(code is null && !trial){ using var doc=JsonDocument.Parse(Bytes((state.Lease??"").Split('.')[1])); renewId=doc.RootElement.GetProperty("sub").GetString(); }
        // The request token is valid for 120 seconds and carries a unique jti. The code is trimmed
        // and upper-cased.
        var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"typ\":\"JWT\"}")); var body = new { iss="valnoza-device", aud=Audience, iat=now, exp=now+120, jti=Guid.NewGuid().ToString(), machine, action, code=code?.Trim().ToUpperInvariant(), leaseId=renewId, deviceName=Environment.MachineName };
        var signingInput = header + "." + B64(JsonSerializer.SerializeToUtf8Bytes(body, json)); var request = signingInput + "." + B64(key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        using var content = new StringContent(JsonSerializer.Serialize(new { publicKey=PublicKey(key), proof=request }, json), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync("https://admin.valnoza.example/licensing/v1/" + action, content, ct);
        // A 403 on renewal clears the saved lease, so the next Check fails.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) { if(code is null && !trial) Save(state with { Lease=null }); throw new InvalidOperationException(trial ? L.T("Proba gratuită nu este disponibilă pentru acest PC. Activează cu un cod sau contactează asistența.") : L.T("Licență refuzată: cod folosit pe alt PC, invalid sau blocat.")); }
        // The lease is verified against a fresh timestamp taken after the response, and that time
        // becomes LastSeen.
        response.EnsureSuccessStatusCode(); using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)); var token = result.RootElement.GetProperty("lease").GetString()!; var nowVerified = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); var verified = Verify(token, publicJwk, machine, Thumbprint(key), nowVerified); Save(state with { Lease=token, LastSeen=nowVerified }); return verified;
    }
}
