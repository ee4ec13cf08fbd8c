/*
 * Protects or unprotects a byte array with Windows DPAPI, using one marshaling path for both
 * directions. The input is copied into unmanaged memory and the API fills an output blob. The
 * result is copied into a new managed array before both native buffers are freed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RemotePC;

internal static class Dpapi
{
    private struct Blob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input,
        string? description,
        nint entropy,
        nint reserved,
        nint prompt,
        int flags,
        out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input,
        nint description,
        nint entropy,
        nint reserved,
        nint prompt,
        int flags,
        out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint ptr);

    public static byte[] Transform(byte[] bytes, bool protect)
    {
        // This unmanaged input buffer is freed in the outer finally, whether the call succeeds or
        // throws.
        Blob input = new() { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = protect
                ? CryptProtectData(ref input, null, 0, 0, 0, 1, out Blob output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            // The last error is read right after the failed call, and SetLastError on the imports
            // keeps it available.
            if (!ok)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                byte[] built = new byte[output.Size];
                Marshal.Copy(output.Data, built, 0, output.Size);
                return built;
            }
            finally
            {
                // DPAPI allocates the output blob, so it must be freed with LocalFree rather than
                // FreeHGlobal.
                LocalFree(output.Data);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
        }
    }
}
