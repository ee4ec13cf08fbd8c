/*
 * Presents a GDI+ Bitmap into a window through Direct2D on a flip-model DXGI swap chain whose
 * waitable latency object limits the queue to one frame. Draw builds device objects lazily for the
 * given window handle, resizes buffers when the size changes, and polls the latency object without
 * blocking, returning Busy rather than waiting. The bitmap is re-uploaded only when its version
 * number changes, then drawn clipped to the viewport and scaled into bounds. Any of the caught
 * exception types records a failure string, frees every resource and latches unavailable, so later
 * calls return Unavailable until Reset. Read reports the backend, counters and timings.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemotePC;

internal sealed record GpuRenderSample(string Backend, string? FallbackReason, long Uploads, long BusyFrames, VideoTiming Upload, VideoTiming Draw, VideoTiming Present);

internal sealed class GpuFrameRenderer : IDisposable
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool ReleaseSemaphore(nint handle, int count, nint previous);
    /// <summary>
    /// uploadedVersion -1 means nothing is uploaded yet; unavailable stays set after a failure
    /// until Reset.
    /// </summary>
    private ViewerGpuDevice? shared; private ID2D1DeviceContext? context; private IDXGISwapChain2? swap; private ID2D1Bitmap1? target, source; private Size outputSize = Size.Empty; private Size sourceSize = Size.Empty; private nint window; private nint frameReady; private nint uploadBuffer; private int uploadBytes; private long uploadedVersion = -1, uploads, busyFrames; private bool unavailable; private string? failure;
    private readonly VideoTimingCounter uploadTiming = new(), drawTiming = new(), presentTiming = new();
    /// <summary>
    /// After a failure Release has cleared context, so the sample reports "Software" along with the
    /// failure text.
    /// </summary>
    internal GpuRenderSample Read() => new(context is null ? "Software" : "Direct2D hardware", failure, uploads, busyFrames, uploadTiming.Read(), drawTiming.Read(), presentTiming.Read());
    internal GpuPaintResult Draw(nint hwnd, Size size, Bitmap? bitmap, long version, RectangleF bounds, Rectangle viewport, Color background, bool smooth, bool actualSize)
    {
        if (unavailable || size.Width <= 0 || size.Height <= 0) return GpuPaintResult.Unavailable;
        try
        {
            // A new window handle rebuilds everything, including the swap chain.
            if (window != hwnd || context is null) Create(hwnd, size);
            if (outputSize != size) Resize(size);
            // A zero timeout makes this a poll; a signaled result (0) also takes one count from
            // the latency semaphore.
            var wait = WaitForSingleObject(frameReady, 0);
            // 0x102 is WAIT_TIMEOUT: the previous frame is still queued, so the caller is told
            // Busy instead of blocking the thread.
            if (wait == 0x00000102) { busyFrames++; return GpuPaintResult.Busy; }
            if (wait != 0) throw new InvalidOperationException("Invalid presentation signal");
            if (bitmap is not null && uploadedVersion != version) { var start = Stopwatch.GetTimestamp(); Upload(bitmap, version); uploadTiming.Add(start); }
            var drawStart = Stopwatch.GetTimestamp();
            context.BeginDraw();
            // Alpha is forced to 1 because the swap chain ignores alpha.
            context.Clear(new Vortice.Mathematics.Color4(background.R / 255f, background.G / 255f, background.B / 255f, 1));
            if (bitmap is not null && source is not null)
            {
                context.PushAxisAlignedClip(new Vortice.RawRectF(viewport.Left, viewport.Top, viewport.Right, viewport.Bottom), AntialiasMode.Aliased);
                var shrinking = bounds.Width < bitmap.Width || bounds.Height < bitmap.Height;
                // Actual size always uses nearest neighbour; otherwise a 1920-wide bitmap drawn
                // into 1280 uses HighQualityCubic, and an enlarged one uses Linear only when
                // smooth is set.
                var interpolation = actualSize ? InterpolationMode.NearestNeighbor : shrinking || smooth ? shrinking ? InterpolationMode.HighQualityCubic : InterpolationMode.Linear : InterpolationMode.NearestNeighbor;
                context.DrawBitmap(source, new Vortice.RawRectF(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom), 1, interpolation);
                context.PopAxisAlignedClip();
            }
            context.EndDraw().CheckError(); drawTiming.Add(drawStart);
            var presentStart = Stopwatch.GetTimestamp();
            // DoNotWait keeps Present from blocking when the queue is full.
            var presented = swap.Present(0, PresentFlags.DoNotWait);
            presentTiming.Add(presentStart);
            // This Present result counts as a busy frame, not as a failure; no frame was queued, so
            // the latency signal taken above is given back for the next call.
            if (presented.Code == unchecked((int)0x887A000A)) { ReleaseSemaphore(frameReady, 1, 0); busyFrames++; return GpuPaintResult.Busy; }
            // Any other Present failure throws and ends in the catch below.
            presented.CheckError();
            return GpuPaintResult.Presented;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or COMException or ArgumentException or InvalidOperationException or NotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            // The failure text holds the exception type name and its HResult as eight hex digits.
            failure = $"{ex.GetType().Name}: 0x{ex.HResult:X8}"; unavailable = true; Release(); return GpuPaintResult.Unavailable;
        }
    }
    private void Create(nint hwnd, Size size)
    {
        // Release first, so an old swap chain and the shared device reference are dropped before
        // new ones are made.
        Release();
        shared = ViewerGpuDevice.Acquire();
        var device = shared.Device;
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgi.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        context = shared.Direct2D.CreateDeviceContext();
        // 96 DPI makes Direct2D units equal device pixels, matching the pixel rectangles passed to
        // Draw.
        context.SetDpi(96, 96);
        // FrameLatencyWaitableObject here has to be passed again to ResizeBuffers, as Resize does.
        var description = new SwapChainDescription1 { Width = (uint)size.Width, Height = (uint)size.Height, Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0), BufferUsage = Usage.RenderTargetOutput, BufferCount = 2, SwapEffect = SwapEffect.FlipSequential, Scaling = Scaling.Stretch, AlphaMode = AlphaMode.Ignore, Flags = SwapChainFlags.FrameLatencyWaitableObject };
        using var chain = factory.CreateSwapChainForHwnd(device, hwnd, description, null, null);
        swap = chain.QueryInterface<IDXGISwapChain2>(); swap.MaximumFrameLatency = 1; frameReady = swap.FrameLatencyWaitableObject;
        if (frameReady == nint.Zero) throw new InvalidOperationException("Missing presentation signal");
        // IgnoreAltEnter stops DXGI from switching the window to full screen on Alt+Enter.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter).CheckError();
        window = hwnd; outputSize = size; BindTarget();
    }
    private void BindTarget()
    {
        using var surface = swap!.GetBuffer<IDXGISurface>(0);
        // The back buffer is wrapped as a target-only bitmap so the device context renders
        // straight into it.
        target = context!.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore), 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
        context.Target = target;
    }
    /// <summary>
    /// The target bitmap holds a back-buffer reference, so it is unbound and disposed before
    /// ResizeBuffers, which fails while such references exist.
    /// </summary>
    private void Resize(Size size) { context!.Target = null; target?.Dispose(); target = null; swap!.ResizeBuffers(2, (uint)size.Width, (uint)size.Height, Format.B8G8R8A8_UNorm, SwapChainFlags.FrameLatencyWaitableObject).CheckError(); outputSize = size; BindTarget(); }
    private unsafe void Upload(Bitmap bitmap, long version)
    {
        // The GPU bitmap is recreated only when the source size changes; same-size frames reuse
        // it.
        if (source is null || sourceSize != bitmap.Size) { source?.Dispose(); source = null; source = context!.CreateBitmap(new Vortice.Mathematics.SizeI(bitmap.Width, bitmap.Height), new BitmapProperties1(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore), 96, 96)); sourceSize = bitmap.Size; }
        // An unsupported format throws NotSupportedException, which Draw catches and turns into
        // Unavailable.
        var pixelFormat = bitmap.PixelFormat; if (pixelFormat is not (PixelFormat.Format32bppArgb or PixelFormat.Format24bppRgb or PixelFormat.Format32bppRgb or PixelFormat.Format32bppPArgb)) throw new NotSupportedException("Unsupported bitmap format");
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, pixelFormat);
        try
        {
            // 32-bit top-down bitmaps are copied directly; 24-bit or negative-stride (bottom-up)
            // data goes through the staging buffer.
            if (pixelFormat != PixelFormat.Format24bppRgb && data.Stride > 0) { source.CopyFromMemory(data.Scan0, (uint)data.Stride).CheckError(); }
            else
            {
                // Rows are repacked at 4 bytes per pixel: 1920 wide gives a stride of 7680 and, at
                // 1080 high, 8,294,400 bytes.
                var targetStride = checked(bitmap.Width * 4); var requiredBytes = checked(targetStride * bitmap.Height);
                // The staging buffer is kept while the byte count stays the same and reallocated
                // only when it changes.
                if (uploadBytes != requiredBytes) { if (uploadBuffer != nint.Zero) Marshal.FreeHGlobal(uploadBuffer); uploadBuffer = nint.Zero; uploadBytes = 0; uploadBuffer = Marshal.AllocHGlobal(requiredBytes); uploadBytes = requiredBytes; }
                for (var y = 0; y < bitmap.Height; y++)
                {
                    var destination = new Span<byte>((void*)(uploadBuffer + y * targetStride), targetStride);
                    // Source rows are addressed with data.Stride, so a negative stride still walks
                    // the rows in top-down order.
                    var sourceRow = new ReadOnlySpan<byte>((void*)(data.Scan0 + y * data.Stride), bitmap.Width * (pixelFormat == PixelFormat.Format24bppRgb ? 3 : 4));
                    if (pixelFormat == PixelFormat.Format24bppRgb) BgraPixels.FromBgr(sourceRow, destination, bitmap.Width);
                    else sourceRow.CopyTo(destination);
                }
                source.CopyFromMemory(uploadBuffer, (uint)targetStride).CheckError();
            }
        }
        finally { bitmap.UnlockBits(data); }
        uploadedVersion = version; uploads++;
    }
    /// <summary>
    /// The target is detached before it is disposed, and every size and version field is reset, so
    /// the next Draw rebuilds from scratch.
    /// </summary>
    private void Release() { if (context is not null) context.Target = null; source?.Dispose(); source = null; target?.Dispose(); target = null; swap?.Dispose(); swap = null; if (frameReady != nint.Zero) { CloseHandle(frameReady); frameReady = nint.Zero; } context?.Dispose(); context = null; shared?.Release(); shared = null; if (uploadBuffer != nint.Zero) { Marshal.FreeHGlobal(uploadBuffer); uploadBuffer = nint.Zero; uploadBytes = 0; } window = nint.Zero; sourceSize = outputSize = Size.Empty; uploadedVersion = -1; }
    /// <summary>
    /// Reset clears the failure latch as well, letting the next Draw try the GPU again.
    /// </summary>
    internal void Reset() { Release(); unavailable = false; failure = null; }
    public void Dispose() => Release();
}
