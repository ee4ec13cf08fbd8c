// Stand-in for Vortice.Direct2D1, which is not served here. It has only the members ViewerGpuDevice
// and GpuFrameRenderer call. Direct2D is not available through it: creating the factory throws
// NotSupportedException, so GpuFrameRenderer reports Unavailable and the viewer paints with GDI.
// The device and drawing members are never reached and throw the same way.
using System;
using SharpGen.Runtime;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

[Flags]
public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2 }

public enum AntialiasMode { PerPrimitive, Aliased }

public enum InterpolationMode { NearestNeighbor, Linear, Cubic, MultiSampleLinear, Anisotropic, HighQualityCubic }

public sealed class BitmapProperties1(Vortice.DCommon.PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions = BitmapOptions.None)
{
    public Vortice.DCommon.PixelFormat PixelFormat { get; } = pixelFormat;
    public float DpiX { get; } = dpiX;
    public float DpiY { get; } = dpiY;
    public BitmapOptions BitmapOptions { get; } = bitmapOptions;
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>() where T : ID2D1Factory1 => throw Direct2DStandIn.Unavailable();
}

public class ID2D1Factory1 : IDisposable
{
    private ID2D1Factory1() { }
    public ID2D1Device CreateDevice(IDXGIDevice device) => throw Direct2DStandIn.Unavailable();
    public void Dispose() { }
}

public sealed class ID2D1Device : IDisposable
{
    private ID2D1Device() { }
    public ID2D1DeviceContext CreateDeviceContext() => throw Direct2DStandIn.Unavailable();
    public void Dispose() { }
}

public sealed class ID2D1Bitmap1 : IDisposable
{
    private ID2D1Bitmap1() { }
    public Result CopyFromMemory(nint source, uint pitch) => throw Direct2DStandIn.Unavailable();
    public void Dispose() { }
}

public sealed class ID2D1DeviceContext : IDisposable
{
    private ID2D1DeviceContext() { }
    public ID2D1Bitmap1? Target { get; set; }
    public void SetDpi(float dpiX, float dpiY) => throw Direct2DStandIn.Unavailable();
    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 properties) => throw Direct2DStandIn.Unavailable();
    public ID2D1Bitmap1 CreateBitmap(SizeI size, BitmapProperties1 properties) => throw Direct2DStandIn.Unavailable();
    public void BeginDraw() => throw Direct2DStandIn.Unavailable();
    public void Clear(Color4 color) => throw Direct2DStandIn.Unavailable();
    public void PushAxisAlignedClip(RawRectF clip, AntialiasMode mode) => throw Direct2DStandIn.Unavailable();
    public void DrawBitmap(ID2D1Bitmap1 bitmap, RawRectF destination, float opacity, InterpolationMode mode) => throw Direct2DStandIn.Unavailable();
    public void PopAxisAlignedClip() => throw Direct2DStandIn.Unavailable();
    public Result EndDraw() => throw Direct2DStandIn.Unavailable();
    public void Dispose() { }
}

internal static class Direct2DStandIn
{
    internal static NotSupportedException Unavailable() => new("Direct2D is not available in this build.");
}
