using System.Runtime.InteropServices;
using Xunit;

namespace RemotePC.Tests;

/// <summary>The real Windows desktop of this session behind Access: frames, input, paste and release.</summary>
public sealed class DesktopTests : IDisposable
{
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);

    readonly string directory = TestHost.Directory();
    readonly WindowsDesktop desktop = new();
    readonly Access access;
    readonly string token;
    DateTimeOffset now = DateTimeOffset.UtcNow;

    public DesktopTests()
    {
        TestLicense.Grant();
        // The clock reads the field now, so the test moves time on by hand.
        access = new Access(new Storage(directory), new AuditLog(directory), desktop, () => now, null, desktop);
        access.Enable();
        token = access.Connect(access.Pair(access.OpenPairing(), "Birou", "127.0.0.1"), "127.0.0.1");
    }

    public void Dispose() { access.Dispose(); desktop.Dispose(); }

    /// <summary>Runs a call the HTTP layer would run under the gate, after a heartbeat one second later.</summary>
    T Locked<T>(Func<RemoteSession, T> call)
    {
        lock (access.Gate)
        {
            // Each call runs one second later, so the heartbeat is always newer than the previous
            // one.
            now = now.AddSeconds(1);
            var session = access.Authenticate(token);
            access.Heartbeat(session, true);
            return call(session);
        }
    }

    void Send(InputCommand command) => Locked(s => { access.Input(s, command); return 0; });

    static (double X, double Y) Relative(Point point, Rectangle monitor) =>
        ((point.X - monitor.X) / (double)(monitor.Width - 1), (point.Y - monitor.Y) / (double)(monitor.Height - 1));

    [Fact]
    public async Task JpegFramePerQualityAndMonitor()
    {
        var monitors = Locked(access.Monitors);
        // The primary by default, shrunk to the quality's limit; a named monitor and the whole desktop at full size.
        foreach (var (quality, monitor) in new[] { (ImageQuality.Economic, ""), (ImageQuality.Balanced, monitors[0].Id), (ImageQuality.Ultrawide, DesktopMonitors.All) })
        {
            // Renews the heartbeat; CaptureJpeg takes the token outside the gate.
            Locked(s => s);
            var source = DesktopMonitors.CaptureTarget(monitor, monitors).Bounds.Size;
            var settings = FrameSettings.For(quality);
            // Frames are only shrunk, never enlarged: a 2560x1440 source under a 1920x1080 limit
            // gives 0.75, so 1920x1080.
            var scale = Math.Min(1, Math.Min((double)settings.MaxWidth / source.Width, (double)settings.MaxHeight / source.Height));
            using var frame = new Bitmap(new MemoryStream(await access.CaptureJpeg(token, quality, default, monitor)));
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, frame.RawFormat.Guid);
            // The expected size truncates like the int cast here.
            Assert.Equal(new Size((int)(source.Width * scale), (int)(source.Height * scale)), frame.Size);
        }
        // A second frame inside the quality's interval is refused.
        Assert.Equal(429, (await Assert.ThrowsAsync<AccessException>(() => access.CaptureJpeg(token, ImageQuality.Economic, default))).Status);
    }

    [Fact]
    public void InputNeedsControlAndReachesAWindow()
    {
        // Input before control is granted is refused with 403.
        Assert.Equal(403, Assert.Throws<AccessException>(() => Send(new("move", 0.5, 0.5))).Status);
        Locked(s => { access.Control(s, true); return 0; });
        using var shown = new ManualResetEventSlim();
        var box = new TextBox { Location = new(10, 10), Width = 300 };
        var wheel = 0;
        box.MouseWheel += (_, e) => wheel += e.Delta;
        var form = new Form { StartPosition = FormStartPosition.Manual, Location = new(100, 100), Size = new(400, 200), Controls = { box } };
        form.Shown += (_, _) => shown.Set();
        // A WinForms window needs an STA thread running its own message loop.
        var ui = new Thread(() => Application.Run(form));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            Assert.True(shown.Wait(TimeSpan.FromSeconds(20)));
            var primary = DesktopMonitors.Read()[0];
            // The box belongs to the UI thread, so it is read through Invoke.
            var target = (Point)form.Invoke(() => box.PointToScreen(new(box.Width / 2, box.Height / 2)));
            var (x, y) = Relative(target, primary.Bounds);
            Send(new("move", x, y, Monitor: primary.Id));
            // Allows one pixel for rounding the relative position back to pixels.
            Assert.True(GetCursorPos(out var cursor) && Math.Abs(cursor.X - target.X) <= 1 && Math.Abs(cursor.Y - target.Y) <= 1, $"{cursor} {target}");
            Send(new("down", Button: 0));
            Send(new("up", Button: 0));
            Send(new("text", Text: "a"));
            Send(new("text", Text: "b"));
            // Backspace removes "b"; the paste then adds "xyz", giving "axyz".
            Send(new("key", Key: (int)Keys.Back));
            Send(new("paste", Text: "xyz"));
            Send(new("wheel", Delta: -120));
            // Input reaches the window asynchronously, so the test waits up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => (string)form.Invoke(() => box.Text) == "axyz" && wheel == -120, 5000), (string)form.Invoke(() => box.Text));
            // Shift+Home selects the line, which the next character replaces.
            Send(new("key", Key: (int)Keys.Home, Shift: true));
            Send(new("text", Text: "Q"));
            Assert.True(SpinWait.SpinUntil(() => (string)form.Invoke(() => box.Text) == "Q", 5000), (string)form.Invoke(() => box.Text));
        }
        finally { form.Invoke(form.Close); ui.Join(); }
    }

    [Fact]
    public void PasteIsValidatedBeforeTheDesktop()
    {
        Locked(s => { access.Control(s, true); return 0; });
        // Null, empty, one character over the limit and an embedded NUL are all refused.
        foreach (var text in new[] { null, "", new string('x', ClipboardText.MaxLength + 1), "a\0b" })
            Assert.Throws<ArgumentException>(() => Send(new("paste", Text: text)));
        // The desktop checks paste text itself as well, not only through Access.
        Assert.Throws<ArgumentException>(() => desktop.Input(new("paste", Text: "")));
    }

    [Fact]
    public void DisconnectReleasesHeldButtons()
    {
        Locked(s => { access.Control(s, true); return 0; });
        var primary = DesktopMonitors.Read()[0];
        Send(new("move", 0.99, 0.99, Monitor: primary.Id));
        Send(new("down", Button: 0));
        // A negative GetAsyncKeyState means the key is down; 0x01 is the left mouse button.
        Assert.True(GetAsyncKeyState(0x01) < 0);
        Locked(s => { access.Disconnect(s); return 0; });
        // Disconnecting must let go of the held button.
        Assert.False(GetAsyncKeyState(0x01) < 0);
    }
}
