/*
 * Immutable records that carry screen details, BGRA pixel updates for screen regions, mouse and
 * key input, directory entries and file-transfer progress.
 */
namespace ZalraRix.Oturum;

public sealed record EkranBilgisi(int Kimlik, string Ad, int Genislik, int Yukseklik, bool Birincil);

public sealed record DosemeGuncellemesi(int EkranKimlik, int X, int Y, int Genislik, int Yukseklik, byte[] Bgra);

public readonly record struct FareOlayi(double X, double Y, FareDugmesi Dugme, FareEylemi Eylem, int Tekerlek, Modifiye Modifiye);

public readonly record struct TusOlayi(int SanalTus, bool Genisletilmis, bool Basili, Modifiye Modifiye);

public sealed record DosyaOgesi(string Ad, bool Dizin, long Boyut, DateTime? Degisim)
{
    /// <summary>
    /// Directories get empty size text, since only files have a meaningful size.
    /// </summary>
    public string BoyutMetni => Dizin ? "" : Bicim.Bayt(Boyut);

    /// <summary>
    /// A missing timestamp yields empty text rather than null.
    /// </summary>
    public string DegisimMetni => Degisim?.ToString("dd.MM.yyyy HH:mm") ?? "";
}

public sealed record AktarimIlerlemesi(AktarimYonu Yon, string GecerliDosya, long ToplamBayt, long AktarilanBayt, bool Bitti, string Hata);
