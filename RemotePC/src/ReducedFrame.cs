/*
 * Downscales a GDI+ bitmap by area averaging: each output pixel is the weighted mean of every
 * source pixel it covers, counting partly covered edge pixels by their overlap. BuildAxis
 * precomputes, for each output column and row, the source range and edge weights; ScaleCore then
 * builds one weighted row sum per output row with Accumulate, AccumulateWhole and Combine, and
 * folds it across columns into a 32bpp output bitmap. The result is cached on the instance by
 * frame version and sizes, and one static gate lets only one ScaleCore run at a time across all
 * instances.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RemotePC;

internal sealed class ReducedFrame : IDisposable
{
    /// <summary>
    /// Shared by every instance, so scaling in different ReducedFrame objects is serialized too.
    /// </summary>
    private static readonly SemaphoreSlim scaleGate = new(1, 1);
    private Bitmap? output;
    /// <summary>
    /// Source range First..Last covered by one output pixel, with the overlap of its first and last
    /// source pixel; inner pixels implicitly weigh the output dimension.
    /// </summary>
    private readonly record struct Axis(int First, int Last, int FirstWeight, int LastWeight);
    private Axis[] columns = Array.Empty<Axis>();
    private Axis[] rows = Array.Empty<Axis>();
    /// <summary>
    /// Weighted byte sums for one output row, one uint per source byte, so index i matches byte i
    /// of a source row.
    /// </summary>
    private uint[] sums = Array.Empty<uint>();
    /// <summary>
    /// Unweighted sums of a band's inner rows, used only when they fit a ushort.
    /// </summary>
    private ushort[] middle = Array.Empty<ushort>();
    private Size sourceSize;
    private long version = -1;
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal Bitmap? Scale(Bitmap source, Size size, long frameVersion)
    {
        // Checked before waiting on the gate, so a repeat call for the same frame and sizes
        // returns the cached bitmap without blocking.
        if (version == frameVersion && sourceSize == source.Size && output is { } cached &&
            cached.Size == size) return output;
        scaleGate.Wait();
        try { return ScaleCore(source, size, frameVersion); }
        finally { scaleGate.Release(); }
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe Bitmap? ScaleCore(Bitmap source, Size size, long frameVersion)
    {
        // Only downscaling of these byte layouts is handled; anything else yields null. The
        // 16777216 pixel cap keeps the horizontal inner sums within uint: at most 255 × 16777216 =
        // 4278190080, under 2^32.
        if (size.Width < 1 || size.Height < 1 || size.Width > source.Width || size.Height > source.Height ||
            source.Width > 8192 || source.Height > 8192 ||
            (long)source.Width * source.Height > 16777216 ||
            source.PixelFormat is not (PixelFormat.Format24bppRgb or PixelFormat.Format32bppRgb or
                PixelFormat.Format32bppArgb or PixelFormat.Format32bppPArgb))
        {
            return null;
        }
        int pixelBytes = Image.GetPixelFormatSize(source.PixelFormat) / 8;
        // A change in either size disposes the old bitmap, including any copy a caller still
        // holds, and rebuilds both axes.
        if (sourceSize != source.Size || output?.Size != size)
        {
            Dispose();
            output = new(size.Width, size.Height, PixelFormat.Format32bppRgb);
            sourceSize = source.Size;
            columns = BuildAxis(source.Width, size.Width);
            rows = BuildAxis(source.Height, size.Height);
        }
        // Rechecked inside the gate: if this frame was scaled while the call waited, the existing
        // result is reused.
        if (version == frameVersion) return output;

        int rowBytes = source.Width * pixelBytes;
        if (sums.Length != rowBytes) { sums = new uint[rowBytes]; middle = new ushort[rowBytes]; }
        BitmapData input = source.LockBits(new(Point.Empty, source.Size), ImageLockMode.ReadOnly, source.PixelFormat);
        try
        {
            BitmapData result = output.LockBits(new(Point.Empty, size), ImageLockMode.WriteOnly,
                output.PixelFormat);
            try
            {
                // Row weights of a band add up to source.Height and column weights to
                // source.Width, so dividing by their product yields the mean.
                double scale = 1.0 / ((long)source.Width * source.Height);
                for (int y = 0; y < size.Height; y++)
                {
                    Axis band = rows[y];
                    // A band with fewer than 256 rows has at most 254 inner rows, and 254 × 255 =
                    // 64770 fits a ushort, so inner rows are summed unweighted and multiplied
                    // once.
                    if (band.Last - band.First < 256)
                    {
                        middle.AsSpan().Clear();
                        for (int inside = band.First + 1; inside < band.Last; inside++)
                            AccumulateWhole(new((void*)((byte*)input.Scan0 + inside * input.Stride),
                                rowBytes), middle);
                        // Combine overwrites every element of sums, so sums needs no clearing on
                        // this path.
                        Combine(middle, sums, (uint)size.Height);
                        Accumulate(new((void*)((byte*)input.Scan0 + band.First * input.Stride), rowBytes),
                            sums, (uint)band.FirstWeight);
                        // When the band is a single source row, it was already added once with
                        // FirstWeight.
                        if (band.Last != band.First)
                            Accumulate(new((void*)((byte*)input.Scan0 + band.Last * input.Stride), rowBytes),
                                sums, (uint)band.LastWeight);
                    }
                    else
                    {
                        sums.AsSpan().Clear();
                        for (int row = band.First; row <= band.Last; row++)
                        {
                            // Inner rows weigh the full output height; only the edge rows use
                            // their partial overlaps.
                            int rowWeight = row == band.First ? band.FirstWeight :
                                row == band.Last ? band.LastWeight : size.Height;
                            Accumulate(new((void*)((byte*)input.Scan0 + row * input.Stride), rowBytes),
                                sums, (uint)rowWeight);
                        }
                    }
                    byte* destination = (byte*)result.Scan0 + y * result.Stride;
                    for (int x = 0; x < size.Width; x++)
                    {
                        Axis span = columns[x];
                        int sourceX = span.First * pixelBytes;
                        // GDI+ keeps pixels as blue, green, red in memory; for 32bpp sources the
                        // fourth byte is skipped.
                        ulong blue = (ulong)sums[sourceX] * (ulong)span.FirstWeight;
                        ulong green = (ulong)sums[sourceX + 1] * (ulong)span.FirstWeight;
                        ulong red = (ulong)sums[sourceX + 2] * (ulong)span.FirstWeight;
                        if (span.Last > span.First)
                        {
                            sourceX = span.Last * pixelBytes;
                            blue += (ulong)sums[sourceX] * (ulong)span.LastWeight;
                            green += (ulong)sums[sourceX + 1] * (ulong)span.LastWeight;
                            red += (ulong)sums[sourceX + 2] * (ulong)span.LastWeight;
                            uint insideBlue = 0, insideGreen = 0, insideRed = 0;
                            for (int inside = span.First + 1; inside < span.Last; inside++)
                            {
                                sourceX = inside * pixelBytes;
                                insideBlue += sums[sourceX];
                                insideGreen += sums[sourceX + 1];
                                insideRed += sums[sourceX + 2];
                            }
                            // Inner columns are summed unweighted in uint and then scaled by the
                            // full column weight in ulong.
                            blue += (ulong)insideBlue * (ulong)size.Width;
                            green += (ulong)insideGreen * (ulong)size.Width;
                            red += (ulong)insideRed * (ulong)size.Width;
                        }
                        // Adding 0.5 before truncation rounds to nearest; the weighted total never
                        // exceeds 255 × W × H, so the byte stays in range.
                        destination[x * 4] = (byte)(blue * scale + 0.5);
                        destination[x * 4 + 1] = (byte)(green * scale + 0.5);
                        destination[x * 4 + 2] = (byte)(red * scale + 0.5);
                        // Alpha is written opaque, since source alpha is not averaged.
                        destination[x * 4 + 3] = 255;
                    }
                }
            }
            finally { output.UnlockBits(result); }
        }
        finally { source.UnlockBits(input); }
        version = frameVersion;
        return output;
    }

    /// <summary>
    /// Works in units where each source pixel spans destination units and each output pixel spans
    /// source units. For source 5 and destination 2, index 0 covers 0..5, giving pixels 0..2 with
    /// first weight 2, inner weight 2, last weight 1; index 1 covers 5..10, giving pixels 2..4 with
    /// weights 1, 2, 2. Each output pixel's weights add up to source.
    /// </summary>
    private static Axis[] BuildAxis(int source, int destination)
    {
        Axis[] spans = new Axis[destination];
        for (int index = 0; index < destination; index++)
        {
            int first = index * source, end = (index + 1) * source;
            int low = first / destination, high = (end - 1) / destination;
            spans[index] = new(low, high,
                Math.Min(end, (low + 1) * destination) - first,
                end - Math.Max(first, high * destination));
        }
        return spans;
    }

    /// <summary>
    /// Adds weight times each byte to the matching uint. The vector path widens one byte vector
    /// into four uint vectors, and a scalar loop finishes the tail bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void Accumulate(
        ReadOnlySpan<byte> input,
        Span<uint> output,
        uint weight)
    {
        int index = 0;
        int bytes = Vector<byte>.Count;
        int words = Vector<uint>.Count;
        Vector<uint> weights = new(weight);
        if (Vector.IsHardwareAccelerated)
        {
            for (; index <= input.Length - bytes; index += bytes)
            {
                Vector.Widen(new Vector<byte>(input.Slice(index, bytes)), out Vector<ushort> wide0,
                    out Vector<ushort> wide1);
                Vector.Widen(wide0, out Vector<uint> values0, out Vector<uint> values1);
                Vector.Widen(wide1, out Vector<uint> values2, out Vector<uint> values3);
                (new Vector<uint>(output.Slice(index, words)) + values0 * weights)
                    .CopyTo(output.Slice(index, words));
                (new Vector<uint>(output.Slice(index + words, words)) + values1 * weights)
                    .CopyTo(output.Slice(index + words, words));
                (new Vector<uint>(output.Slice(index + words * 2, words)) + values2 * weights)
                    .CopyTo(output.Slice(index + words * 2, words));
                (new Vector<uint>(output.Slice(index + words * 3, words)) + values3 * weights)
                    .CopyTo(output.Slice(index + words * 3, words));
            }
        }
        while (index < input.Length)
        {
            ref uint sum = ref output[index];
            sum += input[index] * weight;
            index++;
        }
    }

    /// <summary>
    /// Adds bytes into ushort sums without weighting; callers keep the row count small enough to
    /// avoid wrapping.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void AccumulateWhole(ReadOnlySpan<byte> input, Span<ushort> output)
    {
        int index = 0;
        int bytes = Vector<byte>.Count;
        int halves = Vector<ushort>.Count;
        if (Vector.IsHardwareAccelerated)
        {
            for (; index <= input.Length - bytes; index += bytes)
            {
                Vector.Widen(new Vector<byte>(input.Slice(index, bytes)),
                    out Vector<ushort> low, out Vector<ushort> high);
                (new Vector<ushort>(output.Slice(index, halves)) + low)
                    .CopyTo(output.Slice(index, halves));
                (new Vector<ushort>(output.Slice(index + halves, halves)) + high)
                    .CopyTo(output.Slice(index + halves, halves));
            }
        }
        while (index < input.Length)
        {
            ref ushort sum = ref output[index];
            sum += input[index];
            index++;
        }
    }

    /// <summary>
    /// Writes rather than adds, so output's previous contents do not matter.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void Combine(ReadOnlySpan<ushort> input, Span<uint> output, uint weight)
    {
        int index = 0;
        int halves = Vector<ushort>.Count;
        int words = Vector<uint>.Count;
        Vector<uint> weights = new(weight);
        if (Vector.IsHardwareAccelerated)
        {
            for (; index <= input.Length - halves; index += halves)
            {
                Vector.Widen(new Vector<ushort>(input.Slice(index, halves)),
                    out Vector<uint> low, out Vector<uint> high);
                (low * weights).CopyTo(output.Slice(index, words));
                (high * weights).CopyTo(output.Slice(index + words, words));
            }
        }
        while (index < input.Length)
        {
            output[index] = input[index] * weight;
            index++;
        }
    }

    /// <summary>
    /// Resetting version makes the next call rescale even for the same frame, while the buffers and
    /// axes are kept.
    /// </summary>
    public void Dispose()
    {
        output?.Dispose();
        output = null;
        version = -1;
    }
}
