using System.Net;
using System.Text.Json;
using System.IO.Pipes;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace RemotePC.Tests;

/// <summary>The Host as the service joins it: Access behind the HTTPS routes and the control pipe.</summary>
public sealed class HostTests : IAsyncLifetime
{
    /// <summary>
    /// Records inputs and counts releases instead of touching a real desktop.
    /// </summary>
    sealed class ScreenDouble : IDesktop
    {
        internal readonly List<InputCommand> Inputs = [];
        internal int Releases;
        public DesktopMonitor[] Monitors() => [new("1", 0, 0, 640, 480, true)];
        /// <summary>
        /// Fixed bytes, so the frame route can be compared byte for byte.
        /// </summary>
        public byte[] Capture() => [0xFF, 0xD8, 0xFF, 0xD9];
        public void Input(InputCommand command) => Inputs.Add(command);
        public void Release() => Releases++;
    }

    sealed class SoundDouble : IRemoteAudio
    {
        public void SetSource(RemoteAudioSource source) { }
        /// <summary>
        /// The 48000 rate and the 1920-byte length are what the sound test checks at the other end.
        /// </summary>
        public AudioPacket Read() => new(new(48000, 16, 2, false), new byte[1920]);
        public void Stop() { }
        public void Dispose() { }
    }

    readonly string directory = TestHost.Directory();
    readonly ScreenDouble screen = new();
    Storage storage = null!;
    Access access = null!;
    LocalServiceControl control = null!;
    WebApplication app = null!;
    FileExchangeStore files = null!;
    string address = "";
    /// <summary>
    /// The clock never moves in these tests, so a second rate-limited call at once is always
    /// refused.
    /// </summary>
    readonly DateTimeOffset now = DateTimeOffset.UtcNow;
    string Transfer => Path.Combine(directory, "files");

    public async ValueTask InitializeAsync()
    {
        TestLicense.Grant();
        var audit = new AuditLog(directory);
        storage = new Storage(directory);
        access = new Access(storage, audit, screen, () => now, () => new SoundDouble());
        control = new LocalServiceControl(access, audit);
        files = new FileExchangeStore(Transfer, [new("Transfer ValnoZa", Transfer)], [Transfer]);
        // Port 0 lets the system choose a free port, read back from the bound URL.
        app = HostApi.Build(access, new HostUpdates(Path.Combine(directory, "updates"), _ => { }, new Version(1, 0, 0)), files, IPAddress.Loopback, 0);
        await app.StartAsync();
        address = "127.0.0.1:" + new Uri(app.Urls.First()).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync(); access.Dispose(); files.Dispose();
        // Some tests revoke the licence; granting it again keeps later tests licensed.
        TestLicense.Grant();
    }

    async Task<(SavedPc Pc, NativeConnection Connection)> Enrolled()
    {
        Assert.SkipWhen(TestHost.UnderWine, "Wine's schannel cannot serve TLS, so the HTTPS routes run only on Windows.");
        control.Dispatch("enable", true, "admin");
        var code = control.Dispatch("pair", true, "admin").Code!;
        var pc = await ShortPairClient.Enroll(address, code, "Birou");
        var connection = new NativeConnection(pc.Address, pc.Fingerprint, pc.Credential, pc.PublicKeyPin);
        await connection.Connect();
        return (pc, connection);
    }

    static async Task<int> Status(Func<Task> call) => (await Assert.ThrowsAsync<AccessException>(call)).Status;

    [Fact]
    public async Task PairConnectControlAndInput()
    {
        var (pc, connection) = await Enrolled();
        using var _ = connection;
        // The credential handed out by enrolment is 64 characters.
        Assert.Equal(64, pc.Credential.Length);
        Assert.Equal("1.0.0", connection.HostVersion);
        Assert.True(connection.SupportsChat);
        Assert.Equal(403, await Status(() => connection.Input(new("move", 0.5, 0.5))));
        await connection.Control(true);
        Assert.True(await connection.Heartbeat(true));
        await connection.Input(new("down", 0.5, 0.5, 0));
        Assert.Equal("down", Assert.Single(screen.Inputs).Kind);
        Assert.Equal("1", Assert.Single(await connection.Monitors(default)).Id);
        Assert.Equal([0xFF, 0xD8, 0xFF, 0xD9], await connection.Frame(ImageQuality.Balanced));
        // A second frame at the same instant is over the quality's rate, so 429.
        Assert.Equal(429, await Status(() => connection.Frame(ImageQuality.Balanced)));
        // A heartbeat without renewal gives control up and releases what the viewer held.
        Assert.False(await connection.Heartbeat(false));
        Assert.True(screen.Releases > 0);
        await connection.Disconnect();
        // After disconnect the session is unknown, so 401.
        Assert.Equal(401, await Status(() => connection.Heartbeat(false)));
    }

    /// <summary>A paired viewer as Storage keeps it, connected straight through Access.</summary>
    string Connected(string credential = "0123456789abcdef")
    {
        control.Dispatch("enable", true, "admin");
        // Adds the device with only the credential's hash, skipping pairing.
        storage.State.Devices.Add(new(Guid.NewGuid().ToString("N"), "Birou", Access.Hash(credential), null));
        return access.Connect(credential, "127.0.0.1");
    }

    /// <summary>The viewer's side of the SRP exchange, as ShortPairClient.Enroll computes it.</summary>
    ShortPairProof Prove(ShortPairChallenge challenge, string code, out Org.BouncyCastle.Crypto.Agreement.Srp.Srp6Client client)
    {
        client = new();
        client.Init(ShortPairProtocol.Group, new Org.BouncyCastle.Crypto.Digests.Sha256Digest(), new Org.BouncyCastle.Security.SecureRandom());
        // The identity binds the Host certificate's SHA-256 hash, the challenge id and the
        // viewer's name.
        var a = client.GenerateClientCredentials(Convert.FromHexString(challenge.Salt),
            ShortPairProtocol.Identity(storage.Certificate.GetCertHashString(HashAlgorithmName.SHA256), challenge.Id, "Viewer"), System.Text.Encoding.UTF8.GetBytes(code));
        client.CalculateSecret(ShortPairProtocol.PublicValue(challenge.B));
        return new(challenge.Id, ShortPairProtocol.Hex(a), ShortPairProtocol.Hex(client.CalculateClientEvidenceMessage()));
    }

    [Fact]
    public void ShortPairingEnrolsWithTheCodeOnly()
    {
        control.Dispatch("enable", true, "admin");
        var code = control.Dispatch("pair", true, "admin").Code!;
        // Replaces the eighth character with a different letter, so the code is wrong in one place
        // only.
        var wrong = code[..7] + (code[7] == 'A' ? 'B' : 'A');
        Assert.Equal(401, Assert.Throws<AccessException>(() => access.FinishShortPairing(Prove(access.StartShortPairing("Viewer", "127.0.0.1"), wrong, out _), "127.0.0.1")).Status);
        // A failed proof must enrol nothing.
        Assert.Empty(storage.State.Devices);
        var result = access.FinishShortPairing(Prove(access.StartShortPairing("Viewer", "127.0.0.1"), code, out var client), "127.0.0.1");
        // The client checks the Host's proof too, so each side proves it knows the code.
        Assert.True(client.VerifyServerEvidenceMessage(ShortPairProtocol.ParseHex(result.Proof, 32)));
        Assert.Equal("Viewer", Assert.Single(storage.State.Devices).Name);
        Assert.NotEmpty(access.Connect(result.Credential, "127.0.0.1"));
        // The code is used up by the enrolment.
        Assert.Equal(401, Assert.Throws<AccessException>(() => access.StartShortPairing("Viewer", "127.0.0.1")).Status);
    }

    [Fact]
    public void ShortPairingRules()
    {
        // 503 while disabled, 401 with no pairing open, 400 for an empty name.
        Assert.Equal(503, Assert.Throws<AccessException>(() => access.StartShortPairing("Viewer", "127.0.0.1")).Status);
        control.Dispatch("enable", true, "admin");
        Assert.Equal(401, Assert.Throws<AccessException>(() => access.StartShortPairing("Viewer", "127.0.0.1")).Status);
        control.Dispatch("pair", true, "admin");
        Assert.Equal(400, Assert.Throws<AccessException>(() => access.StartShortPairing("", "127.0.0.1")).Status);
        var challenge = access.StartShortPairing("Viewer", "127.0.0.1");
        // The challenge is bound to the address it was asked from, and can be answered once.
        Assert.Equal(401, Assert.Throws<AccessException>(() => access.FinishShortPairing(new(challenge.Id, "02", "00"), "127.0.0.2")).Status);
        // The answer from the wrong address used the challenge up, so the right address is refused
        // too.
        Assert.Equal(401, Assert.Throws<AccessException>(() => access.FinishShortPairing(new(challenge.Id, "02", "00"), "127.0.0.1")).Status);
        // Three attempts are already counted above; the loop brings the count up to
        // PairAttemptLimit, so the next start is refused with 429.
        for (var attempt = 4; attempt <= Access.PairAttemptLimit; attempt++) access.StartShortPairing("Viewer", "127.0.0.1");
        Assert.Equal(429, Assert.Throws<AccessException>(() => access.StartShortPairing("Viewer", "127.0.0.1")).Status);
    }

    [Fact]
    public void ChatBetweenViewerAndConsole()
    {
        var token = Connected();
        RemoteSession session;
        lock (access.Gate) session = access.Authenticate(token);
        access.SendChat(session, new(Guid.NewGuid(), "Salut"));
        // The console sees one thread, for this viewer's device.
        var thread = Assert.Single(access.LocalChat(new("list")).Threads!);
        var reply = access.LocalChat(new("send", thread.DeviceId, 0, null, new(Guid.NewGuid(), "Bună")));
        // Reading from 0 up to the store's position returns both messages in the order sent.
        Assert.Equal(["Salut", "Bună"], access.ReadChat(session, 0, reply.Store!).Messages.Select(m => m.Text));
        Assert.Equal(400, Assert.Throws<AccessException>(() => access.SendChat(session, new(Guid.NewGuid(), ""))).Status);
    }

    [Fact]
    public void RevokeAndLicenceThroughTheConsole()
    {
        var token = Connected();
        // Status and revoke are open to a non-admin user.
        var viewer = Assert.Single(control.Dispatch("status", false, "user").State!.Viewers!);
        control.Dispatch("revoke-device:" + viewer.Id, false, "user");
        lock (access.Gate) Assert.Equal(401, Assert.Throws<AccessException>(() => access.Authenticate(token)).Status);
        // A second revoke finds no device, so 404.
        Assert.Equal(404, Assert.Throws<AccessException>(() => control.Dispatch("revoke-device:" + viewer.Id, false, "user")).Status);
        TestLicense.Revoke();
        // Enabling without a licence is refused with 402 and leaves access disabled.
        Assert.Equal(402, Assert.Throws<AccessException>(() => control.Dispatch("enable", true, "admin")).Status);
        Assert.False(control.Dispatch("status", false, "user").State!.Enabled);
    }

    FileReply Files(string token, FileCommand command) => HostApi.Files(access, files, token, command);

    string Controlling(string token)
    {
        lock (access.Gate) access.Control(access.Authenticate(token), true);
        return token;
    }

    [Fact]
    public void FilesListUploadAndDownloadWholeFiles()
    {
        var token = Controlling(Connected());
        Directory.CreateDirectory(Path.Combine(Transfer, "Poze"));
        var list = Files(token, new("list"));
        Assert.Equal(("Poze", "Transfer ValnoZa"), (Assert.Single(list.Folders!).Name, Assert.Single(list.Locations!).Name));
        // ChunkSize + 1000 bytes means two writes: one full chunk and one of 1000 bytes.
        var data = RandomNumberGenerator.GetBytes(FileExchangeStore.ChunkSize + 1000);
        var hash = Convert.ToHexString(SHA256.HashData(data));
        var upload = Files(token, new("upload", Name: "a.bin", Length: data.Length));
        for (var offset = 0; offset < data.Length; offset += FileExchangeStore.ChunkSize)
            Files(token, new("write", upload.Id, Offset: offset, Data: data[offset..Math.Min(data.Length, offset + FileExchangeStore.ChunkSize)]));
        Files(token, new("finish", upload.Id, Sha256: hash));
        Assert.Equal(data.Length, Assert.Single(Files(token, new("list")).Files!, f => f.Name == "a.bin").Length);
        var download = Files(token, new("download", Name: "a.bin"));
        var back = new List<byte>();
        while (back.Count < download.Length) back.AddRange(Files(token, new("read", download.Id, Offset: back.Count)).Data!);
        // Finishing a download returns the hash of the bytes served, which must match the upload.
        Assert.Equal(hash, Files(token, new("finish", download.Id)).Sha256);
        Assert.Equal(data, back);
    }

    [Fact]
    public void HostSoundReachesTheViewer()
    {
        var token = Connected();
        lock (access.Gate)
        {
            var session = access.Authenticate(token);
            access.SetAudio(session, RemoteAudioSource.Speakers);
            var packet = access.ReadAudio(session);
            Assert.Equal((48000, 1920), (packet.Format.Rate, packet.Data.Length));
        }
    }

    /// <summary>An offer as the Viewer makes it, with its candidate on the given address.</summary>
    static async Task<string> Offer(string ip)
    {
        var peer = VideoPeer.Create(false);
        // The candidate address is appended to the offer's SDP; the peer is closed once the text
        // is taken.
        try { return await VideoPeer.Local(peer, true) + $"a=candidate:1 1 udp 2130706431 {ip} 50000 typ host\r\n"; }
        finally { peer.Close("offer made"); }
    }

    [Fact]
    public async Task VideoOfferIsAnsweredAndStopped()
    {
        var token = Connected();
        var offer = await Offer("127.0.0.1");
        lock (access.Gate)
        {
            var session = access.Authenticate(token);
            Assert.Contains("a=sendonly", access.StartVideo(session, new(offer, ImageQuality.FullHd)).Sdp);
            // A sender exists while video runs and is gone after StopVideo.
            Assert.NotNull(access.VideoStats(session).Sender);
            access.StopVideo(session);
            Assert.Null(access.VideoStats(session).Sender);
        }
    }

    [Fact]
    public async Task FileSoundAndVideoRefusals()
    {
        var token = Connected();
        Assert.Equal(403, Assert.Throws<AccessException>(() => Files(token, new("list"))).Status);
        Controlling(token);
        // A folder outside the allowed locations is refused.
        Assert.Throws<UnauthorizedAccessException>(() => Files(token, new("list", Folder: directory)));
        var upload = Files(token, new("upload", Name: "a.bin", Length: 1));
        // The same viewer reconnects: the transfer of its older session is gone.
        var again = Controlling(access.Connect("0123456789abcdef", "127.0.0.1"));
        Assert.Equal(410, Assert.Throws<AccessException>(() => Files(again, new("write", upload.Id, Data: [1]))).Status);

        var (offer, elsewhere) = (await Offer("127.0.0.1"), await Offer("192.168.1.20"));
        lock (access.Gate)
        {
            var session = access.Authenticate(again);
            // Reading sound before a source is set is 409; a second read at the same instant is
            // 429.
            Assert.Equal(409, Assert.Throws<AccessException>(() => access.ReadAudio(session)).Status);
            access.SetAudio(session, RemoteAudioSource.Speakers);
            access.ReadAudio(session);
            Assert.Equal(429, Assert.Throws<AccessException>(() => access.ReadAudio(session)).Status);

            // A sha-1 fingerprint in the offer is refused.
            Assert.Throws<ArgumentException>(() => access.StartVideo(session, new(offer.Replace("sha-256", "sha-1"))));
            Assert.Throws<InvalidOperationException>(() => access.StartVideo(session, new(elsewhere)));
            access.StartVideo(session, new(offer));
            // Starting video while it is already running is 409.
            Assert.Equal(409, Assert.Throws<AccessException>(() => access.StartVideo(session, new(offer))).Status);
        }
    }

    [Fact]
    public void ServiceRestartResumesAccessOnlyBehindAValidLicence()
    {
        control.Dispatch("enable", true, "admin");
        foreach (var valid in new[] { true, false })
        {
            if (!valid) TestLicense.Revoke();
            // A new Storage on the same folder stands for the service restarting.
            var restarted = new Storage(directory);
            using var again = new Access(restarted, new AuditLog(directory), screen);
            ServiceRuntime.RestoreAccess(restarted, again);
            Assert.Equal(valid, again.Snapshot().Enabled);
        }
    }

    [Fact]
    public async Task PipeRefusesAdminCommandsToUsers()
    {
        foreach (var command in new[] { "enable", "license-trial" })
            Assert.Throws<UnauthorizedAccessException>(() => control.Dispatch(command, false, "user"));
        // A malformed device id is refused even for an admin.
        Assert.False(LocalServiceControl.Allowed("revoke-device:not-a-guid", true));
        // Through the pipe itself: framing, the reply, and the client's closing byte.
        var name = "valnoza-test-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        // One pipe instance in byte mode; messages are framed by PipeMessages.
        var serving = control.Serve(stop.Token, () => new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
        using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation))
        {
            await pipe.ConnectAsync(5000);
            await PipeMessages.Write(pipe, JsonSerializer.SerializeToUtf8Bytes("status"), default);
            // 16384 caps the size of a reply the test will accept.
            var reply = JsonSerializer.Deserialize<ServiceReply>(await PipeMessages.Read(pipe, 16384, default))!;
            // The client sends its closing byte after reading the reply.
            await pipe.WriteAsync(new byte[] { 1 });
            Assert.True(reply.Ok);
            Assert.False(reply.State!.Enabled);
        }
        // Cancelling and awaiting lets Serve finish before the test ends.
        stop.Cancel();
        await serving;
    }
}
