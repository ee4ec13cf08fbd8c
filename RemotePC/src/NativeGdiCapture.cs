/*
 * Captures a screen rectangle into a cached 32-bit top-down DIB section that a Bitmap wraps
 * without copying, so the pixels GDI writes are the pixels the Bitmap shows. Capture rebuilds the
 * DIB only when the size changes. On each call it takes the screen DC, a memory DC and, in
 * device-bitmap mode, a compatible bitmap, blits into the selected target and releases all of them
 * in finally. In device-bitmap mode the blit lands in the compatible bitmap and GetDIBits moves
 * the rows into the DIB memory. The returned Bitmap belongs to the instance and is rewritten by
 * the next Capture. Dispose frees it together with the DIB.
 */
namespace RemotePC;

using System.ComponentModel;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Runtime.InteropServices;

// Minimal 32-bit BGRA GDI snapshot. Bitmap memory is DWORD-aligned by GDI and
// kept across captures because desktop dimensions are normally stable.
// Device-bitmap mode is a fallback for drivers that block direct
// BitBlt from the desktop DC. Every GDI lifetime remains owned/released here.
internal sealed class NativeGdiCapture : IDisposable
{
	/// <summary>
	/// Fixed at construction; chooses whether BitBlt targets the DIB directly or a per-call
	/// compatible bitmap.
	/// </summary>
	private readonly bool deviceBitmap;
	private nint dib;
	/// <summary>
	/// Points into the DIB section's memory and is valid only while dib is alive; bitmap and
	/// GetDIBits both use it.
	/// </summary>
	private nint pixels;
	private Bitmap? bitmap;

	[DllImport("user32.dll")] private static extern nint GetDC(nint window);
	[DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
	[DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleDC(nint dc);
	[DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
	[DllImport("gdi32.dll", SetLastError = true)] private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, nint bits, ref BitmapInfo info, uint usage);
	[DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint pixels, nint section, uint offset);
	[DllImport("gdi32.dll", SetLastError = true)] private static extern nint SelectObject(nint dc, nint value);
	[DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(nint target, int x, int y, int w, int h, nint source, int sx, int sy, uint operation);
	[DllImport("gdi32.dll")] private static extern bool GdiFlush();
	[DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
	[DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);

	/// <summary>
	/// Written in the finally block, so it is set even when Capture throws. Phases that never ran
	/// stay at 0, for example setup is 0 if CreateCompatibleDC fails.
	/// </summary>
	internal Timings? LastTimings { get; private set; }
	internal NativeGdiCapture(bool deviceBitmap = false) => this.deviceBitmap = deviceBitmap;

	internal Bitmap Capture(Rectangle bounds)
	{
		long started = Stopwatch.GetTimestamp();
		double setup = 0, copy = 0, readback = 0;
		var size = bounds.Size;
		// Each side must be 2–8192 and the pixel count is capped separately, so 8192×8192 is
		// rejected even though each side alone is allowed.
		if (size.Width < 2 || size.Height < 2 || size.Width > 8192 || size.Height > 8192 || (long)size.Width * size.Height > 33554432L) throw new ArgumentException("Invalid desktop size");
		if (bitmap is null || bitmap.Size != size)
		{
			// Releases the old Bitmap before its DIB, and also clears LastTimings.
			Dispose();
			// The negative height asks for a top-down DIB. Size 40 is the header length, and 32
			// bits per pixel with zero compression needs no colour table.
			var info = new BitmapInfo { Size = 40, Width = size.Width, Height = -size.Height, Planes = 1, Bits = 32 };
			dib = CreateDIBSection(nint.Zero, ref info, 0, out pixels, nint.Zero, 0);
			if (dib == nint.Zero || pixels == nint.Zero) { Dispose(); throw new Win32Exception(); }
			// A stride of width*4 matches GDI's DWORD-aligned rows because 32-bit rows are always
			// a multiple of 4 bytes. The Bitmap uses the pixels memory in place, so the DIB must
			// outlive it.
			try { bitmap = new Bitmap(size.Width, size.Height, size.Width * 4, System.Drawing.Imaging.PixelFormat.Format32bppRgb, pixels); }
			catch { Dispose(); throw; }
		}
		var screen = GetDC(nint.Zero);
		if (screen == nint.Zero) throw new Win32Exception();
		// Zero means "not acquired", which lets finally release only what was actually created.
		nint memory = nint.Zero, oldObject = nint.Zero, deviceObject = nint.Zero;
		try
		{
			memory = CreateCompatibleDC(screen);
			if (memory == nint.Zero) throw new Win32Exception();
			if (deviceBitmap)
			{
				// This fallback must mirror the default object's orientation by
				// transferring bottom-up DDB rows into the top-down DIB section.
				deviceObject = CreateCompatibleBitmap(screen, size.Width, size.Height);
				if (deviceObject == nint.Zero) throw new Win32Exception();
			}
			oldObject = SelectObject(memory, deviceBitmap ? deviceObject : dib);
			// Zero or -1 are SelectObject's failure results. Either one aborts before any blit.
			if (oldObject == nint.Zero || oldObject == new nint(-1)) throw new Win32Exception();
			long setupEnded = Stopwatch.GetTimestamp();
			setup = Stopwatch.GetElapsedTime(started, setupEnded).TotalMilliseconds;
			// rop 0x00CC0020 | CAPTUREBLT copies screen content including layered windows.
			if (!BitBlt(memory, 0, 0, size.Width, size.Height, screen, bounds.X, bounds.Y, 0x00CC0020 | 0x40000000) || !GdiFlush()) throw new Win32Exception();
			long copyEnded = Stopwatch.GetTimestamp(); copy = Stopwatch.GetElapsedTime(setupEnded, copyEnded).TotalMilliseconds;
			if (deviceBitmap)
			{
				// The device bitmap is deselected before GetDIBits reads it, because GetDIBits
				// needs the bitmap not to be selected into a DC. Zeroing oldObject stops finally
				// from selecting it again.
				SelectObject(memory, oldObject);
				oldObject = nint.Zero;
				var transfer = new BitmapInfo { Size = 40, Width = size.Width, Height = -size.Height, Planes = 1, Bits = 32 };
				// GetDIBits returns the number of rows copied, so any result other than the full
				// height counts as failure.
				if (GetDIBits(screen, deviceObject, 0, (uint)size.Height, pixels, ref transfer, 0) != size.Height) throw new Win32Exception();
			}
			readback = Stopwatch.GetElapsedTime(copyEnded).TotalMilliseconds;
			// Returns the shared cached Bitmap, not a snapshot.
			return bitmap;
		}
		finally
		{
			long cleanupStarted = Stopwatch.GetTimestamp();
			if (memory != nint.Zero)
			{
				// Puts the DC's original object back before deleting the DC, so the DIB or device
				// bitmap is not left selected in it.
				if (oldObject != nint.Zero && oldObject != new nint(-1)) SelectObject(memory, oldObject);
				DeleteDC(memory);
			}
			// Only the device bitmap is per call. The DIB stays alive for later captures.
			if (deviceObject != nint.Zero) DeleteObject(deviceObject);
			ReleaseDC(nint.Zero, screen);
			LastTimings = new(setup, copy, readback, Stopwatch.GetElapsedTime(cleanupStarted).TotalMilliseconds);
		}
	}

	public void Dispose()
	{
		// The Bitmap is disposed first because it reads the DIB memory that DeleteObject frees.
		bitmap?.Dispose();
		bitmap = null;
		if (dib != nint.Zero) DeleteObject(dib);
		dib = nint.Zero;
		pixels = nint.Zero;
		LastTimings = null;
	}

	internal sealed record Timings(double SetupMs, double CopyMs, double ReadbackMs, double CleanupMs);

	[StructLayout(LayoutKind.Sequential)]
	private struct BitmapInfo
	{
		/// <summary>
		/// Sequential layout of 40 bytes: 4 + 4 + 4 + 2 + 2 + 4 + 4 + 4 + 4 + 4 + 4. This matches
		/// the Size value that Capture writes.
		/// </summary>
		public uint Size; public int Width, Height; public ushort Planes, Bits; public uint Compression;
		public uint ImageSize; public int X, Y; public uint Used, Important;
	}
}
