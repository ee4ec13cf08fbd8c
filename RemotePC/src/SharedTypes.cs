namespace RemotePC;

/// <summary>
/// Sent as a number in frame requests and video descriptions and saved with each PC, so the values
/// stay fixed. The first six are the viewer's selector; the last three have no profile.
/// </summary>
public enum ImageQuality { Economic = 0, Balanced = 1, Clear = 2, FullHd = 3, Qhd = 4, Ultrawide = 5, Hd = 6, Uhd4k = 7, Triple = 8 }

/// <summary>
/// The selector index is the value: Off, Speakers, Microphone. None is the host's idle report and
/// equals Off.
/// </summary>
public enum RemoteAudioSource { Off = 0, None = 0, Speakers = 1, Microphone = 2 }

public interface IRemoteAudio : IDisposable
{
    void SetSource(RemoteAudioSource source);
    AudioPacket Read();
    void Stop();
}

internal interface IAudioPlayback : IDisposable
{
    void Add(AudioPacket packet);
}

/// <summary>Zero is a PC that has not been checked yet.</summary>
internal enum PcReachability { Online = 1, Offline, IdentityMismatch }

internal enum GpuPaintResult { Unavailable, Busy, Presented }

/// <summary>Written into byte 9 of the backup header.</summary>
internal enum BackupKind : byte { Viewer = 1 }

/// <summary>The input desktop changed (sign-in or UAC); the caller answers 425 and retries.</summary>
internal sealed class DesktopTransitionException(string message) : Exception(message);

internal sealed class DesktopVideoException(string code, string message, bool retryable) : Exception(message)
{
    public string Code { get; } = code;
    public bool Retryable { get; } = retryable;
}

public sealed record BrowserTrust(string Name, string Sha256, string Profile);

public sealed record EncodedDesktop(byte[] Data, int Width, int Height, string Encoder)
{
    public double CaptureMs { get; init; }
    public double EncodeMs { get; init; }
    public string? CaptureBackend { get; init; }
    public string? CaptureFallbackReason { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
}
