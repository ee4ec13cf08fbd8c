/*
 * Talks to the agent's HTTPS API on a remote PC. Every operation builds a path under api/, sends
 * it through the shared Request helper, and reads back JSON or raw bytes. The constructor
 * validates the address and pins, then builds one HttpClient whose certificate callback decides
 * trust, records the verified key pin and flags rejections. The device credential travels as a
 * cookie in the shared container, so cookies the agent sets replace it. Only Connect fills the
 * capability flags and host version, which stay false or null until then, and the Monitor property
 * is stamped onto input, frame and video requests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace RemotePC;

public sealed class NativeConnection : IDisposable {
    readonly HttpClient http;
    readonly CookieContainer cookies = new();
    readonly Uri address;
    /// <summary>
    /// Set by the certificate callback and read by Request to turn a failed send into a certificate
    /// error; it is never cleared once set.
    /// </summary>
    volatile bool rejectedCertificate;
    internal bool SupportsChat { get; private set; }

    internal async Task<ChatFeed> Chat(long after, string store, CancellationToken ct) {
        // A null store is sent as an empty value, and a body that deserializes to null throws
        // instead of returning null.
        using var response = await Request("chat?after=" + after + "&store=" + Uri.EscapeDataString(store ?? ""), null, true, ct);
        return await response.Content.ReadFromJsonAsync<ChatFeed>(ct) ?? throw new IOException(L.T("Răspuns de chat invalid."));
    }

    internal async Task SendChat(ChatSend message, CancellationToken ct) {
        using var response = await Request("chat", message, false, ct);
    }

    public static Uri Address(string input) {
        var value = input.Trim();
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host) ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/")
            throw new ArgumentException(L.T("Introdu un IP sau nume de PC, opțional :7443. Conexiunile folosesc numai HTTPS."));
        // IsDefaultPort is true both when no port was typed and when 443 was typed explicitly, so
        // both map to HostApi.Port.
        return new UriBuilder(uri) { Port = uri.IsDefaultPort ? HostApi.Port : uri.Port }.Uri;
    }

    public static string NormalizePin(string pin) {
        // Colons and spaces are stripped and letters upper-cased, so "ab:cd:…" and "AB CD …" give
        // the same pin, which must be exactly 64 hex digits, the 32 bytes of a SHA-256 hash.
        pin = pin.Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();
        if (pin.Length != 64 || !pin.All(Uri.IsHexDigit))
            throw new ArgumentException(L.T("Amprenta SHA-256 trebuie să aibă 64 de caractere hexazecimale."));
        return pin;
    }

    public string VerifiedKeyPin { get; private set; }

    public NativeConnection(string host, string fingerprint, string credential = null, string publicKeyPin = null) {
        address = Address(host);
        var pin = NormalizePin(fingerprint);
        // The key pin is optional; without one, trust rests on the fingerprint until a first
        // handshake succeeds.
        var keyPin = publicKeyPin is null ? null : NormalizePin(publicKeyPin);
        var handler = new HttpClientHandler {
            CookieContainer = cookies,
            AllowAutoRedirect = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => {
                // A missing certificate is always rejected; otherwise CertificateIdentity.Accept
                // decides from the pin, the key pin and the current UTC time.
                var trusted = certificate is not null && CertificateIdentity.Accept(certificate, pin, keyPin, DateTimeOffset.UtcNow);
                if (trusted) {
                    VerifiedKeyPin = CertificateIdentity.KeyPin(certificate);
                    // When no key pin was supplied, the first trusted handshake captures one, so
                    // later handshakes on this connection pass it to Accept as well.
                    keyPin ??= VerifiedKeyPin;
                }
                if (!trusted) rejectedCertificate = true;
                return trusted;
            }
        };
        // The cookie is scoped to the agent's address and marked Secure, so it is sent only over
        // HTTPS to that host.
        if (!string.IsNullOrEmpty(credential))
            cookies.Add(address, new Cookie(HostApi.DeviceCookie, credential, "/") {
                Secure = true,
                HttpOnly = true
            });
        // The 7-second timeout covers every call, including frames and update chunks; redirects
        // are not followed and no proxy is used.
        http = new HttpClient(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(7), MaxResponseContentBufferSize = 8_000_000 };
        http.DefaultRequestHeaders.Add("X-RemotePC", "1");
    }

    /// <summary>
    /// Reads the cookie back after pairing or connecting, and throws when the agent never set one.
    /// </summary>
    public string Credential => cookies.GetCookies(address)[HostApi.DeviceCookie]?.Value
        ?? throw new InvalidOperationException(L.T("Agentul nu a trimis autorizația clientului."));

    async Task<HttpResponseMessage> Request(
        string path, object body = null, bool get = false, CancellationToken cancellation = default) {
        using var request = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, "api/" + path);
        if (body is not null)
            request.Content = body as HttpContent ?? JsonContent.Create(body);
        HttpResponseMessage response;
        try {
            response = await http.SendAsync(request, cancellation);
        } catch (HttpRequestException) when (rejectedCertificate) {
            throw new AccessException(495,
                L.T("Certificatul PC-ului s-a schimbat sau a expirat. Conexiunea a fost blocată; verifică identitatea pe gazdă."));
        }
        if (response.IsSuccessStatusCode) return response;
        // The default message carries the numeric status; if the body is JSON with a string
        // "error" property, that text replaces it, and any parse failure is ignored.
        var message = L.T("Agentul a răspuns cu ") + (int)response.StatusCode;
        try {
            var reason = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation);
            if (reason.TryGetProperty("error", out var value)) message = value.GetString() ?? message;
        } catch {}
        // The status is saved before disposing the response, because the caller never receives
        // this response.
        var status = response.StatusCode;
        response.Dispose();
        throw new AccessException((int)status, L.T(message));
    }

    internal async Task<UpdateState> UpdateStatus(CancellationToken ct = default) {
        using var response = await Request("update/status", null, true, ct);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // GetProperty throws when "update" is absent; an explicit null means there is no update in
        // progress.
        var update = body.GetProperty("update");
        return update.ValueKind == JsonValueKind.Null ? null
            : JsonSerializer.Deserialize<UpdateState>(update, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    internal async Task<UpdateState> BeginUpdate(long length, CancellationToken ct) {
        using var response = await Request("update/begin", new UpdateBegin(length), false, ct);
        return await response.Content.ReadFromJsonAsync<UpdateState>(ct);
    }

    internal async Task UploadUpdate(string id, long offset, byte[] bytes, int count, CancellationToken ct) {
        using var content = new ByteArrayContent(bytes, 0, count);
        // The offset goes in the query and only the first count bytes of the buffer are sent, so
        // one buffer can be reused for every chunk.
        using var response = await Request($"update/{id}/chunk?offset={offset}", content, false, ct);
    }

    internal async Task UpdateAction(string id, string action, CancellationToken ct) {
        using var response = await Request("update/" + id + "/" + action, null, false, ct);
    }

    public async Task Pair(string code, string name, CancellationToken ct = default) {
        using var response = await Request("pair", new { code, name }, false, ct);
    }

    public string HostVersion { get; private set; }
    internal bool SupportsHorizontalScroll { get; private set; }

    internal static bool ReadHorizontalScroll(JsonElement json)
        => json.ValueKind == JsonValueKind.Object &&
            json.TryGetProperty("horizontalScroll", out var value) &&
            value.ValueKind == JsonValueKind.True;

    internal static string ReadHostVersion(JsonElement json) {
        if (json.ValueKind != JsonValueKind.Object ||
            !json.TryGetProperty("hostVersion", out var value) ||
            value.ValueKind != JsonValueKind.String ||
            !System.Version.TryParse(value.GetString(), out var version)) return null;
        return version.ToString();
    }

    public async Task Connect(CancellationToken ct = default) {
        // Flags are cleared before the request, so a failed Connect leaves no capabilities from an
        // earlier connection.
        SupportsChat = SupportsHorizontalScroll = false;
        HostVersion = null;
        using var response = await Request("connect", null, false, ct);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        HostVersion = ReadHostVersion(json);
        SupportsHorizontalScroll = ReadHorizontalScroll(json);
        // Chat counts as supported only when the property is the JSON literal true.
        SupportsChat = json.TryGetProperty("chat", out var chat) && chat.ValueKind == JsonValueKind.True;
    }

    public async Task<bool> Heartbeat(bool renewControl, CancellationToken ct = default) {
        using var response = await Request("heartbeat", new { renewControl }, false, ct);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Throws when "control" is missing or not a boolean.
        return result.GetProperty("control").GetBoolean();
    }

    public async Task Control(bool on, CancellationToken ct = default) {
        using var response = await Request("control/" + (on ? "on" : "off"), null, false, ct);
    }

    public string Monitor { get; set; }

    public async Task<DesktopMonitor[]> Monitors(CancellationToken ct)
    {
        using var response = await Request("monitors", null, true, ct);
        return await response.Content.ReadFromJsonAsync<DesktopMonitor[]>(ct) ?? [];
    }

    public async Task Input(InputCommand command, CancellationToken ct = default) {
        // The with-expression copies the command with the current Monitor, so the caller's
        // instance is left unchanged.
        using var response = await Request("input", command with { Monitor = Monitor }, false, ct);
    }

    public async Task<byte[]> Frame(CancellationToken ct = default) {
        using var response = await Request("frame", null, true, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<byte[]> Frame(ImageQuality quality, CancellationToken ct = default) {
        FrameSettings.For(quality);
        // A null Monitor is sent as an empty value.
        using var response = await Request("frame?quality=" + (int)quality +
            "&monitor=" + Uri.EscapeDataString(Monitor ?? ""), null, true, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<VideoDescription> StartVideo(VideoDescription offer, CancellationToken ct) {
        // The offer is sent with the current Monitor, and the agent's answering description is
        // returned.
        using var response = await Request("video/offer", offer with { Monitor = Monitor }, false, ct);
        return await response.Content.ReadFromJsonAsync<VideoDescription>(ct)
            ?? throw new InvalidDataException();
    }

    public async Task<VideoPerformance> VideoStats(CancellationToken ct) {
        using var response = await Request("video/stats", null, true, ct);
        return await response.Content.ReadFromJsonAsync<VideoPerformance>(ct)
            ?? throw new InvalidDataException();
    }

    public async Task StopVideo(CancellationToken ct) {
        using var response = await Request("video/stop", null, false, ct);
    }

    internal async Task<FileReply> Files(FileCommand command, CancellationToken ct) {
        using var response = await Request("files", command, false, ct);
        return await response.Content.ReadFromJsonAsync<FileReply>(ct)
            ?? throw new InvalidDataException();
    }

    public async Task Disconnect(CancellationToken ct = default) {
        using var response = await Request("disconnect", null, false, ct);
    }

    public async Task SetAudio(RemoteAudioSource source, CancellationToken ct = default) {
        using var response = await Request("audio/source", new { source }, false, ct);
    }

    public async Task<AudioPacket> Audio(CancellationToken ct = default) {
        using var response = await Request("audio", null, true, ct);
        var packet = await response.Content.ReadFromJsonAsync<AudioPacket>(ct)
            ?? throw new InvalidDataException(L.T("Audio invalid."));
        // The packet is validated before any caller can use it, so malformed audio surfaces here
        // as an exception.
        packet.Validate();
        return packet;
    }

    public void Dispose() => http.Dispose();
}
