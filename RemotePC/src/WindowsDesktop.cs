using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace RemotePC;

/// <summary>
/// The desktop of the session this process runs in: monitors, JPEG frames, H.264 batches and input
/// through SendInput. Runs in the desktop worker (DesktopWorker); every call must come from the same
/// thread, since that thread follows the input desktop.
/// </summary>
internal sealed class WindowsDesktop : IDesktop, IDisposable
{
    [StructLayout(LayoutKind.Sequential)] private struct NativeInput { public uint Type; public InputData Data; }
    [StructLayout(LayoutKind.Explicit)] private struct InputData { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y, Data; public uint Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyInput { public ushort Key, Scan; public uint Flags, Time; public nint Extra; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, NativeInput[] inputs, int size);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll")] private static extern nint GetThreadDesktop(uint thread);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint obj, int index, StringBuilder text, int length, out int needed);
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);

    private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    private readonly NativeGdiCapture gdi = new();
    private readonly VideoCaptureBuffer frames = new();
    /// <summary>Per monitor: DesktopVideoPipeline takes one request per quality, so monitors never share one.</summary>
    private readonly Dictionary<string, (DesktopVideoPipeline Pipeline, DxgiDesktopCapture Dxgi, NativeGdiCapture Gdi)> video = [];
    /// <summary>Presses sent and not yet released (left/right button or virtual key), with their release.</summary>
    private readonly Dictionary<uint, NativeInput> held = [];
    private nint attached;
    private long dxgiRetry;

    public DesktopMonitor[] Monitors() => DesktopMonitors.Read();

    public byte[] Capture() => Capture(null, null);

    public byte[] Capture(ImageQuality? quality, string? monitor)
    {
        Follow();
        var settings = quality is { } q ? FrameSettings.For(q) : FrameSettings.Legacy;
        var bounds = DesktopMonitors.CaptureTarget(monitor, DesktopMonitors.Read()).Bounds;
        var frame = frames.Capture(bounds.Size, g =>
        {
            g.CompositingMode = CompositingMode.SourceCopy;
            var source = gdi.Capture(bounds);
            g.DrawImage(source, 0, 0, source.Width, source.Height);
        }, settings);
        using var stream = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)settings.JpegQuality);
        frame.Save(stream, Jpeg, parameters);
        return stream.ToArray();
    }

    public VideoCaptureResult[] CaptureVideoBatch(VideoCaptureRequest[] requests)
    {
        Follow();
        var monitors = DesktopMonitors.Read();
        var results = new Dictionary<VideoStreamKey, VideoCaptureResult>();
        foreach (var batch in requests.GroupBy(r => r.Stream.Monitor))
        {
            var bounds = DesktopMonitors.CaptureTarget(batch.Key, monitors).Bounds;
            if (!video.TryGetValue(batch.Key, out var source)) video.Add(batch.Key, source = (new(), new(), new()));
            var asked = batch.ToArray();
            var encoded = source.Pipeline.Capture(() => Grab(bounds, source.Dxgi, source.Gdi), asked);
            // The pipeline drops the monitor; each result gets back the one it was asked for.
            for (var i = 0; i < asked.Length; i++) results[asked[i].Stream] = encoded[i] with { Monitor = asked[i].Monitor };
        }
        return [.. requests.Select(r => results[r.Stream])];
    }

    /// <summary>
    /// DXGI while it works (an idle desktop keeps its last frame), otherwise GDI; a failed DXGI is
    /// tried again after 5 s.
    /// </summary>
    private Bitmap Grab(Rectangle bounds, DxgiDesktopCapture dxgi, NativeGdiCapture fallback)
    {
        if (Environment.TickCount64 >= dxgiRetry)
        {
            try { return dxgi.Capture(bounds); }
            catch (IdleDesktopException idle) { return idle.Image; }
            catch (TimeoutException) { }
            catch { dxgi.Dispose(); dxgiRetry = Environment.TickCount64 + 5000; }
        }
        return fallback.Capture(bounds);
    }

    public void StopVideo()
    {
        foreach (var (pipeline, dxgi, fallback) in video.Values) { pipeline.Dispose(); dxgi.Dispose(); fallback.Dispose(); }
        video.Clear();
    }

    /// <summary>Resets the system and display idle timers so the PC neither sleeps nor blanks while streamed.</summary>
    public void KeepAlive() => SetThreadExecutionState(0x00000001 | 0x00000002); // ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED

    public void Input(InputCommand command)
    {
        Follow();
        switch (command.Kind)
        {
            case "move":
                // x and y are 0..1 over the selected monitor; MOVE | VIRTUALDESK | ABSOLUTE.
                var monitors = DesktopMonitors.Read();
                var point = DesktopMonitors.AbsolutePointer(DesktopMonitors.CaptureTarget(command.Monitor, monitors).Bounds,
                    DesktopMonitors.Resolve(DesktopMonitors.All, monitors), command.X, command.Y);
                Send(Mouse(0x0001 | 0x4000 | 0x8000, point.X, point.Y));
                break;
            case "down" or "up":
                // Button 0 is left (DOWN 0x2, UP 0x4), 2 is right (DOWN 0x8, UP 0x10).
                if (command.Button is not (0 or 2)) throw new ArgumentException(L.T("Buton necunoscut."));
                Send(Mouse((command.Button == 0 ? 0x2u : 0x8u) * (command.Kind == "up" ? 2u : 1u)));
                break;
            case "wheel" or "hwheel":
                Send(Mouse(command.Kind == "wheel" ? 0x0800u : 0x1000u, data: command.Delta));
                break;
            case "key":
                if (command.Key is < 1 or > 254) throw new ArgumentException(L.T("Tastă necunoscută."));
                Chord((ushort)command.Key, command.Ctrl, command.Alt, command.Shift);
                break;
            case "text":
                if (string.IsNullOrEmpty(command.Text)) throw new ArgumentException(L.T("Text lipsă."));
                Send([.. command.Text.SelectMany(c => new[] { Key(c, false, true), Key(c, true, true) })]);
                break;
            case "paste":
                ClipboardText.Set(command.Text!);
                Chord(0x56, true, false, false); // Ctrl+V
                break;
            default:
                throw new ArgumentException(L.T("Comandă de intrare necunoscută."));
        }
    }

    /// <summary>Lifts every button and key still held from an earlier command.</summary>
    public void Release()
    {
        if (held.Count == 0) return;
        var releases = held.Values.ToArray();
        held.Clear();
        SendInput((uint)releases.Length, releases, Marshal.SizeOf<NativeInput>());
    }

    private void Chord(ushort key, bool ctrl, bool alt, bool shift)
    {
        ushort[] modifiers = [.. new (bool On, ushort Key)[] { (ctrl, 0x11), (alt, 0x12), (shift, 0x10) }.Where(m => m.On).Select(m => m.Key)];
        Send([.. modifiers.Select(m => Key(m, false)), Key(key, false), Key(key, true), .. modifiers.Reverse().Select(m => Key(m, true))]);
    }

    private static NativeInput Mouse(uint flags, int x = 0, int y = 0, int data = 0) =>
        new() { Type = 0, Data = new() { Mouse = new() { X = x, Y = y, Data = data, Flags = flags } } };

    /// <summary>
    /// A virtual key, or a UTF-16 unit with KEYEVENTF_UNICODE (4); KEYEVENTF_KEYUP is 2. Navigation
    /// keys (PageUp..Down, Insert, Delete) carry KEYEVENTF_EXTENDEDKEY (1) so NumLock does not turn
    /// them into keypad keys.
    /// </summary>
    private static NativeInput Key(ushort key, bool up, bool unicode = false) => new()
    {
        Type = 1,
        Data = new() { Key = unicode ? new() { Scan = key, Flags = 4u | (up ? 2u : 0) }
            : new() { Key = key, Flags = (up ? 2u : 0) | (key is >= 0x21 and <= 0x28 or 0x2D or 0x2E ? 1u : 0) } }
    };

    private void Send(params NativeInput[] inputs)
    {
        var sent = (int)SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>());
        foreach (var input in inputs.Take(sent))
        {
            if (input.Type == 0)
            {
                var flags = input.Data.Mouse.Flags & 0x1E;
                if (flags is 0x2 or 0x8) held[flags] = Mouse(flags * 2);
                else if (flags is 0x4 or 0x10) held.Remove(flags / 2);
            }
            else if ((input.Data.Key.Flags & 4) == 0)
            {
                var release = input;
                release.Data.Key.Flags |= 2;
                if ((input.Data.Key.Flags & 2) == 0) held[0x10000u | input.Data.Key.Key] = release;
                else held.Remove(0x10000u | input.Data.Key.Key);
            }
        }
        if (sent != inputs.Length) throw new Win32Exception();
    }

    /// <summary>
    /// Keeps this thread on the desktop that receives input (Default, or Winlogon for sign-in and
    /// UAC). After a switch the thread moves there and the call answers with
    /// DesktopTransitionException, so the viewer pauses until a frame of the new desktop.
    /// </summary>
    private void Follow()
    {
        var input = OpenInputDesktop(0, false, 0x10000000); // GENERIC_ALL
        if (input == 0) throw new DesktopTransitionException(L.T("Windows schimbă ecranul. Reîncearcă."));
        if (Name(input) == Name(GetThreadDesktop(GetCurrentThreadId()))) { CloseDesktop(input); return; }
        if (!SetThreadDesktop(input)) { CloseDesktop(input); throw new DesktopTransitionException(L.T("Windows schimbă ecranul. Reîncearcă.")); }
        if (attached != 0) CloseDesktop(attached);
        attached = input;
        held.Clear();
        throw new DesktopTransitionException(L.T("Windows schimbă ecranul. Reîncearcă."));
    }

    private static string Name(nint desktop)
    {
        var name = new StringBuilder(256);
        return GetUserObjectInformation(desktop, 2, name, 512, out _) ? name.ToString() : "";
    }

    public void Dispose()
    {
        StopVideo();
        gdi.Dispose();
        frames.Dispose();
    }
}
