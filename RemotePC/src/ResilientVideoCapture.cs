using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemotePC;

/// <summary>
/// Keeps normal desktop capture on DXGI and falls back to GDI capture when DXGI
/// is unavailable or silent. The native GDI fallback is kept separate from the
/// legacy managed capture path so a failure in one still leaves a frame.
/// </summary>
internal sealed class ResilientVideoCapture : IDisposable
{
    private readonly VideoCaptureBuffer fallback = new();
    private readonly NativeGdiCapture nativeFallback = new(false);
    private readonly Func<IVideoScreenCapture> create;
    private readonly Func<long> clock;
    private IVideoScreenCapture? fast;
    private long retryAfter;
    
// verify an idle DXGI image after a fresh fallback/mode change
    private long verifiedUntil;
    private Bitmap? verifiedImage;
    private Rectangle verifiedBounds;
    // while DXGI stays idle reuse one pixel-verified GDI frame instead of
    // continuously allocating and encoding identical fallback bitmaps.
    private Bitmap? stableGdi;
    private Bitmap? stableSurface;
    private Rectangle stableBounds;
    // single pending verifier for idle frames.
    private readonly IdleFrameVerifier idleVerifier;
    private bool verificationStarted;
    private readonly bool injectedVerifier;
    // set when the next frame must be captured fresh instead of reusing an idle one
    private bool requireFreshFrame;

    /// <summary>Whether the captured frame already contains the pointer. <see cref="ScreenVideoSource"/>
    /// uses this to decide whether to draw its own cursor overlay.</summary>
    internal bool CursorIncluded { get; private set; }
    internal string Backend { get; private set; } = "GDI";
    internal string? FallbackReason { get; private set; }

    internal ResilientVideoCapture(Func<IVideoScreenCapture>? create = null, Func<long>? clock = null, IdleFrameVerifier? idleVerifier = null)
    {
        this.create = create ?? (() => new DxgiDesktopCapture());
        this.clock = clock ?? (() => Environment.TickCount64);
        this.idleVerifier = idleVerifier ?? new IdleFrameVerifier(null);
        injectedVerifier = idleVerifier != null;
    }

    private void ResetVerification()
    {
        verifiedImage = null;
        verifiedUntil = 0;
        verificationStarted = false;
        idleVerifier.Dispose();
    }

    private void ClearStableGdi()
    {
        stableGdi?.Dispose();
        stableGdi = null;
        stableSurface = null;
    }

    internal void RequireFreshFrame()
    {
        // Dropping the verified and stable frames means no idle image can be handed back before
        // the next fresh capture.
        ResetVerification();
        ClearStableGdi();
        requireFreshFrame = true;
    }

    // the frame is already allocated; reused stable-GDI frames are tagged accordingly
    private Bitmap IdleImage(Bitmap image)
    {
        // A frame counts as the reused GDI frame only when it is the very instance held in
        // stableGdi; any other bitmap is reported as an idle DXGI frame.
        Backend = ReferenceEquals(image, stableGdi) ? "GDI-idle-verified" : "DXGI-idle-verified";
        FallbackReason = null;
        CursorIncluded = false;
        return image;
    }

    // Compares two frames pixel by pixel as 32 bpp RGB, ignoring the alpha byte.
    internal static unsafe bool SamePixels(Bitmap a, Bitmap b)
    {
        // Frames of different size can never match, and LockBits below needs both bitmaps to cover
        // the same rectangle.
        if (a.Size != b.Size) return false;
        var bounds = new Rectangle(Point.Empty, a.Size);
        var left = a.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var right = b.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                for (var y = 0; y < a.Height; y++)
                {
                    // Rows are addressed through Stride, not Width * 4, because a locked row may
                    // carry padding past its last pixel.
                    var l = (uint*)(left.Scan0 + y * left.Stride);
                    var r = (uint*)(right.Scan0 + y * right.Stride);
                    for (var x = 0; x < a.Width; x++)
                        if ((l[x] & 0x00FFFFFFu) != (r[x] & 0x00FFFFFFu)) return false;
                }
                return true;
            }
            finally { b.UnlockBits(right); }
        }
        finally { a.UnlockBits(left); }
    }

    private Bitmap CaptureGdi(Rectangle bounds, Action<Graphics>? gdi)
    {
        Backend = "GDI";
        CursorIncluded = false;
        if (gdi == null)
        {
            try
            {
                // With no caller drawing callback, the native GDI capture is tried first; Backend
                // stays "GDI" unless it succeeds.
                var native = nativeFallback.Capture(bounds);
                Backend = "GDI-native";
                return native;
            }
            catch (Exception ex) when (ex is Win32Exception or ExternalException or ArgumentException)
            {
                // if monitor geometry changes between the previous backend attempt and this
                // GDI request, stay alive with the legacy fallback instead of dropping the frame.
                FallbackReason = FallbackReason + "; GDI-native: " + ex.GetType().Name;
            }
        }

        // A caller-supplied gdi delegate skips the native path and draws straight into the managed
        // buffer; CaptureBlt also copies layered windows.
        return fallback.Capture(bounds.Size, gdi ?? (g => g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt)), new FrameSettings(bounds.Width, bounds.Height, 90, 0));
    }

    public void Dispose()
    {
        ResetVerification();
        ClearStableGdi();
        fast?.Dispose();
        fast = null;
        fallback.Dispose();
        nativeFallback.Dispose();
        // Clearing retryAfter lets a later capture try the fast path again at once.
        retryAfter = 0;
        Backend = "GDI";
        CursorIncluded = false;
        FallbackReason = null;
    }
}
