/*
 * Converts rectangles of a 4-byte-per-pixel buffer to and from JPEG with System.Drawing. Kodla
 * copies the rectangle row by row into a 32bpp bitmap and saves it with the JPEG encoder at the
 * requested quality. Coz loads a JPEG, requires its size to match the rectangle, copies its rows
 * into the canvas and forces alpha to opaque.
 */
namespace ZalraRix.Motor.Ekran;

using System.Drawing;
using System.Drawing.Imaging;
using ZalraRix.Motor.Protokol;

/// <summary>
/// JPEG kodlama/çözme.
/// </summary>
internal static class Jpeg
{
    /// <summary>
    /// Looked up once when the class is first used; First throws if no JPEG encoder is installed.
    /// </summary>
    private static readonly ImageCodecInfo Kodek =
        ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");

    public static byte[] Kodla(byte[] piksel, int stride, int x, int y, int w, int h, int kalite)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        var kilit = bmp.LockBits(new Rectangle(0, 0, w, h),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (int s = 0; s < h; s++)
            {
                // Row start in the source: row y+s times stride, plus 4 bytes per pixel for x.
                int kaynak = (y + s) * stride + x * 4;
                System.Runtime.InteropServices.Marshal.Copy(piksel, kaynak,
                    kilit.Scan0 + s * kilit.Stride, w * 4);
            }
        }
        finally { bmp.UnlockBits(kilit); }

        // Initial capacity is only a guess, for example 64×64/4+512 = 1536 bytes; the stream grows
        // if the JPEG is larger.
        using var bayt = new MemoryStream(w * h / 4 + 512);
        using var parametre = new EncoderParameters(1);
        parametre.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(kalite, 1, 100));
        bmp.Save(bayt, Kodek, parametre);
        return bayt.ToArray();
    }

    /// <summary>JPEG'i tuvalin (x,y) noktasına alfa=opak olarak çizer.</summary>
    public static void Coz(byte[] jpeg, Goruntu tuval, int x, int y, int w, int h)
    {
        using var bayt = new MemoryStream(jpeg);
        using var bmp = new Bitmap(bayt);
        // This check keeps the copy inside the rectangle that Uygula already validated against the
        // canvas.
        if (bmp.Width != w || bmp.Height != h)
            throw new ProtokolHatasi("JPEG boyutu dikdörtgenle uyuşmuyor.");

        var kilit = bmp.LockBits(new Rectangle(0, 0, w, h),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (int s = 0; s < h; s++)
            {
                int hedef = (y + s) * tuval.Stride + x * 4;
                System.Runtime.InteropServices.Marshal.Copy(kilit.Scan0 + s * kilit.Stride,
                    tuval.Piksel, hedef, w * 4);
                // Format32bppRgb does not define the fourth byte, so alpha is set to 255 for each
                // copied pixel.
                for (int p = 0; p < w; p++) tuval.Piksel[hedef + p * 4 + 3] = 255;
            }
        }
        finally { bmp.UnlockBits(kilit); }
    }
}
