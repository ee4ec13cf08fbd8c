/*
 * Displays a remote screen image either fitted to the control or at actual size with scroll bars,
 * and turns mouse positions into normalized coordinates. Setting Frame bumps a version counter and
 * rearranges the viewport, and PaintLatestFrame paints it. ArrangeViewport sizes the scroll bars
 * and viewport, then SelectRenderer picks Direct2D or software drawing by visible area. OnPaint
 * tries the GPU renderer and retries on a timer when it is busy. It falls back permanently to
 * software once the GPU is unavailable, and records timing so ReadPresentation can report pending
 * and paint latency.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RemotePC;

/// <summary>
/// Snapshot for ReadPresentation: PendingMs is zero unless a submitted frame is still unpainted,
/// and LastPaintAgeMs is -1 before the first counted paint.
/// </summary>
internal sealed record FramePresentationSample(long FramesSubmitted, long FramesPainted, double PendingMs, double LastPaintAgeMs, VideoTiming SubmitToPaint);

public sealed class RemoteScreen : Control
{
    private readonly SmoothFrameScaler smoother = new();
    private readonly ReducedFrame reduction = new();
    private readonly System.Drawing.BufferedGraphicsContext softwareBuffer = new() { MaximumBuffer = new(1, 1) };
    private BufferedGraphics? softwareFrame;
    private Size softwareSize;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool LegacyReduction { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool LegacyBuffer { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool SoftwareRendering { get; set; }
    private readonly GpuFrameRenderer gpu = new();
    private readonly System.Windows.Forms.Timer repaint = new() { Interval = 10 };
    private string? gpuFailure;
    internal readonly VideoTimingCounter PaintTiming = new();
    /// <summary>
    /// Reports the active backend and the reason for any GPU fallback on top of the GPU renderer's
    /// own counters.
    /// </summary>
    internal GpuRenderSample Rendering => gpu.Read() with { Backend = gpuSelected ? "Direct2D hardware" : "Software", FallbackReason = gpuFailure };
    internal long PaintedFrames => paintedFrames;
    private readonly HScrollBar horizontal;
    private readonly VScrollBar vertical;
    public RemoteScreen()
    {
        horizontal = new() { Visible = false, TabStop = false }; vertical = new() { Visible = false, TabStop = false };
        // ValueChanged rather than Scroll, so ScrollBy's wheel scrolling also repaints.
        horizontal.ValueChanged += (_, _) => Invalidate(); vertical.ValueChanged += (_, _) => Invalidate();
        Controls.Add(horizontal); Controls.Add(vertical);
        // Retries a GPU paint that found the device busy; OnPaint starts the timer again if needed.
        repaint.Tick += (_, _) => { repaint.Stop(); Invalidate(); };
    }
    private Image? frame;
    private Size frameSize;
    private bool actualSize, arranging, printing, gpuSelected;
    /// <summary>
    /// frameVersion counts non-null frames set through Frame, and paintedVersion is the version
    /// last counted as painted, so unequal values mean a frame is still pending.
    /// </summary>
    private long frameVersion, paintedVersion, paintedFrames, frameReadyAt, lastPaintAt;
    private readonly VideoTimingCounter submitToPaint = new();
    internal event EventHandler? ViewportChanged;
    internal event EventHandler<int>? HorizontalWheel;
    /// <summary>
    /// Takes the signed high word of wParam as the wheel delta, so a raw 0xFF880000 gives -120.
    /// </summary>
    internal static int HorizontalDelta(nint wParam) => (short)((long)wParam >> 16 & 0xffff);
    internal Rectangle Viewport { get; private set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SmoothImage { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ActualSize { get => actualSize; set { if (actualSize == value) return; actualSize = value; ArrangeViewport(); Invalidate(); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Frame { get => frame; set { frame = value; if (value != null) { frameVersion++; frameReadyAt = Stopwatch.GetTimestamp(); } Size next = value?.Size ?? Size.Empty; if (next == frameSize) return; frameSize = next; ArrangeViewport(); } }
    internal void PaintLatestFrame()
    {
        Invalidate();
        // Forces a synchronous paint only when one can actually happen; otherwise the invalidation
        // waits for a normal paint.
        if (!IsDisposed && IsHandleCreated && Visible && FindForm() is not { WindowState: FormWindowState.Minimized })
            Update();
    }
    internal FramePresentationSample ReadPresentation()
    {
        long now = Stopwatch.GetTimestamp();
        return new(frameVersion, paintedFrames, frame != null && frameVersion != paintedVersion ? Stopwatch.GetElapsedTime(frameReadyAt, now).TotalMilliseconds : 0, lastPaintAt == 0 ? -1 : Stopwatch.GetElapsedTime(lastPaintAt, now).TotalMilliseconds, submitToPaint.Read());
    }
    /// <summary>
    /// Claims every key, so arrows and Tab reach the key events instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x20E/*WM_MOUSEHWHEEL*/)
        {
            HorizontalWheel?.Invoke(this, HorizontalDelta(m.WParam));
            m.Result = IntPtr.Zero;
            return;
        }
        // The printing flag keeps WM_PRINTCLIENT paints on the software path and out of the
        // painted-frame statistics.
        if (m.Msg != 0x318/*WM_PRINTCLIENT*/) { base.WndProc(ref m); return; }
        printing = true;
        try { base.WndProc(ref m); } finally { printing = false; }
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        // OptimizedDoubleBuffer is tied to the renderer, which is why a renderer switch recreates
        // the handle.
        SetStyle(ControlStyles.OptimizedDoubleBuffer, !gpuSelected && LegacyBuffer);
        base.OnHandleCreated(e);
    }
    /// <summary>
    /// Background erasing is skipped because every paint path clears or covers the client area
    /// itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnHandleDestroyed(EventArgs e) { repaint.Stop(); gpu.Reset(); ReleaseSoftwareBuffer(); base.OnHandleDestroyed(e); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); ArrangeViewport(); }
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); ArrangeViewport(); }
    private void ArrangeViewport()
    {
        // The guard stops re-entry from scroll bar layout changes, and the null checks cover size
        // events raised before the constructor creates the scroll bars.
        if (arranging || horizontal == null || vertical == null) return;
        arranging = true;
        Rectangle before = Viewport;
        try
        {
            int width = Math.Max(0, ClientSize.Width), height = Math.Max(0, ClientSize.Height);
            // The bar thickness is 17 pixels at 96 DPI, scaled up, so 144 DPI gives ceil(25.5) =
            // 26.
            int barWidth = Math.Max(1, (int)Math.Ceiling(17.0 * DeviceDpi / 96)), barHeight = barWidth;
            bool horizontalNeeded = actualSize && frameSize.Width > width, verticalNeeded = actualSize && frameSize.Height > height;
            // Each bar shrinks the other axis, so needs are rechecked; with an 800x600 client and
            // a 790x700 frame the vertical bar leaves 783 wide, so the horizontal bar is also
            // needed.
            if (actualSize && verticalNeeded && frameSize.Width > width - barWidth) horizontalNeeded = true;
            if (actualSize && horizontalNeeded && frameSize.Height > height - barHeight) verticalNeeded = true;
            Viewport = new(0, 0, Math.Max(0, width - (verticalNeeded ? barWidth : 0)), Math.Max(0, height - (horizontalNeeded ? barHeight : 0)));
            horizontal.SetBounds(0, Viewport.Bottom, Viewport.Width, barHeight);
            vertical.SetBounds(Viewport.Right, 0, barWidth, Viewport.Height);
            SetRange(horizontal, horizontalNeeded ? frameSize.Width : 0, Viewport.Width);
            SetRange(vertical, verticalNeeded ? frameSize.Height : 0, Viewport.Height);
            horizontal.Visible = horizontalNeeded; vertical.Visible = verticalNeeded;
        }
        finally { arranging = false; }
        if (Viewport != before) ViewportChanged?.Invoke(this, EventArgs.Empty);
        // Runs after the guard is released, because a new viewport size can change which renderer
        // qualifies.
        SelectRenderer(); Invalidate();
    }
    private void SelectRenderer()
    {
        RectangleF bounds = ImageBounds();
        float area = Math.Min(bounds.Width, Viewport.Width) * Math.Min(bounds.Height, Viewport.Height);
        // Hysteresis: an active GPU stays until the visible area drops below 190,000 pixels but is
        // only chosen at 250,000, so an area of 200,000 keeps whichever renderer is active.
        float requiredArea = gpuSelected ? 190_000 : 250_000;
        bool useGpu = !SoftwareRendering && gpuFailure == null && area >= requiredArea;
        // A recorded GPU failure keeps useGpu false from then on.
        if (useGpu == gpuSelected || IsDisposed || Disposing) return;
        gpuSelected = useGpu;
        if (IsHandleCreated)
            RecreateHandle();
        else
            SetStyle(ControlStyles.OptimizedDoubleBuffer, !gpuSelected && LegacyBuffer);
    }
    private static void SetRange(ScrollBar bar, int extent, int viewport)
    {
        // With Maximum at extent-1 and LargeChange at the viewport, the highest reachable value is
        // extent-viewport; for 1920 over 1000 that is 920, and the old value is clamped into it.
        int value = Math.Clamp(bar.Value, 0, Math.Max(0, extent - viewport));
        bar.Maximum = Math.Max(0, extent - 1); bar.LargeChange = Math.Max(1, viewport); bar.Value = value;
    }
    internal void ScrollBy(int x, int y)
    {
        if (!actualSize) return;
        // The sum is widened to long so a large delta cannot overflow before clamping.
        horizontal.Value = (int)Math.Clamp(horizontal.Value + (long)x, 0, Math.Max(0, frameSize.Width - Viewport.Width));
        vertical.Value = (int)Math.Clamp(vertical.Value + (long)y, 0, Math.Max(0, frameSize.Height - Viewport.Height));
    }
    internal RectangleF ImageBounds()
    {
        if (frame == null || Viewport.Width == 0 || Viewport.Height == 0) return RectangleF.Empty;
        // A frame narrower than the viewport is centred on that axis; a larger one is shifted by
        // the scroll value.
        if (actualSize) return new(Math.Max(0, (Viewport.Width - frameSize.Width) / 2) - horizontal.Value, Math.Max(0, (Viewport.Height - frameSize.Height) / 2) - vertical.Value, frameSize.Width, frameSize.Height);
        // Fit mode scales uniformly to the tighter axis: 1920x1080 in 1000x500 gives scale 0.463,
        // about 889x500, centred with x near 55.6.
        float scale = Math.Min(Viewport.Width / (float)frameSize.Width, Viewport.Height / (float)frameSize.Height);
        float width = frameSize.Width * scale, height = frameSize.Height * scale;
        return new((Viewport.Width - width) / 2, (Viewport.Height - height) / 2, width, height);
    }
    public InputCommand? Position(Point point, bool clamp = false)
    {
        RectangleF r = ImageBounds();
        // Without clamp, points outside the viewport or the image give null; with clamp, any point
        // maps onto the nearest edge.
        if (r.IsEmpty || (!clamp && (!Viewport.Contains(point) || !r.Contains(point)))) return null;
        // At actual size a clamped point is first pinned inside the viewport so it cannot map to a
        // scrolled-off part of the frame.
        if (clamp && actualSize) point = new(Math.Clamp(point.X, 0, Math.Max(0, Viewport.Width - 1)), Math.Clamp(point.Y, 0, Math.Max(0, Viewport.Height - 1)));
        return new("move",
            Math.Clamp((point.X - r.X) / r.Width, 0f, 1f),
            Math.Clamp((point.Y - r.Y) / r.Height, 0f, 1f));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        RectangleF r = ImageBounds();
        RectangleF draw = RectangleF.Intersect(r, e.ClipRectangle);
        long paintStart = Stopwatch.GetTimestamp();
        try
        {
            GpuPaintResult gpuResult = !printing && gpuSelected && frame is null or Bitmap
                ? gpu.Draw(Handle, ClientSize, frame as Bitmap, frameVersion, r, Viewport, BackColor, SmoothImage, actualSize)
                : GpuPaintResult.Unavailable;
            // A busy device leaves the frame pending and retries after the 10 ms timer instead of
            // drawing in software.
            if (gpuResult == GpuPaintResult.Busy)
            {
                repaint.Start();
                return;
            }
            repaint.Stop();
            if (gpuResult == GpuPaintResult.Unavailable)
            {
                // GPU loss is recorded once, and the handle is recreated later via BeginInvoke
                // rather than inside this paint.
                if (gpuSelected && !printing && frame is null or Bitmap)
                {
                    gpuFailure = gpu.Read().FallbackReason ?? "GPU unavailable";
                    gpuSelected = false;
                    BeginInvoke(() => { if (!IsDisposed && !Disposing) { RecreateHandle(); Invalidate(); } });
                    return;
                }
                // Without LegacyBuffer the control keeps its own back buffer; LegacyBuffer relies
                // on the OptimizedDoubleBuffer style instead.
                BufferedGraphics? layers = !LegacyBuffer && !printing ? AllocateSoftwareBuffer(e.Graphics) : null;
                Graphics canvas = layers?.Graphics ?? e.Graphics; canvas.Clear(BackColor);
                // The cleared buffer is still presented when nothing intersects the clip, so the
                // old image is erased.
                if (frame == null || draw.Width <= 0 || draw.Height <= 0) { layers?.Render(e.Graphics); return; }
                Rectangle bounds = Rectangle.Round(r);
                // The reducer is used only when fitting shrinks the bitmap on both axes and
                // returns an image; otherwise the frame is drawn directly, smoothed only in fit
                // mode.
                if (!LegacyReduction && !actualSize && frame is Bitmap frameBitmap && bounds.Width < frameBitmap.Width && bounds.Height < frameBitmap.Height && reduction.Scale(frameBitmap, bounds.Size, frameVersion) is { } small)
                    RemoteFrameRenderer.Draw(canvas, small, bounds, null);
                else
                    RemoteFrameRenderer.Draw(canvas, frame, r, SmoothImage && !actualSize ? smoother : null);
                layers?.Render(e.Graphics);
            }
            // Each frame version is counted at most once, and only for a real paint that drew part
            // of the image.
            if (!printing && frame != null && draw.Width > 0 && draw.Height > 0 && paintedVersion != frameVersion)
            {
                paintedVersion = frameVersion; paintedFrames++;
                lastPaintAt = Stopwatch.GetTimestamp(); submitToPaint.Add(frameReadyAt);
            }
        }
        finally { PaintTiming.Add(paintStart); }
    }
    private BufferedGraphics AllocateSoftwareBuffer(Graphics graphics)
    {
        // The buffer is reused until the client size changes.
        if (softwareFrame != null && softwareSize == ClientSize) return softwareFrame;
        ReleaseSoftwareBuffer();
        // The context's maximum is raised to just above the control size before allocating.
        softwareBuffer.MaximumBuffer = new(Math.Max(1, Width + 1), Math.Max(1, Height + 1));
        softwareSize = ClientSize;
        return softwareFrame = softwareBuffer.Allocate(graphics, ClientRectangle);
    }
    private void ReleaseSoftwareBuffer()
    {
        softwareFrame?.Dispose(); softwareFrame = null; softwareSize = Size.Empty;
        // Invalidate also drops the context's internal buffer, so the next allocation starts
        // fresh.
        softwareBuffer.Invalidate();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { repaint.Dispose(); gpu.Dispose(); smoother.Dispose(); reduction.Dispose(); ReleaseSoftwareBuffer(); softwareBuffer.Dispose(); }
        base.Dispose(disposing);
    }
}
