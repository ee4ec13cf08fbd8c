using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RemotePC;

public sealed class Access : IDisposable
{
    private sealed class AudioSubscription
    {
        public RemoteAudioSource Source;
        public DateTimeOffset Until;
        public DateTimeOffset LastRead;
        public AudioFormat Format;
        public AudioRingBuffer? Buffer;
        public AudioSubscription(RemoteAudioSource source, DateTimeOffset until)
        { Source = source; Until = until; LastRead = DateTimeOffset.MinValue; }
    }
    public readonly object Gate = new();
    private readonly Storage storage;
    private readonly AuditLog audit;
    private readonly IDesktop desktop;
    private readonly IDesktop videoDesktop;
    private readonly Func<IRemoteAudio> audioFactory;
    private readonly Dictionary<RemoteAudioSource, IRemoteAudio> captures = [];
    private readonly Dictionary<string, AudioSubscription> listeners = [];
    private readonly Dictionary<string, RemoteSession> sessions = [];
    private readonly Func<DateTimeOffset> clock;
    private string? pairingHash, shortCode, controller;
    private readonly Dictionary<string, PendingShortPair> shortAttempts = [];
    private sealed class ChatThread
    {
        internal long Latest, Incoming;
        internal readonly List<ChatMessage> Messages = [];
        internal readonly Queue<DateTimeOffset> ViewerRate = new();
        internal readonly Queue<DateTimeOffset> HostRate = new();
    }
    private readonly Dictionary<string, ChatThread> chats = [];
    private string chatStore = Guid.NewGuid().ToString("N");
    internal const int ChatTextLimit = 2000, ChatHistoryLimit = 100, ChatPageSize = 10;
    private DateTimeOffset pairingUntil, attemptsWindow, chatHostUntil;
    private int pairAttempts;
    internal const int PairAttemptLimit = 10;
    private readonly System.Threading.Timer timer;
    private bool enabled;
    private readonly SemaphoreSlim jpegCapture = new(1, 1);
    private bool videoLoopRunning;
    private Task? videoPump;
    private long videoGeneration;
    private string? videoEncoderName;
    private readonly Dictionary<string, SIPSorcery.Net.RTCPeerConnection> videoPeers = [];
    private readonly Dictionary<string, VideoStreamKey> videoStreams = [];
    private readonly Dictionary<string, PacedVideoSender> videoSenders = [];
    private readonly Dictionary<VideoStreamKey, VideoPerformance> profilePerformance = [];
    private readonly HashSet<SIPSorcery.Net.RTCPeerConnection> videoConnected = [];
    public Access(Storage storage, AuditLog audit, IDesktop desktop, Func<DateTimeOffset>? clock = null,
        Func<IRemoteAudio>? audioFactory = null, IDesktop? videoDesktop = null)
    {
        this.storage = storage;
        this.audit = audit;
        this.desktop = desktop;
        this.videoDesktop = videoDesktop ?? desktop;
        this.audioFactory = audioFactory ?? (() => new UnavailableAudio());
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        timer = new(_ => MaintainSessions(), null, 1000, 1000);
    }
    internal void MaintainSessions()
    {
        lock (Gate)
        {
            // Runs every second from the timer; if the sweep throws, all sessions, audio, video
            // and input are torn down so no viewer keeps access in a half-swept state.
            try { Sweep(); }
            catch (Exception exception)
            {
                Cleanup(() => StopAudio("session_recovery"), "audio_stop");
                foreach (var id in videoPeers.Keys.ToArray()) StopVideoPeer(id);
                sessions.Clear();
                controller = null;
                Cleanup(() => desktop.Release(), "input_release");
                // Audit failure is swallowed so the timer callback never throws.
                try { audit.Write("session_recovery_" + exception.GetType().Name); }
                catch { }
            }
        }
    }
    /// <summary>
    /// Runs a teardown step without letting its failure abort the remaining teardown; the failure
    /// is only audited, and an audit failure is swallowed as well.
    /// </summary>
    private void Cleanup(Action action, string operation)
    {
        try { action(); }
        catch (Exception exception)
        {
            try { audit.Write(operation + "_failed_" + exception.GetType().Name); }
            catch { }
        }
    }
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    internal X509Certificate2 CurrentCertificate() { lock (Gate) return storage.CurrentCertificate(DateTimeOffset.UtcNow); }
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    internal BrowserTrust PrepareBrowserTrust()
    { lock (Gate) { var result = storage.PrepareBrowserTrust(clock()); shortAttempts.Clear(); audit.Write("browser_certificate_prepared"); return result; } }
    public void Enable() { HostLicenseRuntime.Require(); lock (Gate) { audit.Write("access_enabled"); enabled = true; } }
    public void RestoreAfterLogin()
    {
        lock (Gate)
            if (storage.State.StartWithWindows && storage.State.ResumeAccess) Enable();
    }
    public void RememberResumePermission(bool allowed)
    {
        lock (Gate) { storage.State.ResumeAccess = allowed; storage.Save(); }
    }
    public void Pause()
    { lock (Gate) { try { RememberResumePermission(false); } finally { Disable(); } } }
    public void Disable()
    {
        lock (Gate)
        {
            enabled = false; pairingHash = null; shortCode = null; shortAttempts.Clear();
            ClearChat();
            foreach (var id in videoPeers.Keys.ToArray()) StopVideoPeer(id);
            StopAudio("local_stop"); DropControl("local_stop");
            foreach (var session in sessions.Values) audit.Write("disconnected_local_stop", session.Device.Id, session.Ip);
            sessions.Clear(); audit.Write("access_disabled");
        }
    }
    public string OpenPairing()
    {
        lock (Gate)
        {
            RequireEnabled();
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); audit.Write("pairing_opened");
            shortCode = null; shortAttempts.Clear(); pairingHash = Hash(code); pairingUntil = clock().AddMinutes(5);
            return code;
        }
    }
    private void RequireEnabled()
    {
        HostLicenseRuntime.Require();
        if (!enabled) throw new AccessException(503, L.T("Accesul este oprit pe PC."));
    }
    public string OpenShortPairing()
    {
        lock (Gate)
        {
            RequireEnabled(); audit.Write("short_pairing_opened"); pairingHash = null; shortAttempts.Clear();
            shortCode = ShortPairProtocol.GenerateCode(); pairingUntil = clock().AddMinutes(5);
            return shortCode;
        }
    }
    private void LimitPairAttempts()
    {
        // Fixed one-minute window shared by all pairing endpoints; the count resets only when a
        // call arrives after the window ends.
        if (clock() >= attemptsWindow) { attemptsWindow = clock().AddMinutes(1); pairAttempts = 0; }
        if (++pairAttempts > PairAttemptLimit) throw new AccessException(429, L.T("Prea multe încercări. Așteaptă un minut."));
    }
    private static void ValidateName(string name)
    {
        // Control characters are rejected so names cannot break log or UI lines.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 60 || name.Any(char.IsControl))
            throw new AccessException(400, L.T("Numele trebuie să aibă 1–60 de caractere."));
    }
    public ShortPairChallenge StartShortPairing(string name, string ip)
    {
        lock (Gate)
        {
            RequireEnabled(); LimitPairAttempts(); Sweep(); ValidateName(name);
            if (shortCode is null || clock() >= pairingUntil)
                throw new AccessException(401, L.T("Generează un cod nou de 8 caractere pe gazdă."));
            var pair = new PendingShortPair(shortCode, storage.Certificate.GetCertHashString(HashAlgorithmName.SHA256),
                name, ip, clock().AddSeconds(30));
            shortAttempts.Add(pair.Challenge.Id, pair);
            audit.Write("short_pairing_started", null, ip); return pair.Challenge;
        }
    }
    public ShortPairResult FinishShortPairing(ShortPairProof proof, string ip)
    {
        lock (Gate)
        {
            RequireEnabled();
            // The attempt is removed before any check, so each challenge id can be tried only
            // once, and it must come back from the same IP within its 30-second window.
            if (shortCode is null || clock() >= pairingUntil || !shortAttempts.Remove(proof.Id, out var attempt) || attempt.Expires <= clock() || attempt.Ip != ip)
                throw new AccessException(401, L.T("Cod sau încercare expirată. Încearcă din nou."));
            // Verification runs before registering, so a wrong proof throws and no device is
            // added; denials are audited and rethrown.
            try { return new(attempt.Verify(proof), RegisterDevice(attempt.Name, ip)); }
            catch (Exception exception) when (exception is AccessException or ArgumentException)
            {
                audit.Write("short_pairing_denied", null, ip); throw;
            }
        }
    }
    // No revocation date — paired browsers never self-expire.
    private string RegisterDevice(string name, string ip)
    {
        ValidateName(name);
        // At most 25 paired devices.
        if (storage.State.Devices.Count >= 25)
            throw new AccessException(409, L.T("Limita este de 25 de clienți autorizați."));
        var credential = Token(); var device = new Device(Guid.NewGuid().ToString("N"), name.Trim(), Hash(credential), null);
        audit.Write("device_paired", device.Id, ip);
        storage.State.Devices.Add(device);
        // The device is removed again if saving fails, so memory never holds a device that is not
        // on disk.
        try { storage.Save(); }
        catch { storage.State.Devices.Remove(device); throw; }
        pairingHash = null; shortCode = null; shortAttempts.Clear();
        return credential;
    }
    public string Pair(string code, string name, string ip)
    {
        lock (Gate)
        {
            RequireEnabled();
            LimitPairAttempts();
            // Codes over 128 characters are rejected before hashing; comparing SHA-256 hashes in
            // fixed time keeps timing independent of how many characters match.
            if (code.Length > 128 || pairingHash is null || clock() >= pairingUntil ||
                !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Hash(code.Trim().ToUpperInvariant())),
                    Convert.FromHexString(pairingHash)))
            { audit.Write("pairing_denied", null, ip); throw new AccessException(401, L.T("Cod invalid, folosit sau expirat.")); }
            return RegisterDevice(name, ip);
        }
    }
    public string PairBrowser(string code, string name, string ip)
    {
        lock (Gate)
        {
            RequireEnabled(); LimitPairAttempts(); Sweep(); ValidateName(name);
            // Spaces and dashes are stripped and case is folded, so a code typed in groups or
            // lower case still matches.
            var normalized = code.Trim().Replace(" ", "").Replace("-", "").ToUpperInvariant();
            if (code.Length > 32 || shortCode is null || clock() >= pairingUntil ||
                !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Hash(normalized)), Convert.FromHexString(Hash(shortCode))))
            { audit.Write("browser_pairing_denied", null, ip); throw new AccessException(401, L.T("Cod invalid, folosit sau expirat. Generează un cod nou pe gazdă.")); }
            audit.Write("browser_pairing_verified", null, ip);
            return RegisterDevice(name, ip);
        }
    }
    public string Connect(string credential, string ip)
    {
        lock (Gate)
        {
            RequireEnabled();
            // A credential matches only a device authorized at the current time.
            Sweep(); var device = storage.State.Devices.FirstOrDefault(d => d.TokenHash == Hash(credential) && d.AuthorizedAt(clock())) ?? throw new AccessException(401, L.T("Acest browser trebuie înrolat."));
            // An older session of the same device is ended first, so reconnecting never counts
            // against the limit of four sessions.
            foreach (var old in sessions.Values.Where(s => s.Device.Id == device.Id).ToArray()) End(old, "replaced");
            if (sessions.Count >= 4) throw new AccessException(409, L.T("Sunt deja patru conexiuni active."));
            var token = Token(); var hash = Hash(token);
            audit.Write("connected_view_only", device.Id, ip);
            // Only the hash of the session token is kept; the raw token goes to the viewer alone.
            sessions.Add(hash, new RemoteSession(hash, device, ip, clock())); return token;
        }
    }
    public RemoteSession Authenticate(string token)
    {
        RequireEnabled();
        Sweep();
        return sessions.TryGetValue(Hash(token), out var session) ? session : throw new AccessException(401, L.T("Conexiunea a expirat. Reconectează-te."));
    }
    public object Heartbeat(RemoteSession session, bool renewControl)
    {
        // A heartbeat without renewControl from the controller gives up control; with it, control
        // lasts another 8 seconds.
        session.Seen = clock();
        if (controller == session.Hash)
        {
            if (renewControl) session.ControlUntil = clock().AddSeconds(8);
            else DropControl("view_only_heartbeat");
        }
        return new { control = controller == session.Hash, device = session.Device.Name, expires = session.Expires };
    }

    public void Control(RemoteSession session, bool on)
    {
        if (on)
        {
            // Only one controller at a time; the current controller calling again just renews its
            // lease.
            if (controller is not null && controller != session.Hash) throw new AccessException(409, L.T("Alt browser controlează PC-ul."));
            audit.Write("control_started", session.Device.Id, session.Ip);
            controller = session.Hash;
            session.ControlUntil = clock().AddSeconds(8);
        }
        else if (controller == session.Hash) DropControl("client");
    }

    public void SetAudio(RemoteSession session, RemoteAudioSource source)
    {
        if (!Enum.IsDefined(source)) throw new ArgumentException(L.T("Sursă audio invalidă."));
        // Re-selecting the same source only extends the 5-second lease.
        if (listeners.TryGetValue(session.Hash, out var current) && current.Source == source)
        { current.Until = clock().AddSeconds(5); return; }
        StopListener(session.Hash, "source_change");
        if (source == RemoteAudioSource.None) return;
        // An existing capture for this source is pumped first, so buffered audio reaches current
        // listeners before the new one joins.
        if (captures.ContainsKey(source)) PumpAudio(source);
        else
        {
            var capture = audioFactory();
            try
            {
                capture.SetSource(source);
                captures.Add(source, capture);
            }
            catch { Cleanup(capture.Dispose, "audio_dispose"); throw; }
        }
        // One ring per viewer preserves independent read cursors while the
        // host has at most one device capture per source.
        listeners.Add(session.Hash, new AudioSubscription(source, clock().AddSeconds(5)));
        try { audit.Write(source == RemoteAudioSource.Microphone ? "audio_microphone_started" : "audio_speakers_started", session.Device.Id, session.Ip); }
        catch { StopListener(session.Hash, "audit_error"); throw; }
    }
    private void PumpAudio(RemoteAudioSource source)
    {
        try
        {
            var packet = captures[source].Read(); packet.Validate();
            foreach (var listener in listeners.Values.Where(l => l.Source == source))
            {
                // On a format change the old buffer is drained and replaced, so a ring never mixes
                // formats.
                if (listener.Format != packet.Format)
                {
                    listener.Buffer?.Drain();
                    listener.Format = packet.Format;
                    // Each ring holds half a second: 48000 Hz with a 4-byte block gives 48000 / 2
                    // × 4 = 96000 bytes.
                    listener.Buffer = new AudioRingBuffer(packet.Format.Rate / 2 * packet.Format.BlockAlign, packet.Format.BlockAlign);
                }
                listener.Buffer!.Add(packet.Data, packet.Data.Length);
            }
        }
        catch
        {
            // A capture error stops every listener of that source, which also stops and disposes
            // the capture.
            foreach (var id in listeners.Where(p => p.Value.Source == source).Select(p => p.Key).ToArray()) StopListener(id, "capture_error");
            throw;
        }
    }
    public AudioPacket ReadAudio(RemoteSession session)
    {
        if (!listeners.TryGetValue(session.Hash, out var listener)) throw new AccessException(409, L.T("Audio nu este pornit pentru această conexiune."));
        // At most one audio read per 50 ms per listener.
        if (clock() - listener.LastRead < TimeSpan.FromMilliseconds(50)) throw new AccessException(429, L.T("Prea multe cereri audio."));
        listener.LastRead = clock();
        PumpAudio(listener.Source); listener.Until = clock().AddSeconds(5);
        return new AudioPacket(listener.Format, listener.Buffer!.Drain());
    }
    private void StopListener(string id, string reason)
    {
        if (!listeners.Remove(id, out var listener)) return;
        listener.Buffer?.Drain();
        // The capture device is stopped and disposed only when its last listener leaves.
        if (!listeners.Values.Any(l => l.Source == listener.Source) && captures.Remove(listener.Source, out var capture))
        { Cleanup(capture.Stop, "audio_stop"); Cleanup(capture.Dispose, "audio_dispose"); }
        if (sessions.TryGetValue(id, out var session)) Cleanup(() => audit.Write("audio_stopped_" + reason, session.Device.Id, session.Ip), "audio_audit");
    }
    private void StopAudio(string reason) { foreach (var id in listeners.Keys.ToArray()) StopListener(id, reason); }
    public DesktopMonitor[] Monitors(RemoteSession session) => desktop.Monitors();
    public void Input(RemoteSession session, InputCommand command)
    {
        // Input needs an unexpired control lease as well as being the controller.
        if (controller != session.Hash || session.ControlUntil <= clock())
            throw new AccessException(403, L.T("Mod doar vizualizare. Activează explicit controlul."));
        if (command.Kind == "paste") ClipboardText.Validate(command.Text);
        try { desktop.Input(command); }
        catch (DesktopTransitionException exception) { throw new AccessException(425, exception.Message); }
        catch (PasteUnavailableException exception) { throw new AccessException(422, exception.Message); }
        catch { DropControl("input_error"); throw; }
    }
    private void ReserveFrame(RemoteSession session, ImageQuality? quality)
    {
        var settings = quality.HasValue ? FrameSettings.For(quality.Value) : FrameSettings.Legacy;
        // Frames are throttled per session by the interval of the chosen quality, or the legacy
        // setting when none is given.
        if (clock() - session.LastFrame < TimeSpan.FromMilliseconds(settings.IntervalMs))
            throw new AccessException(429, L.T("Limita de cadre a fost depășită."));
        session.LastFrame = clock();
    }
    public byte[] Capture(RemoteSession session, ImageQuality? quality = null)
    { ReserveFrame(session, quality); try { return desktop.Capture(quality); } catch (DesktopTransitionException exception) { throw new AccessException(425, exception.Message); } catch { DropControl("desktop_unavailable"); throw; } }
    // Authenticate + reserve under the gate, cancel while queued, run the capture
    // off it, then re-check the session before releasing the frame.
    // One JPEG at a time (fail-fast 429).
    internal async Task<byte[]> CaptureJpeg(string token, ImageQuality? quality, CancellationToken cancellation, string? monitor = null)
    {
        // Authentication, the single-capture slot and the frame reservation are taken together
        // under the gate; if the reservation fails the slot is released at once so it is never
        // leaked.
        RemoteSession session;
        lock (Gate) { session = Authenticate(token); cancellation.ThrowIfCancellationRequested();
            if (!jpegCapture.Wait(0)) throw new AccessException(429, L.T("Captură în curs. Reîncearcă.")); try { ReserveFrame(session, quality); } catch { jpegCapture.Release(); throw; } }
        byte[]? frame = null;
        try
        {
            // The capture runs off the gate so a slow screen grab does not block other requests.
            try { frame = await Task.Run(() => desktop.Capture(quality, DesktopMonitors.Normalize(monitor)), cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                // On failure the session is re-checked first, so a session that changed meanwhile
                // gets 401 instead of the desktop error, and control is dropped only for the
                // still-valid session.
                lock (Gate) { VerifyCaptureSession(token, session);
                    if (exception is DesktopTransitionException t) throw new AccessException(425, t.Message);
                    DropControl("desktop_unavailable"); }
                throw;
            }
            // The frame is handed out only if the same session object is still current; otherwise
            // the finally block zeroes the pixels before the buffer is dropped.
            lock (Gate) { cancellation.ThrowIfCancellationRequested(); VerifyCaptureSession(token, session); var result = frame; frame = null; return result; }
        }
        finally { if (frame is not null) Array.Clear(frame); jpegCapture.Release(); }
    }
    private void VerifyCaptureSession(string token, RemoteSession session)
    {
        // Reference comparison catches a reconnect that issued a new session under the same token
        // hash lookup.
        if (!ReferenceEquals(Authenticate(token), session))
            throw new AccessException(401, L.T("Conexiunea s-a schimbat. Reconectează-te."));
    }
    private void DropControl(string reason)
    {
        // Control is cleared before releasing input, so a failing release cannot leave a
        // controller set.
        var oldController = controller; controller = null;
        Cleanup(() => desktop.Release(), "input_release");
        if (oldController is not null && sessions.TryGetValue(oldController, out var session))
            audit.Write("control_stopped_" + reason, session.Device.Id, session.Ip);
    }
    private void End(RemoteSession session, string reason)
    {
        // Video and audio are stopped before the session is removed, while their audit lines can
        // still find it.
        StopVideoPeer(session.Hash); StopListener(session.Hash, reason);
        if (controller == session.Hash) DropControl(reason);
        sessions.Remove(session.Hash); audit.Write("disconnected_" + reason, session.Device.Id, session.Ip);
    }

    public void Disconnect(RemoteSession session) => End(session, "client");

    public void Sweep()
    {
        // An invalid license turns access off during every sweep.
        if (enabled && !HostLicenseRuntime.Valid) Disable();
        foreach (var id in listeners.Where(p => p.Value.Until <= clock()).Select(p => p.Key).ToArray()) StopListener(id, "lease_expired");
        if (clock() >= pairingUntil) { shortCode = null; shortAttempts.Clear(); pairingHash = null; }
        foreach (var id in shortAttempts.Where(p => p.Value.Expires <= clock()).Select(p => p.Key).ToArray())
            shortAttempts.Remove(id);
        if (controller != null && sessions.TryGetValue(controller, out var controlled) && controlled.ControlUntil <= clock()) DropControl("lease_expired");
        // A session ends when it expires, its device is no longer authorized, or no heartbeat
        // arrived for 20 seconds.
        foreach (var session in sessions.Values.Where(s => s.Expires <= clock() || !s.Device.AuthorizedAt(clock()) || s.Seen.AddSeconds(20) <= clock()).ToArray()) End(session, "expired");
    }

    public void RevokeDevice(string id)
    {
        lock (Gate)
        {
            if (storage.State.Devices.FirstOrDefault(d => d.Id == id) is null)
                throw new AccessException(404, L.T("Viewerul nu mai este autorizat."));
            var previous = storage.State.Devices;
            // A new list is assigned so the old one can be put back unchanged if saving fails.
            storage.State.Devices = previous.Where(d => d.Id != id).ToList();
            try { storage.Save(); } catch { storage.State.Devices = previous; throw; }
            // Sessions of the revoked device are ended only after the revocation is saved.
            foreach (var session in sessions.Values.Where(s => s.Device.Id == id).ToArray()) End(session, "device_revoked");
            audit.Write("device_revoked", id);
        }
    }

    public void RevokeAll()
    {
        lock (Gate) { Disable(); storage.State.ResumeAccess = false; storage.State.Devices.Clear(); storage.Save(); audit.Write("all_devices_revoked"); }
    }

    public LocalSnapshot Snapshot()
    {
        lock (Gate)
        {
            Sweep();
            var controllerName = controller is not null && sessions.TryGetValue(controller, out var session) ? session.Device.Name : null;
            var devices = storage.State.Devices.Select(d => d.Name + (d.Expires is { } expiry ? L.T(" — până la ") + expiry.LocalDateTime.ToShortDateString() : L.T(" — permanent, până la revocare"))).ToArray();
            var mode = listeners.Any(l => l.Value.Source == RemoteAudioSource.Microphone) ? RemoteAudioSource.Microphone : listeners.Count > 0 ? RemoteAudioSource.Speakers : RemoteAudioSource.None;
            var label = listeners.Count == 0 ? null : string.Join(", ", listeners.Keys.Select(id => sessions[id].Device.Name));
            var details = string.Join("; ", listeners.Select(p => (p.Value.Source == RemoteAudioSource.Microphone ? "MICROFON" : L.T("SUNET PC")) + " → " + sessions[p.Key].Device.Name));
            var authorizedViewers = storage.State.Devices.Select(d => new AuthorizedViewer(d.Id, d.Name, d.Name + (d.Expires is { } expiry ? L.T(" — până la ") + expiry.LocalDateTime.ToShortDateString() : L.T(" — permanent, până la revocare")))).ToArray();
            return new(enabled, storage.State.Devices.Count, sessions.Count, controllerName, devices, mode, label, details,
                storage.State.AllowRemoteUpdates, authorizedViewers);
        }
    }
    public void Dispose()
    {
        timer.Dispose();
        try
        {
            // Disable stops all peers, so the pump exits; it gets up to 15 seconds to finish
            // before the certificates are disposed.
            Disable();
            Task? pending;
            lock (Gate) pending = videoPump;
            if (pending is not null) Cleanup(() => pending.Wait(TimeSpan.FromSeconds(15)), "video_shutdown");
        }
        finally { storage.DisposeRenewedCertificates(); }
    }
    /// <summary>
    /// A new store id makes viewers holding the old id read from the start again.
    /// </summary>
    private void ClearChat() { chats.Clear(); chatStore = Guid.NewGuid().ToString("N"); chatHostUntil = default; }
    private ChatThread ChatFor(string id)
    {
        RequireEnabled(); if (!storage.State.Devices.Any(d => d.Id == id && d.AuthorizedAt(clock()))) throw new AccessException(403, L.T("Viewerul nu mai este autorizat."));
        // Threads of devices no longer authorized are dropped on every access.
        foreach (var key in chats.Keys.Where(key => !storage.State.Devices.Any(d => d.Id == key && d.AuthorizedAt(clock()))).ToArray()) chats.Remove(key);
        if (!chats.TryGetValue(id, out var thread)) chats.Add(id, thread = new());
        return thread;
    }
    private void RequireChatSession(RemoteSession session)
    {
        RequireEnabled(); Sweep(); if (!sessions.TryGetValue(session.Hash, out var current) || current != session) throw new AccessException(401, L.T("Conexiunea a expirat. Reconectează-te."));
    }
    private ChatFeed ChatRead(ChatThread thread, long after, string store)
    {
        if (after < 0) throw new AccessException(400, L.T("Poziție de chat invalidă."));
        // A stale store id or a position past the end restarts reading from 0.
        if (store != chatStore || after > thread.Latest) after = 0;
        var earliest = thread.Messages.FirstOrDefault()?.Sequence ?? 1;
        var page = thread.Messages.Where(m => m.Sequence > after).Take(ChatPageSize).ToArray();
        // The last flag is true when messages after the requested position were already trimmed
        // from history.
        return new(chatStore, page, thread.Latest, clock() < chatHostUntil, after < earliest - 1);
    }
    private void ChatAppend(ChatThread thread, ChatSend message, bool host)
    {
        if (message.Id == Guid.Empty || string.IsNullOrWhiteSpace(message.Text) || message.Text.Length > ChatTextLimit || message.Text.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')))
            throw new AccessException(400, L.T("Scrie un mesaj de 1–2000 de caractere, fără caractere de control."));
        // A resend with the same id and sender is accepted silently; the same id with different
        // text is a conflict.
        var duplicate = thread.Messages.FirstOrDefault(m => m.Id == message.Id && m.FromHost == host);
        if (duplicate is not null) { if (duplicate.Text != message.Text) throw new AccessException(409, L.T("Identificatorul mesajului a fost deja folosit.")); return; }
        var rate = host ? thread.HostRate : thread.ViewerRate;
        while (rate.TryPeek(out var oldest) && oldest.AddSeconds(10) <= clock()) rate.Dequeue();
        if (rate.Count >= 8) throw new AccessException(429, L.T("Prea multe mesaje. Așteaptă câteva secunde."));
        rate.Enqueue(clock());
        thread.Messages.Add(new(++thread.Latest, message.Id, host, message.Text, clock()));
        if (!host) thread.Incoming = thread.Latest;
        // Only the newest 100 messages are kept; sequence numbers keep growing.
        if (thread.Messages.Count > ChatHistoryLimit) thread.Messages.RemoveAt(0);
    }
    internal ChatFeed ReadChat(RemoteSession session, long after, string store)
    { lock (Gate) { RequireChatSession(session); return ChatRead(ChatFor(session.Device.Id), after, store); } }
    internal void SendChat(RemoteSession session, ChatSend message)
    { lock (Gate) { RequireChatSession(session); ChatAppend(ChatFor(session.Device.Id), message, false); } }
    internal HostChatReply LocalChat(HostChatRequest request)
    {
        lock (Gate)
        {
            // Host activity is marked for 10 seconds, shown to viewers as the host being present.
            RequireEnabled(); Sweep(); chatHostUntil = clock().AddSeconds(10);
            if (request.Action == "list") return new(true, null, chatStore, [.. storage.State.Devices
                .Where(d => d.AuthorizedAt(clock()) && chats.ContainsKey(d.Id)).Select(d => new ChatThreadInfo(d.Id, d.Name, chats[d.Id].Latest, chats[d.Id].Incoming,
                    sessions.Values.Any(s => s.Device.Id == d.Id)))]);
            if (request.Action is not ("read" or "send") || request.DeviceId is null) throw new AccessException(400, L.T("Cerere de chat invalidă."));
            var thread = ChatFor(request.DeviceId);
            if (request.Action == "send") ChatAppend(thread, request.Message ?? throw new AccessException(400, L.T("Mesaj lipsă.")), true);
            return new(true, null, chatStore, null, ChatRead(thread, request.After, request.Store));
        }
    }
    internal RemoteSession RequireFileAccess(string token)
    {
        var session = Authenticate(token);
        // File transfer needs active control with an unexpired lease.
        if (controller != session.Hash || session.ControlUntil <= clock())
            throw new AccessException(403, L.T("Preia controlul înainte de transferul fișierelor."));
        return session;
    }
    internal void AuditFile(RemoteSession session, string operation) => audit.Write("file_transfer_" + operation, session.Device.Id, session.Ip);
    internal void SetRemoteUpdates(bool value)
    {
        lock (Gate)
        {
            var previous = storage.State.AllowRemoteUpdates;
            storage.State.AllowRemoteUpdates = value;
            try { storage.Save(); }
            catch { storage.State.AllowRemoteUpdates = previous; throw; }
            audit.Write(value ? "remote_updates_allowed" : "remote_updates_disabled");
        }
    }
    internal void RequireUpdate(RemoteSession session, string? action = null)
    {
        RequireEnabled(); Sweep();
        if (!sessions.TryGetValue(session.Hash, out var current) || !ReferenceEquals(current, session))
            throw new AccessException(401, L.T("Sesiune invalidă."));
        if (!storage.State.AllowRemoteUpdates)
            throw new AccessException(403, L.T("Administratorul gazdei trebuie să permită actualizările semnate din Viewer."));
        if (action is not null) audit.Write("update_" + action, session.Device.Id, session.Ip);
    }

    public VideoPerformance VideoStats(RemoteSession session)
    {
        if (!videoStreams.TryGetValue(session.Hash, out var quality)) return new(false, 0, 0, 0, 0, 0, 0, 0, session.VideoError, null, null, null, 0, 0);
        return (profilePerformance.GetValueOrDefault(quality) ?? new(false, 0, 0, 0, 0, 0, 0, 0, null, null, null, null, 0, 0))
            with { Sender = videoSenders.GetValueOrDefault(session.Hash)?.Read() };
    }
    public VideoDescription StartVideo(RemoteSession session, VideoDescription description)
    {
        var remote = VideoPeer.FilterOffer(description.Sdp, session.Ip);
        var quality = description.Quality ?? ImageQuality.FullHd;
        var monitor = DesktopMonitors.Normalize(description.Monitor);
        _ = VideoProfile.For(quality);
        // One video peer per session; the profile lookup above rejects an unknown quality before
        // any peer is created.
        if (videoPeers.ContainsKey(session.Hash)) throw new AccessException(409, L.T("Video este deja pornit."));
        var peer = VideoPeer.Create(true, session.Ip == "127.0.0.1" ? System.Net.IPAddress.Loopback : null, quality is ImageQuality.Ultrawide or ImageQuality.Triple);
        try
        {
            if (peer.setRemoteDescription(new SIPSorcery.Net.RTCSessionDescriptionInit { type = SIPSorcery.Net.RTCSdpType.offer, sdp = remote })
                != SIPSorcery.Net.SetDescriptionResultEnum.OK) throw new ArgumentException(L.T("Negociere video incompatibilă."));
            var answer = VideoPeer.Local(peer, false).GetAwaiter().GetResult();
            var sender = new PacedVideoSender(peer, VideoProfile.For(quality).Bitrate);
            videoSenders.Add(session.Hash, sender);
            peer.OnReceiveReport += (_, media, report) =>
            {
                // Only a PLI for this peer's own video SSRC asks for a keyframe.
                if (media == SIPSorcery.Net.SDPMediaTypesEnum.video && report.Feedback is { Header.PacketType: SIPSorcery.Net.RTCPReportTypesEnum.PSFB, Header.PayloadFeedbackMessageType: SIPSorcery.Net.PSFBFeedbackTypesEnum.PLI }
                    && report.Feedback.MediaSSRC == peer.VideoLocalTrack.Ssrc) sender.RequestKeyFrame();
            };
            audit.Write("video_h264_started", session.Device.Id, session.Ip); session.VideoError = null; videoPeers.Add(session.Hash, peer);
            videoStreams.Add(session.Hash, new(quality, monitor));
            if (!videoLoopRunning)
            { videoLoopRunning = true; videoPump = Task.Factory.StartNew(PumpVideo, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default); }
            return new(answer);
        }
        catch { if (videoSenders.Remove(session.Hash, out var pending)) pending.Dispose(); peer.Close("negotiation failed"); throw; }
    }
    public void StopVideo(RemoteSession session) => StopVideoPeer(session.Hash);
    private void StopVideoPeer(string id)
    {
        if (!videoPeers.Remove(id, out var peer)) return;
        videoStreams.Remove(id); videoConnected.Remove(peer);
        if (videoSenders.Remove(id, out var sender)) sender.Dispose();
        Cleanup(() => peer.Close("access ended"), "video_close");
        if (sessions.TryGetValue(id, out var session)) Cleanup(() => audit.Write("video_stopped", session.Device.Id, session.Ip), "video_audit");
        // Bumping the generation only when the last peer leaves tells the pump to stop the encoder
        // and reset its per-stream state before any new viewer starts.
        if (videoPeers.Count == 0) videoGeneration++;
    }
    /// <summary>
    /// The remaining budget of a 34 ms frame slot: 10 ms of work leaves a 24 ms delay, and work
    /// over 34 ms gives 0, never negative.
    /// </summary>
    internal static int VideoDelay(double workMs) => (int)Math.Max(0, 34 - workMs);
    /// <summary>
    /// Milliseconds from the monotonic Stopwatch timestamp, so pacing is unaffected by changes to
    /// the wall clock.
    /// </summary>
    private static long VideoClockMs => (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
    private void PumpVideo()
    {
        using var timer = new VideoPacingTimer(); long generation = -1, keepAliveDue = 0;
        var delivered = new HashSet<VideoStreamKey>();
        var captureFailures = new HashSet<VideoStreamKey>();
        var nextFrame = new Dictionary<VideoStreamKey, long>();
        var lastCapture = new Dictionary<VideoStreamKey, long>();
        var gopCount = new Dictionary<VideoStreamKey, int>();
        // Viewer RTCP PLI → a forced keyframe, rate-limited per quality class.
        var pendingKeyframes = new HashSet<VideoStreamKey>();
        var lastForcedKeyframe = new Dictionary<VideoStreamKey, long>();
        while (true)
        {
            IGrouping<VideoStreamKey, KeyValuePair<string, SIPSorcery.Net.RTCPeerConnection>>[] ready;
            long capturedGeneration;
            lock (Gate)
            {
                // A failing sweep stops all video peers instead of ending the pump, so the loop
                // keeps running with a consistent peer set.
                try { Sweep(); }
                catch (Exception exception)
                {
                    Cleanup(() => audit.Write("video_session_failure_" + exception.GetType().Name), "video_audit");
                    foreach (var id in videoPeers.Keys.ToArray()) StopVideoPeer(id);
                }
                // Failed or closed connections and senders that report failure are stopped here; a
                // sender failure leaves a message on the session so the viewer can reconnect.
                foreach (var pair in videoPeers.Where(p => p.Value.connectionState is SIPSorcery.Net.RTCPeerConnectionState.failed or SIPSorcery.Net.RTCPeerConnectionState.closed).ToArray()) StopVideoPeer(pair.Key);
                foreach (var pair in videoSenders.Where(p => p.Value.Read().Failed).ToArray())
                { if (sessions.TryGetValue(pair.Key, out var session)) session.VideoError = L.T("Trimiterea video s-a întrerupt. Fluxul va fi reconectat."); StopVideoPeer(pair.Key); }
                capturedGeneration = videoGeneration;
                ready = enabled ? videoPeers.Where(p => p.Value.connectionState == SIPSorcery.Net.RTCPeerConnectionState.connected)
                    .GroupBy(p => videoStreams[p.Key]).ToArray() : [];
            }
            // A generation change means every peer was stopped at some point, so encoder state,
            // keyframe bookkeeping and per-stream stats from the old set are discarded; the first
            // pass (generation -1) has no encoder to stop yet.
            if (generation != capturedGeneration)
            {
                if (generation != -1) Cleanup(videoDesktop.StopVideo, "video_encoder_stop");
                generation = capturedGeneration; videoEncoderName = null; delivered.Clear(); captureFailures.Clear(); nextFrame.Clear(); lastCapture.Clear(); gopCount.Clear(); pendingKeyframes.Clear(); lastForcedKeyframe.Clear();
                lock (Gate) profilePerformance.Clear();
            }
            // Re-checked under the gate because a peer stopped after the snapshot bumps the
            // generation; a stale snapshot restarts the loop instead of encoding for peers that
            // are gone, and the loop exits only while it still holds the gate, so StartVideo sees
            // videoLoopRunning false and starts a new pump.
            lock (Gate) if (videoGeneration != capturedGeneration) continue; else if (!enabled || videoPeers.Count == 0) { videoLoopRunning = false; return; }
            var due = ready.Where(g => VideoClockMs >= nextFrame.GetValueOrDefault(g.Key)).ToArray();
            var requests = new List<VideoCaptureRequest>();
            foreach (var group in due)
            {
                var quality = group.Key;
                var profile = VideoProfile.For(quality.Quality);
                var peers = group.Select(p => p.Value).ToArray();
                // The next due time is set before capture, so a slow or failing capture does not
                // make the stream due again immediately.
                nextFrame[quality] = VideoClockMs + profile.IntervalMs;
                var frames = gopCount.GetValueOrDefault(quality);
                gopCount[quality] = frames + 1;
                // A periodic keyframe every two seconds of frames: at 30 fps, frame counts 0, 60,
                // 120 and so on are keyframes.
                var keyframe = frames % (profile.Fps * 2) == 0;
                lock (Gate)
                {
                    // A peer seen connected for the first time forces a keyframe so it can start
                    // decoding without waiting for the next periodic one.
                    foreach (var pair in group) if (videoConnected.Add(pair.Value)) keyframe = true;
                    foreach (var pair in group)
                        if (videoSenders.TryGetValue(pair.Key, out var sender) && sender.TakeKeyFrameRequest()) pendingKeyframes.Add(quality);
                }
                // At most one RTCP-requested keyframe per class per 500 ms.
                if (pendingKeyframes.Contains(quality)
                    && VideoClockMs - lastForcedKeyframe.GetValueOrDefault(quality, -500) >= 500)
                { keyframe = true; pendingKeyframes.Remove(quality); lastForcedKeyframe[quality] = VideoClockMs; }
                // Until a stream has delivered at least one non-empty frame, every request asks
                // for a keyframe.
                requests.Add(new(quality.Quality, keyframe || !delivered.Contains(quality), quality.Monitor));
            }
            if (requests.Count > 0)
            {
                // Desktop keep-alive runs at most every 5 seconds, and only while some frame is
                // actually being requested.
                if (VideoClockMs >= keepAliveDue)
                {
                    Cleanup(desktop.KeepAlive, "input_keepalive");
                    keepAliveDue = VideoClockMs + 5000;
                }
                try
                {
                    var captureWatch = Stopwatch.GetTimestamp(); var buffers = videoDesktop.CaptureVideoBatch([.. requests]); var captureMs = Stopwatch.GetElapsedTime(captureWatch).TotalMilliseconds;
                    // The batch must hold exactly one buffer per due stream, no duplicates, only
                    // streams that were requested, at most 2,000,000 bytes each and dimensions the
                    // profile accepts; anything else is treated as a capture failure for all
                    // requests.
                    if (buffers.Length != due.Length || buffers.Select(f => f.Stream).Distinct().Count() != due.Length || buffers.Any(f => !requests.Any(r => r.Stream == f.Stream) ||
                        f.Frame.Data.Length > 2000000 || !VideoProfile.For(f.Quality).Accepts(f.Frame.Width, f.Frame.Height)))
                        throw new InvalidDataException();
                    var encodeCompleted = Stopwatch.GetTimestamp();
                    lock (Gate)
                    {
                        // Capture and encode ran outside the gate, so frames are sent only if
                        // access is still on and no peer set change happened meanwhile.
                        if (enabled && videoGeneration == capturedGeneration)
                        {
                            var sendMs = Stopwatch.GetElapsedTime(encodeCompleted).TotalMilliseconds;
                            foreach (var buffer in buffers)
                            {
                                var quality = buffer.Stream; var frame = buffer.Frame;
                                var group = due.Single(g => g.Key == quality);
                                var frameClock = Stopwatch.GetTimestamp();
                                if (videoEncoderName != frame.Encoder) { videoEncoderName = frame.Encoder; audit.Write("video_encoder_" + frame.Encoder); }
                                // Passes whether the frame holds a NAL unit of type 5 to the
                                // sender along with the frame.
                                var containsIdr = WindowsH264Encoder.HasNal(frame.Data, 5);
                                foreach (var pair in group)
                                {
                                    // Skips empty frames and peers that were stopped or replaced
                                    // under the same session hash while the batch was being
                                    // captured.
                                    if (frame.Data.Length == 0 || !videoPeers.TryGetValue(pair.Key, out var current) || !ReferenceEquals(current, pair.Value)) continue;
                                    if (videoSenders.TryGetValue(pair.Key, out var sender))
                                        sender.Submit(frame.Data, (uint)(90000 / VideoProfile.For(quality.Quality).Fps), containsIdr);
                                }
                                var now = Stopwatch.GetTimestamp();
                                var interval = lastCapture.GetValueOrDefault(quality);
                                profilePerformance[quality] = new(true, frame.CaptureMs, frame.EncodeMs, captureMs,
                                    (profilePerformance.GetValueOrDefault(quality)?.Frames ?? 0) + 1, interval == 0 ? 0 : Stopwatch.GetElapsedTime(interval, now).TotalMilliseconds,
                                    Stopwatch.GetElapsedTime(frameClock, now).TotalMilliseconds, sendMs, null, null, frame.CaptureBackend, frame.CaptureFallbackReason,
                                    frame.SourceWidth, frame.SourceHeight);
                                lastCapture[quality] = now;
                                if (frame.Data.Length != 0) delivered.Add(quality);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    foreach (var request in requests)
                    {
                        var quality = request.Stream;
                        // A retryable startup failure earns one more bounded
                        // backed-off chance; fallback is the result of a second
                        // strike. The retry claim is permanent for the stream.
                        var retry = !delivered.Contains(quality) && !captureFailures.Contains(quality) && exception is DesktopVideoException { Retryable: true };
                        var code = exception is DesktopVideoException d ? d.Code : exception.GetType().Name;
                        lock (Gate)
                        {
                            Cleanup(() => audit.Write((retry ? "video_startup_retry_" : "video_fallback_") + code), "video_audit");
                            // Fallback stops every peer on that stream key, but only if the
                            // generation is unchanged; otherwise those peers were already replaced
                            // and must not be torn down.
                            if (videoGeneration == capturedGeneration && !retry)
                                foreach (var id in videoStreams.Where(p => p.Value == quality).Select(p => p.Key).ToArray())
                                { if (sessions.TryGetValue(id, out var session)) session.VideoError = code; StopVideoPeer(id); }
                        }
                        if (retry)
                        {
                            captureFailures.Add(quality);
                            // The retried stream is held back 250 ms, so a failing start is not
                            // hammered every frame.
                            nextFrame[quality] = VideoClockMs + 250;
                        }
                    }
                }
            }
            // Sleeps until the earliest due stream, capped at 34 ms; with no connected peers it
            // polls every 34 ms so new connections are picked up.
            var wait = ready.Length == 0 ? 34
                : (int)Math.Clamp(ready.Min(g => nextFrame.GetValueOrDefault(g.Key)) - VideoClockMs, 0, 34);
            if (wait > 0) timer.Wait(wait);
        }
    }
}
