namespace RemotePC;

/// <summary>
/// Only Capture(), Input and Release must be implemented. Default overloads fall back to less
/// specific ones, dropping the monitor and then the quality. Video throws unless CaptureVideo(bool)
/// is overridden. The default batch ignores Monitor and returns results with a null monitor, so a
/// request naming a monitor gets a result whose Stream key may differ from its own.
/// </summary>
public interface IDesktop
{
    /// <summary>Monitoarele sesiunii interactive (doar Windows implementează).</summary>
    DesktopMonitor[] Monitors() => Array.Empty<DesktopMonitor>();
    /// <summary>Captură JPEG.</summary>
    byte[] Capture();
    /// <summary>Captură JPEG în calitatea cerută.</summary>
    byte[] Capture(ImageQuality? quality) => Capture();
    /// <summary>
    /// Captură JPEG pentru un monitor specific.
    /// </summary>
    byte[] Capture(ImageQuality? quality, string? monitor) => Capture(quality);
    /// <summary>Keepalive pe calea video.</summary>
    void KeepAlive() { }
    /// <summary>
    /// Captură video — numai Windows este implementat.
    /// </summary>
    EncodedDesktop CaptureVideo(bool keyFrame)
        => throw new InvalidOperationException(L.T("Gazda nu oferă video H.264."));
    /// <summary>Captură video cu calitatea transmisă explicit.</summary>
    EncodedDesktop CaptureVideo(bool keyFrame, ImageQuality quality) => CaptureVideo(keyFrame);
    /// <summary>
    /// Lot de captură: rulează cererile în ordinea primită și întoarce câte un rezultat pentru fiecare.
    /// </summary>
    VideoCaptureResult[] CaptureVideoBatch(VideoCaptureRequest[] requests)
        => requests.Select(r => new VideoCaptureResult(r.Quality, CaptureVideo(r.KeyFrame, r.Quality))).ToArray();
    /// <summary>Oprește streaming-ul video.</summary>
    void StopVideo() { }
    /// <summary>Injectează un eveniment de intrare.</summary>
    void Input(InputCommand command);
    /// <summary>Eliberează resursele desktopului asociat cererii curente.</summary>
    void Release();
}
