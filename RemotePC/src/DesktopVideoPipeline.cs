/*
 * Grabs one desktop frame and encodes it once for each requested quality. Each quality has its own
 * scaling buffer and encoder, created the first time that quality is requested. They are kept
 * until Dispose, so a quality's encoder sees its consecutive frames across calls.
 */
using System.Diagnostics;
using System.Drawing;

namespace RemotePC;

public readonly record struct VideoStreamKey(
    ImageQuality Quality,
    string Monitor
);

internal sealed class DesktopVideoPipeline : IDisposable
{
    private readonly VideoCaptureBuffer sourceBuffer = new();
    private readonly Dictionary<ImageQuality, (DesktopVideoEncoder Encoder, VideoCaptureBuffer Buffer)> encoders = [];
    private bool useFastScaling;

    public DesktopVideoPipeline(bool useFastScaling = true) => this.useFastScaling = useFastScaling;

    internal VideoCaptureResult[] Capture(Size size, Action<Graphics> capture, VideoCaptureRequest[] requests) =>
        Capture(() => sourceBuffer.Capture(size, capture, new(size.Width, size.Height, 90, 0)), requests);

    internal VideoCaptureResult[] Capture(Func<Bitmap> capture, VideoCaptureRequest[] requests, Func<Bitmap, IDisposable>? overlay = null)
    {
        // One to five requests are allowed, with no quality repeated, since a repeat would run the
        // same encoder twice on one frame.
        if (requests.Length is < 1 or > 5 || requests.Select(r=>r.Quality).Distinct().Count()!=requests.Length) throw new ArgumentException(L.T("Profiluri video invalide."));
        // Looking up every profile first makes an unknown quality fail before anything is
        // captured.
        foreach (VideoCaptureRequest r in requests) VideoProfile.For(r.Quality);
        long captureStart = Stopwatch.GetTimestamp();
        Bitmap source = capture();
        using IDisposable? overlayScope = overlay?.Invoke(source);
        long captured = Stopwatch.GetTimestamp();
        List<VideoCaptureResult> results = [];
        foreach (VideoCaptureRequest request in requests)
        {
            VideoProfile profile = VideoProfile.For(request.Quality);
            if (!encoders.TryGetValue(request.Quality, out var item))
            {
                item = (new(profile.Bitrate), new());
                encoders.Add(request.Quality, item);
            }
            long scaleStart = Stopwatch.GetTimestamp();
            Bitmap scaled = item.Buffer.Scale(source, profile.SizeLimit, useFastScaling);
            long scaleEnd = Stopwatch.GetTimestamp();
            EncodedDesktop encoded = item.Encoder.Encode(scaled, request.KeyFrame);
            // CaptureMs adds the shared capture time to this quality's scaling time, so the
            // capture time appears in every result. EncodeMs runs from the end of scaling until
            // this record is built.
            results.Add(new(request.Quality, encoded with
            {
                CaptureMs = Stopwatch.GetElapsedTime(captureStart, captured).TotalMilliseconds +
                    Stopwatch.GetElapsedTime(scaleStart, scaleEnd).TotalMilliseconds,
                EncodeMs = Stopwatch.GetElapsedTime(scaleEnd).TotalMilliseconds
            }));
        }
        return [.. results];
    }

    public void Dispose()
    {
        // Each encoder is disposed together with its buffer, and the shared source buffer goes
        // last.
        foreach (var item in encoders.Values)
        {
            item.Encoder.Dispose();
            item.Buffer.Dispose();
        }
        encoders.Clear();
        sourceBuffer.Dispose();
    }
}
