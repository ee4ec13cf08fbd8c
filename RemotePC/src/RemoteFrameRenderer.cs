/*
 * Draws a remote frame into a target rectangle, preferring a direct GDI StretchDIBits blit from
 * the locked bitmap pixels. Images that are not 32- or 24-bit bitmaps go straight to
 * Graphics.DrawImage. When enlarging and a smoother is supplied, the frame is first upscaled by it
 * and drawn again without a smoother. A failed or skipped blit also falls back to DrawImage.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RemotePC;

static class RemoteFrameRenderer
{
    /// <summary>
    /// Header for StretchDIBits; Compression left at zero means uncompressed RGB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfo
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPels, YPels;
        public uint Used, Important;
    }

    [DllImport("gdi32.dll")] static extern int SetStretchBltMode(IntPtr dc, int mode);
    [DllImport("gdi32.dll")] static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, out Point old);
    [DllImport("gdi32.dll")]
    static extern int StretchDIBits(IntPtr dc, int x, int y, int width, int height, int sourceX, int sourceY,
        int sourceWidth, int sourceHeight, IntPtr pixels, ref BitmapInfo info, uint usage, uint operation);

    internal static void Draw(Graphics graphics, Image image, RectangleF bounds, SmoothFrameScaler? smoother = null)
    {
        // Rounding can empty a tiny rectangle, for example 0.4 wide becomes 0, and then nothing is
        // drawn.
        var target = Rectangle.Round(bounds);
        if (target.Width <= 0 || target.Height <= 0) return;

        if (image is not Bitmap bitmap || bitmap.PixelFormat is not (PixelFormat.Format32bppArgb or PixelFormat.Format32bppPArgb
                or PixelFormat.Format32bppRgb or PixelFormat.Format24bppRgb))
        { graphics.DrawImage(image, bounds); return; }

        if (smoother is not null && (target.Width > bitmap.Width || target.Height > bitmap.Height))
        {
            var scaled = smoother.Scale(bitmap, target.Size);
            // The recursive call passes no smoother, so it can recurse at most once.
            if (scaled is not null) { Draw(graphics, scaled, target, null); return; }
        }

        var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        var drawn = false;
        try
        {
            // A negative stride means bottom-up rows, which the top-down header below would
            // mismatch, so the blit is skipped and the fallback draws.
            if (data.Stride > 0)
            {
                var info = new BitmapInfo
                {
                    Size = (uint)Marshal.SizeOf<BitmapInfo>(), Width = bitmap.Width, Height = -bitmap.Height,
                    Planes = 1, BitCount = (ushort)Image.GetPixelFormatSize(bitmap.PixelFormat),
                };
                var hdc = graphics.GetHdc();
                try
                {
                    const int SrcCopy = 0x00CC0020;
                    // For example, 1280x720 into 1920x1080 uses COLORONCOLOR, while into 640x360
                    // it uses HALFTONE.
                    var notShrinking = target.Width >= bitmap.Width && target.Height >= bitmap.Height;
                    var oldMode = SetStretchBltMode(hdc, notShrinking ? 3 : 4); // COLORONCOLOR / HALFTONE
                    // GDI requires resetting the brush origin after choosing HALFTONE.
                    SetBrushOrgEx(hdc, 0, 0, out var oldBrushOrigin);
                    try
                    {
                        var result = StretchDIBits(
                            hdc, target.X, target.Y, target.Width, target.Height,
                            0, 0, bitmap.Width, bitmap.Height, data.Scan0, ref info, 0, SrcCopy);
                        drawn = result != 0 && result != -1; // 0=unspecified failure; -1=GDI_ERROR
                    }
                    finally
                    {
                        // Restores the device context state so later drawing on the same Graphics
                        // is unaffected.
                        SetStretchBltMode(hdc, oldMode);
                        SetBrushOrgEx(hdc, oldBrushOrigin.X, oldBrushOrigin.Y, out _);
                    }
                }
                finally { graphics.ReleaseHdc(hdc); }
            }
        }
        finally { bitmap.UnlockBits(data); }
        // Covers GDI failure and the skipped negative-stride case.
        if (!drawn) graphics.DrawImage(image, bounds);
    }
}
