/*
 * Synthetic single-display source for tests. Each Yakala paints a gradient background and an 80×60
 * box that moves 7 pixels right and 3 down per frame, wrapping around, so consecutive frames
 * differ in a small area.
 */
namespace ZalraRix.Motor.Ekran;

/// <summary>
/// Testlerin ekran yakalama becerisinden bağımsız ilerleyebilmesi için sahte kaynak:
/// degrade bir arka plan üzerinde her karede kayan bir kutu çizer.
/// </summary>
public sealed class SentetikEkranKaynagi : IEkranKaynagi, IDisposable
{
    private readonly int _g, _y;

    public SentetikEkranKaynagi(int genislik = 640, int yukseklik = 360)
    {
        _g = genislik; _y = yukseklik;
    }

    public string Ad               => "Sentetik";
    public int    KareSayisi       => _kare;
    public IReadOnlyList<EkranBilgisiOgesi> Ekranlar()
        => [new(0, "Sentetik 1", 0, 0, _g, _y, true)];

    private int _kare;

    public bool Yakala(int ekranNo, Goruntu hedef, int bekleMs = 100)
    {
        hedef.Ayarla(_g, _y);
        byte[] p = hedef.Piksel;
        // Math.Max avoids a modulo by zero when the size is no larger than the box; at frame 100
        // with a width of 640, kutuX = 700 % 560 = 140.
        int kutuX = (_kare * 7) % Math.Max(1, _g - 80);
        int kutuY = (_kare * 3) % Math.Max(1, _y - 60);
        for (int y = 0; y < _y; y++)
        {
            for (int x = 0; x < _g; x++)
            {
                // Offsets assume rows of exactly width × 4 bytes.
                int i = (y * _g + x) * 4;
                bool kutu = x >= kutuX && x < kutuX + 80 && y >= kutuY && y < kutuY + 60;
                p[i] = kutu ? (byte)30 : (byte)(x * 255 / _g);
                p[i + 1] = kutu ? (byte)200 : (byte)(y * 255 / _y);
                // The byte cast wraps around, so frame 52 gives 260 → 4; this changes the box's
                // third channel on every frame.
                p[i + 2] = kutu ? (byte)(_kare * 5) : (byte)128;
                p[i + 3] = 255;
            }
        }
        _kare++;
        return true;
    }

    public void Dispose() { }
}
