namespace RemotePC;

/// <summary>
/// JPEG frame settings: the largest picture sent, its JPEG quality (0-100) and the shortest time
/// between two frames. The profiles follow the labels of the viewer's quality selector
/// (RemoteViewWindow); Hd, Uhd4k and Triple have no profile.
/// </summary>
internal sealed record FrameSettings(int MaxWidth, int MaxHeight, int JpegQuality, int IntervalMs)
{
    /// <summary>For requests that name no quality (older viewers); the Balanced picture.</summary>
    internal static FrameSettings Legacy { get; } = new(1600, 900, 70, 100);

    internal static FrameSettings For(ImageQuality quality) => quality switch
    {
        ImageQuality.Economic => new(1280, 720, 60, 200),   // 5 FPS
        ImageQuality.Balanced => new(1600, 900, 70, 100),   // 10 FPS
        ImageQuality.Clear => new(2560, 1440, 80, 40),      // 25 FPS
        ImageQuality.FullHd => new(1920, 1080, 75, 33),     // up to 30 FPS
        ImageQuality.Qhd => new(2560, 1440, 80, 40),        // 25 FPS
        ImageQuality.Ultrawide => new(5120, 1440, 75, 100), // 10 FPS
        _ => throw new ArgumentException(L.T("Calitate de imagine necunoscută."), nameof(quality))
    };

    /// <summary>
    /// The profile the host can serve: 2K needs host 0.9.47 and Ultrawide 0.9.14, otherwise Clear.
    /// A version that does not parse counts as older.
    /// </summary>
    internal static ImageQuality Compatible(ImageQuality quality, string? hostVersion)
    {
        var version = Version.TryParse(hostVersion, out var parsed) ? parsed : null;
        return quality switch
        {
            ImageQuality.Qhd when version is null || version < new Version(0, 9, 47) => ImageQuality.Clear,
            ImageQuality.Ultrawide when version is null || version < new Version(0, 9, 14) => ImageQuality.Clear,
            _ => quality
        };
    }

    /// <summary>Milliseconds left before the next JPEG frame of this quality may be asked for; never negative.</summary>
    internal static long RemainingDelay(ImageQuality quality, long lastFrameAt, long now) =>
        Math.Max(0, For(quality).IntervalMs - (now - lastFrameAt));
}

/// <summary>
/// H.264 stream profile of one quality: the largest frame, the frame rate and the encoder's target
/// bitrate. Hd, Uhd4k and Triple have no profile.
/// </summary>
internal sealed class VideoProfile
{
    private static readonly VideoProfile Economic = new(new(1280, 720), 15, 2_500_000);
    private static readonly VideoProfile Balanced = new(new(1600, 900), 25, 5_000_000);
    private static readonly VideoProfile Clear = new(new(1920, 1080), 25, 8_000_000);
    private static readonly VideoProfile FullHd = new(new(1920, 1080), 30, 12_000_000);
    private static readonly VideoProfile Qhd = new(new(2560, 1440), 25, 16_000_000);
    private static readonly VideoProfile Ultrawide = new(new(5120, 1440), 25, 24_000_000);

    internal Size SizeLimit { get; }
    internal int Fps { get; }
    internal int IntervalMs => 1000 / Fps;
    internal long Bitrate { get; }

    private VideoProfile(Size sizeLimit, int fps, long bitrate) { SizeLimit = sizeLimit; Fps = fps; Bitrate = bitrate; }

    internal static VideoProfile For(ImageQuality quality) => quality switch
    {
        ImageQuality.Economic => Economic,
        ImageQuality.Balanced => Balanced,
        ImageQuality.Clear => Clear,
        ImageQuality.FullHd => FullHd,
        ImageQuality.Qhd => Qhd,
        ImageQuality.Ultrawide => Ultrawide,
        _ => throw new ArgumentException(L.T("Profil video necunoscut."), nameof(quality))
    };

    /// <summary>
    /// Whether the host takes a quality with the video offer. Older hosts, and versions that do
    /// not parse, stream the FullHd profile only.
    /// </summary>
    internal static bool Supported(string? hostVersion) =>
        Version.TryParse(hostVersion, out var version) && version >= new Version(0, 9, 0);

    internal bool Accepts(int width, int height) =>
        width > 0 && height > 0 && width <= SizeLimit.Width && height <= SizeLimit.Height;
}
