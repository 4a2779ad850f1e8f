/*
 * Captures one monitor through GDI. It creates a memory DC and a 32-bit top-down DIB section sized
 * to the monitor. It then blits the monitor's area from the screen DC into the DIB and copies the
 * DIB bits into the target image. Monitors are listed once at construction, so ekranNo indexes
 * that snapshot.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace ZalraRix.Motor.Ekran;

/// <summary>
/// GDI ile seçilen monitörün görüntüsünü kare kare alır.
/// </summary>
public sealed class GdiEkranKaynagi : IEkranKaynagi, IDisposable
{
    public string Ad => "GDI";

    // ------------------------------ P/Invoke
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000; // katmanlı pencereleri de dahil et
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo bi, uint usage, out IntPtr bits, IntPtr sec, uint off);

    /// <summary>
    /// Matches the BITMAPINFOHEADER layout; the fields left at zero include Comp, which means
    /// uncompressed RGB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfo
    {
        public int Size; public int W; public int H; public short Planes; public short Bpp;
        public int Comp; public int SizeImg; public int XPpm; public int YPpm; public int ClrUsed; public int ClrImp;
    }

    /// <summary>
    /// Snapshot taken once; monitors attached or moved later are not reflected.
    /// </summary>
    readonly List<(EkranBilgisiOgesi Ekran, string Aygit)> _liste = Monitorler.Listele();

    public IReadOnlyList<EkranBilgisiOgesi> Ekranlar() => _liste.Select(x => x.Ekran).ToList();

    public bool Yakala(int ekranNo, Goruntu hedef, int bekleMs = 100)
    {
        var ek = _liste[ekranNo].Ekran;
        // The target is resized first, because the copy below fills exactly hedef.Piksel.Length
        // bytes.
        hedef.Ayarla(ek.Genislik, ek.Yukseklik);
        nint ekranDc = GetDC(0);
        nint bellekDc = CreateCompatibleDC(ekranDc);
        try
        {
            BitmapInfo bi = new()
            {
                Size = Marshal.SizeOf<BitmapInfo>(),
                W = ek.Genislik, H = -ek.Yukseklik,      // negatif yükseklik: satırlar yukarıdan aşağı
                Planes = 1, Bpp = 32,
            };
            // A usage value of 0 means DIB_RGB_COLORS; bits receives the address of the section's
            // pixel memory.
            nint dib = CreateDIBSection(ekranDc, ref bi, 0, out nint bits, 0, 0);
            // The finally block still releases both DCs on this early return.
            if (dib == 0) return false;

            // DIB bellek DC'sine seçilince BitBlt doğrudan bits arabelleğine yazar.
            var onceki = SelectObject(bellekDc, dib);
            bool ok = BitBlt(bellekDc, 0, 0, ek.Genislik, ek.Yukseklik, ekranDc,
                             ek.X, ek.Y, SrcCopy | CaptureBlt);
            if (ok) Marshal.Copy(bits, hedef.Piksel, 0, hedef.Piksel.Length);
            // The original bitmap is selected back before the DIB is deleted, because GDI objects
            // should not be deleted while they are selected into a DC.
            SelectObject(bellekDc, onceki);
            DeleteObject(dib);
            return ok;
        }
        finally
        {
            DeleteDC(bellekDc);
            ReleaseDC(0, ekranDc);
        }
    }

    public void Dispose() { }
}
