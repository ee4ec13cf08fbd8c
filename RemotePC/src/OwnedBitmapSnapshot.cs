/*
 * Makes an independent 32bpp Bitmap whose pixels do not share memory with the source. It locks
 * both bitmaps and copies row by row, and disposes the copy if any step throws.
 */
namespace RemotePC;

using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;

internal static class OwnedBitmapSnapshot
{
	internal static Bitmap Copy(Bitmap source)
	{
		ArgumentNullException.ThrowIfNull(source);
		var bounds = new Rectangle(Point.Empty, source.Size);
		var copy = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
		try
		{
			var from = source.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
			try
			{
				var to = copy.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
				try
				{
					// Only width*4 bytes per row are copied, and each row start uses its own
					// bitmap's stride, because the two strides may differ.
					var row = checked(source.Width * 4);
					unsafe
					{
						for (var y = 0; y < source.Height; y++)
						{
							var sourceRow = (byte*)from.Scan0 + ((nint)y * from.Stride);
							var destinationRow = (byte*)to.Scan0 + ((nint)y * to.Stride);
							Buffer.MemoryCopy(sourceRow, destinationRow, row, row);
						}
					}
				}
				finally { copy.UnlockBits(to); }
			}
			finally { source.UnlockBits(from); }
			return copy;
		}
		catch { copy.Dispose(); throw; }
	}
}
