/*
 * Reads and writes the Windows clipboard through direct Win32 calls: Unicode text both ways, and
 * the dropped-file list for reading only. Every public operation first opens the clipboard through
 * Ac, which retries because another process may be holding it. The clipboard is then closed in a
 * finally block, so an exception cannot leave it open. Sira exposes the system clipboard sequence
 * number, which changes whenever the clipboard content is replaced.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalraRix.Motor.Pano;

/// <summary>Win32 <c>user32</c>/<c>kernel32</c>/<c>shell32</c> üzerinden pano erişimi — Avalonia/WPF bağımlılığı yok.</summary>
public sealed class WindowsPano : IPanoErisimi
{
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint h);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint f);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint f, nint h);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint f, nuint n);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint h);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(nint h, uint i, StringBuilder? b, uint n);

    /// <summary>
    /// The uint sequence number is widened to long, so values above the int range stay positive.
    /// </summary>
    public long Sira => GetClipboardSequenceNumber();

    private static bool Ac()
    {
        // Up to 10 attempts 10 ms apart, so a busy clipboard makes the caller wait about 100 ms
        // before getting false.
        for (var i = 0; i < 10; i++)
        {
            if (OpenClipboard(0)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    public string? MetniOku()
    {
        // A clipboard that cannot be opened is reported as "no text" rather than as an exception.
        if (!Ac())
            return null;
        try
        {
            var h = GetClipboardData(CF_UNICODETEXT);
            if (h == 0)
                return null;
            // The data handle is movable global memory; locking it yields a pointer to
            // NUL-terminated UTF-16 text, and the unlock in finally runs even if the conversion
            // throws.
            var p = GlobalLock(h);
            try { return Marshal.PtrToStringUni(p); }
            finally { GlobalUnlock(h); }
        }
        finally { CloseClipboard(); }
    }

    public void MetniYaz(string metin)
    {
        if (!Ac())
            return;
        try
        {
            // Emptying the clipboard while it is open is what lets this process place new data on
            // it with SetClipboardData.
            EmptyClipboard();
            // UTF-16 needs 2 bytes per char plus a 2-byte terminator: "abc" gives (3 + 1) * 2 = 8
            // bytes.
            var bayt = (metin.Length + 1) * 2;
            var h = GlobalAlloc(GMEM_MOVEABLE, (nuint)bayt);
            var p = GlobalLock(h);
            Marshal.Copy((metin + "\0").ToCharArray(), 0, p, metin.Length + 1);
            GlobalUnlock(h);
            SetClipboardData(CF_UNICODETEXT, h);
        }
        finally { CloseClipboard(); }
    }

    public string[]? DosyaListesiOku()
    {
        if (!Ac())
            return null;
        try
        {
            var h = GetClipboardData(CF_HDROP);
            if (h == 0)
                return null;
            // Passing index 0xFFFFFFFF makes DragQueryFile return the file count instead of a
            // name.
            var n = DragQueryFile(h, 0xFFFFFFFF, null, 0);
            var liste = new List<string>();
            for (uint i = 0; i < n; i++)
            {
                var sb = new StringBuilder(1024);
                // Each path is read into a buffer of 1024 characters.
                DragQueryFile(h, i, sb, 1024);
                liste.Add(sb.ToString());
            }
            return liste.ToArray();
        }
        finally { CloseClipboard(); }
    }
}
