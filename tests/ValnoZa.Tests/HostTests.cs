using System.Net;
using System.Text.Json;
using System.IO.Pipes;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace RemotePC.Tests;

/// <summary>The Host as the service joins it: Access behind the HTTPS routes and the control pipe.</summary>
public sealed class HostTests : IAsyncLifetime
{
    sealed class ScreenDouble : IDesktop
    {
        internal readonly List<InputCommand> Inputs = [];
        internal int Releases;
        public DesktopMonitor[] Monitors() => [new("1", 0, 0, 640, 480, true)];
        public byte[] Capture() => [0xFF, 0xD8, 0xFF, 0xD9];
        public void Input(InputCommand command) => Inputs.Add(command);
        public void Release() => Releases++;
    }

    readonly string directory = Directory.CreateTempSubdirectory("valnoza-host-").FullName;
    readonly ScreenDouble screen = new();
    Access access = null!;
    LocalServiceControl control = null!;
    WebApplication app = null!;
    FileExchangeStore files = null!;
    string address = "";

    public async ValueTask InitializeAsync()
    {
        TestLicense.Grant();
        var audit = new AuditLog(directory);
        access = new Access(new Storage(directory), audit, screen);
        control = new LocalServiceControl(access, audit);
        files = new FileExchangeStore(Path.Combine(directory, "files"));
        app = HostApi.Build(access, new HostUpdates(Path.Combine(directory, "updates"), _ => { }, new Version(1, 0, 0)), files, IPAddress.Loopback, 0);
        await app.StartAsync();
        address = "127.0.0.1:" + new Uri(app.Urls.First()).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync(); access.Dispose(); files.Dispose();
        TestLicense.Grant();
    }

    async Task<(SavedPc Pc, NativeConnection Connection)> Enrolled()
    {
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
        Assert.Equal(429, await Status(() => connection.Frame(ImageQuality.Balanced)));
        // A heartbeat without renewal gives control up and releases what the viewer held.
        Assert.False(await connection.Heartbeat(false));
        Assert.True(screen.Releases > 0);
        await connection.Disconnect();
        Assert.Equal(401, await Status(() => connection.Heartbeat(false)));
    }

    [Fact]
    public async Task PairingRefusesWrongCodeAndAccessOff()
    {
        Assert.Equal(503, await Status(() => ShortPairClient.Enroll(address, "ABCD2345", "Birou")));
        control.Dispatch("enable", true, "admin");
        Assert.Equal(401, await Status(() => ShortPairClient.Enroll(address, "ABCD2345", "Birou")));
        var code = control.Dispatch("pair", true, "admin").Code!;
        var wrong = code[..7] + (code[7] == 'A' ? 'B' : 'A');
        Assert.Equal(401, await Status(() => ShortPairClient.Enroll(address, wrong, "Birou")));
    }

    [Fact]
    public async Task ChatBothWays()
    {
        var (pc, connection) = await Enrolled();
        using var _ = connection;
        await connection.SendChat(new(Guid.NewGuid(), "Salut"), default);
        var thread = Assert.Single(access.LocalChat(new("list")).Threads!);
        var reply = access.LocalChat(new("send", thread.DeviceId, 0, null, new(Guid.NewGuid(), "Bună")));
        var feed = await connection.Chat(0, reply.Store!, default);
        Assert.Equal(["Salut", "Bună"], feed.Messages.Select(m => m.Text));
        Assert.True(feed.Messages[1].FromHost);
    }

    [Fact]
    public async Task RevokeEndsSessionsAndLicenceGatesEverything()
    {
        var (_, connection) = await Enrolled();
        using var _ = connection;
        var viewer = Assert.Single(control.Dispatch("status", false, "user").State!.Viewers!);
        control.Dispatch("revoke-device:" + viewer.Id, false, "user");
        Assert.Equal(401, await Status(() => connection.Heartbeat(false)));
        Assert.Equal(401, await Status(() => connection.Connect()));
        TestLicense.Revoke();
        Assert.Equal(402, await Status(() => connection.Connect()));
        Assert.Equal(402, (await Assert.ThrowsAsync<AccessException>(() => Task.Run(() => control.Dispatch("enable", true, "admin")))).Status);
    }

    [Fact]
    public async Task PipeRefusesAdminCommandsToUsers()
    {
        foreach (var command in new[] { "enable", "pair", "updates-on", "browser-prepare", "license-trial" })
            Assert.Throws<UnauthorizedAccessException>(() => control.Dispatch(command, false, "user"));
        Assert.False(LocalServiceControl.Allowed("revoke-device:not-a-guid", true));
        // Through the pipe itself: framing, the reply, and the client's closing byte.
        var name = "valnoza-test-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        var serving = control.Serve(stop.Token, () => new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
        using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation))
        {
            await pipe.ConnectAsync(5000);
            await PipeMessages.Write(pipe, JsonSerializer.SerializeToUtf8Bytes("status"), default);
            var reply = JsonSerializer.Deserialize<ServiceReply>(await PipeMessages.Read(pipe, 16384, default))!;
            await pipe.WriteAsync(new byte[] { 1 });
            Assert.True(reply.Ok);
            Assert.False(reply.State!.Enabled);
        }
        stop.Cancel();
        await serving;
    }
}
