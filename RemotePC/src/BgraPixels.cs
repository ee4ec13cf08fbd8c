/*
 * Widens one row of 3-byte BGR pixels to 4-byte BGRA with alpha set to 255. An SSSE3 shuffle
 * handles four pixels at a time, and a scalar loop finishes the row or handles all of it without
 * SSSE3.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace RemotePC;

/// <summary>Converts rows of BGR pixels to opaque BGRA.</summary>
internal static class BgraPixels
{
    internal static void FromBgr(ReadOnlySpan<byte> input, Span<byte> output, int width)
    {
        // The checked multiplications throw OverflowException for very large widths; bytes past
        // `width` pixels are never touched.
        if (width < 0 || input.Length < checked(width * 3) || output.Length < checked(width * 4))
            throw new ArgumentException("Invalid pixel row");
        int x = 0;
        if (Ssse3.IsSupported) {
            // Each group of three source bytes moves into a 4-byte slot; the 0x80 entries zero the
            // fourth byte, which the OR with `alpha` then sets to 0xFF.
            var shuffle = Vector128.Create((byte)0, 1, 2, 0x80, 3, 4, 5, 0x80, 6, 7, 8, 0x80, 9, 10, 11, 0x80);
            var alpha = Vector128.AsByte(Vector128.Create(0xFF000000u));
            ref byte source = ref MemoryMarshal.GetReference(input);
            ref byte destination = ref MemoryMarshal.GetReference(output);
            // Each step loads 16 bytes but uses 12, so x + 6 <= width keeps the read inside
            // `input`. Example: width 10 runs x = 0 and 4, then pixels 8 and 9 go to the scalar
            // loop.
            for (; x + 6 <= width; x += 4)
                Vector128.StoreUnsafe(Vector128.BitwiseOr(Ssse3.Shuffle(Vector128.LoadUnsafe(ref source, (uint)(x * 3)), shuffle), alpha),
                    ref destination, (uint)(x * 4));
        }
        for (; x < width; x++) {
            output[x * 4] = input[x * 3];
            output[x * 4 + 1] = input[x * 3 + 1];
            output[x * 4 + 2] = input[x * 3 + 2];
            output[x * 4 + 3] = 255;
        }
    }
}
