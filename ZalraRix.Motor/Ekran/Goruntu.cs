namespace ZalraRix.Motor.Ekran;

/// <summary>
/// Bir karenin piksel deposu. <see cref="IEkranKaynagi.Yakala"/> hedefin arabelleğini
/// YERİNDE doldurur; boyut değişmedikçe her karede yeni dizi ayrılmaz.
/// </summary>
public sealed class Goruntu
{
    public int Genislik { get; private set; }
    public int Yukseklik { get; private set; }
    /// <summary>
    /// No row padding: 1920 pixels wide gives 7680 bytes per row.
    /// </summary>
    public int Stride => Genislik * 4;

    /// <summary>BGRA32, satırlar yukarıdan aşağı.</summary>
    public byte[] Piksel { get; private set; } = [];

    public Goruntu() { }
    public Goruntu(int g, int y) => Ayarla(g, y);

    /// <summary>Boyut değişmediyse tamponu korur; true dönerse tutarsızdır — anahtar kare iste.</summary>
    public bool Ayarla(int g, int y)
    {
        // The buffer is reallocated, and its content lost, whenever the size changes or the length
        // doesn't match; true tells the caller the pixels are now zero.
        if (g == Genislik && y == Yukseklik && Piksel.Length == g * y * 4) return false;
        Genislik = g; Yukseklik = y; Piksel = new byte[g * y * 4];
        return true;
    }

    public Goruntu Kopya()
    {
        var c = new Goruntu(Genislik, Yukseklik);
        Piksel.CopyTo(c.Piksel, 0);
        return c;
    }
}
