/*
 * Places text on the Windows clipboard of the host, only while the calling thread is on the
 * desktop named "Default". Set validates the text, checks the desktop, opens the clipboard with a
 * short retry, empties it, then stores two zero-valued directive formats and finally the text
 * through Put. Every failure reaches the caller as a PasteUnavailableException, and the clipboard
 * and helper window are released in all cases.
 */
namespace RemotePC;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class PasteUnavailableException(string message) : InvalidOperationException(message);

/// <summary>Puts text on the host's Windows clipboard, kept out of clipboard history and cloud sync.</summary>
internal static class ClipboardText
{
    /// <summary>
    /// At the limit the text takes 16386 bytes: 8192 UTF-16 characters plus the two-byte
    /// terminator.
    /// </summary>
    internal const int MaxLength = 8192;
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint ex, string cls, string title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string format);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint size);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);

    // Text is only placed while this thread is on the interactive "Default" desktop,
    // never on the login or UAC desktop.
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern nint GetThreadDesktop(uint id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(nint obj, int index,
        StringBuilder text, int length, out int needed);

    internal static void Validate(string text)
    {
        // An embedded NUL is refused because the stored text ends at the first NUL, which would
        // cut it short.
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength || text.Contains('\0'))
            throw new ArgumentException(L.T("Textul trebuie să conțină între 1 și 8192 de caractere, fără caractere NUL."));
    }

    internal static void Set(string text)
    {
        Validate(text);
        var name = new StringBuilder(256);
        // The buffer holds 256 characters, which is the 512 bytes passed as the length; if the
        // name cannot be read, pasting is refused.
        if (!GetUserObjectInformation(GetThreadDesktop(GetCurrentThreadId()), 2, name, 512, out _)
            || name.ToString() != "Default")
            throw new PasteUnavailableException(L.T("Lipirea textului nu este disponibilă pe ecranul de login sau UAC. Folosește tastatura pentru acel ecran."));
        // A window exists only to own the clipboard while it is open; the finally block destroys
        // it.
        var owner = CreateWindowEx(0, "STATIC", "", 0, 0, 0, 0, 0, -3, 0, 0, 0);
        if (owner == 0) throw new PasteUnavailableException(L.T("Nu pot pregăti clipboardul gazdei."));
        var opened = false;
        try
        {
            // Five attempts with a 20 ms sleep after each failure, about 100 ms before giving up.
            for (var tries = 0; tries < 5 && !(opened = OpenClipboard(owner)); tries++)
                Thread.Sleep(20);
            if (!opened)
                throw new PasteUnavailableException(L.T("Clipboardul gazdei este ocupat. Încearcă din nou."));
            if (!EmptyClipboard()) throw new Win32Exception();

            // Exclude the text from clipboard history and cloud sync before the text format.
            foreach (var directive in new[] { "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard" })
            {
                var format = RegisterClipboardFormat(directive);
                if (format == 0) throw new Win32Exception();
                // Each directive gets a four-byte zero value.
                Put(format, new byte[4]);
            }
            // The terminator is appended for the clipboard, and the byte copy is cleared after
            // use, whether Put succeeds or throws.
            var bytes = Encoding.Unicode.GetBytes(text + "\0");
            try { Put(13, bytes); }
            finally { Array.Clear(bytes); }
        }
        catch (PasteUnavailableException) { throw; }
        catch
        {
            throw new PasteUnavailableException(L.T("Windows nu a permis actualizarea clipboardului gazdei."));
        }
        finally
        {
            // Only a clipboard that was actually opened is closed.
            if (opened) CloseClipboard();
            DestroyWindow(owner);
        }
    }

    private static void Put(uint format, byte[] bytes)
    {
        var memory = GlobalAlloc(0x0042, (nuint)bytes.Length); // GMEM_MOVEABLE | GMEM_ZEROINIT
        if (memory == 0) throw new OutOfMemoryException();
        try
        {
            var locked = GlobalLock(memory);
            if (locked == 0) throw new Win32Exception();
            try { Marshal.Copy(bytes, 0, locked, bytes.Length); }
            finally { GlobalUnlock(memory); }
            if (SetClipboardData(format, memory) == 0) throw new Win32Exception();
            // Zeroing memory keeps the finally block from freeing a block the clipboard now holds;
            // on any earlier failure it is freed.
            memory = 0; // Ownership moved from RemotePC to Windows Clipboard.
        }
        finally { if (memory != 0) GlobalFree(memory); }
    }
}
