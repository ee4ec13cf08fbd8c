/*
 * Captures one monitor through DXGI desktop duplication into a reused 32-bit ARGB bitmap. Capture
 * rebuilds the duplication when the requested rectangle or its monitor changes. It then takes the
 * next frame, copies it through a staging texture the CPU can read, and releases the frame. If
 * nothing new is shown, the last image is returned for up to 500 ms, after which
 * IdleDesktopException carries it. Dispose resets all state, so the next Capture starts over.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemotePC;

internal interface IVideoScreenCapture : IDisposable
{
    Bitmap Capture(Rectangle bounds);
    /// <summary>
    /// Defaults to false unless an implementation overrides it.
    /// </summary>
    bool CursorIncluded => false;
}

internal sealed class IdleDesktopException(Bitmap image) : TimeoutException("DXGI desktop idle")
{
    /// <summary>
    /// The last captured image, so callers can keep showing it while the desktop is idle.
    /// </summary>
    internal Bitmap Image { get; } = image;
}

internal sealed partial class DxgiDesktopCapture : IVideoScreenCapture
{
    private ID3D11Device? device;
    private ID3D11DeviceContext? context;
    private IDXGIOutputDuplication? duplication;
    private ID3D11Texture2D? staging;
    /// <summary>
    /// The same instance is returned on every call and freed by Dispose, so callers must not
    /// dispose it or keep it after Dispose.
    /// </summary>
    private Bitmap? bitmap;
    private nint monitor;
    private Rectangle bounds;
    private bool hasFrame, waitedForFirstFrame;
    /// <summary>
    /// TickCount64 of the last frame whose pixels were copied; the 500 ms idle window is counted
    /// from here.
    /// </summary>
    private long lastDesktopUpdate;

    internal long DesktopUpdates { get; private set; }
    public bool CursorIncluded { get; private set; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point point, uint flags);

    public Bitmap Capture(Rectangle requested)
    {
        nint handle = MonitorFromPoint(requested.Location, 1);
        if (duplication is null || requested != bounds || handle != monitor)
        {
            Initialize(requested, handle);
        }

        // Only the first acquire, before any image exists, waits up to 50 ms; later calls poll
        // without waiting.
        SharpGen.Runtime.Result result = duplication!.AcquireNextFrame(
            hasFrame || waitedForFirstFrame ? 0u : 50u, out OutduplFrameInfo frameInfo, out IDXGIResource? resource);
        waitedForFirstFrame = true;
        if (result == Vortice.DXGI.ResultCode.WaitTimeout)
        {
            resource?.Dispose();
            // A timeout within 500 ms of the last image returns that image again. After that the
            // desktop is treated as idle, and with no image yet it is a plain timeout.
            if (hasFrame && Environment.TickCount64 - lastDesktopUpdate < 500)
            {
                return bitmap!;
            }
            if (hasFrame)
            {
                throw new IdleDesktopException(bitmap!);
            }
            throw new TimeoutException("DXGI first frame unavailable");
        }
        // The resource is freed before CheckError throws, because no frame is held on failure.
        if (result.Failure)
        {
            resource?.Dispose();
            result.CheckError();
        }

        try
        {
            using (resource)
            {
                // The pointer flag changes only when this frame reports a mouse update; otherwise
                // it keeps its last value.
                if (frameInfo.LastMouseUpdateTime != 0)
                {
                    CursorIncluded = !frameInfo.PointerPosition.Visible;
                }
                // A LastPresentTime of zero means only pointer data changed, so pixels are copied
                // only for a new image or for the first frame.
                if (!hasFrame || frameInfo.LastPresentTime != 0)
                {
                    using ID3D11Texture2D texture = resource!.QueryInterface<ID3D11Texture2D>();
                    context!.CopyResource(staging!, texture);
                    context.Map(staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out MappedSubresource mapped).CheckError();
                    try
                    {
                        CopyRows(bitmap!, mapped.DataPointer, checked((int)mapped.RowPitch));
                    }
                    finally
                    {
                        context.Unmap(staging!, 0);
                    }
                    hasFrame = true;
                    DesktopUpdates++;
                    lastDesktopUpdate = Environment.TickCount64;
                }
                else if (Environment.TickCount64 - lastDesktopUpdate >= 500)
                {
                    throw new IdleDesktopException(bitmap!);
                }
            }
        }
        finally
        {
            // This runs for every acquired frame, including the idle throw above, because
            // duplication lets only one frame be held at a time.
            duplication.ReleaseFrame().CheckError();
        }
        return bitmap!;
    }

    internal static unsafe void CopyRows(Bitmap destination, nint source, int rowPitch)
    {
        int rowBytes = checked(destination.Width * 4);
        // Example: width 1920 needs 7680 bytes per row, so a pitch of 7424 is rejected while 7680
        // or 8192 pass.
        if (source == 0 || rowPitch < rowBytes || destination.PixelFormat != PixelFormat.Format32bppArgb)
        {
            throw new ArgumentException("Invalid desktop surface");
        }
        BitmapData data = destination.LockBits(new(Point.Empty, destination.Size), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            for (int row = 0; row < destination.Height; row++)
            {
                // Each row copies rowBytes from row × pitch in the source to row × stride in the
                // bitmap, skipping any padding in the source pitch.
                Buffer.MemoryCopy((void*)(source + (nint)row * rowPitch), (void*)(data.Scan0 + (nint)row * data.Stride),
                    Math.Abs(data.Stride), rowBytes);
            }
        }
        finally
        {
            destination.UnlockBits(data);
        }
    }

    public void Dispose()
    {
        // Clearing both flags and nulling duplication makes the next Capture reinitialize and wait
        // for a first frame again.
        hasFrame = false;
        waitedForFirstFrame = false;
        CursorIncluded = false;
        bitmap?.Dispose();
        bitmap = null;
        staging?.Dispose();
        staging = null;
        duplication?.Dispose();
        duplication = null;
        context?.Dispose();
        context = null;
        device?.Dispose();
        device = null;
    }
}
