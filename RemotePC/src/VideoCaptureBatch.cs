namespace RemotePC;

/// <summary>Cerere de captură dintr-un lot.</summary>
public sealed record VideoCaptureRequest(ImageQuality Quality, bool KeyFrame, string? Monitor = null)
{
    /// <summary>
    /// The key is built the same way here and on VideoCaptureResult, so a result's key equals the
    /// key of the request it answers.
    /// </summary>
    public VideoStreamKey Stream => new(Quality, DesktopMonitors.Normalize(Monitor));
}

/// <summary>Rezultat dintr-un lot, cu calitatea cererii păstrată.</summary>
public sealed record VideoCaptureResult(ImageQuality Quality, EncodedDesktop Frame, string? Monitor = null)
{
    /// <summary>
    /// Keep this key in step with VideoCaptureRequest.Stream; both apply the same normalization to
    /// the monitor.
    /// </summary>
    public VideoStreamKey Stream => new(Quality, DesktopMonitors.Normalize(Monitor));
}
