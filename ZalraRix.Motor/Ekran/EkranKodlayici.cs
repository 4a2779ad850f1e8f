/*
 * Turns a stream of captured frames into compact payloads and back, and tunes quality and frame
 * rate from round-trip time. EkranKodlayici compares each frame with its stored previous frame in
 * tiles and merges changed tiles in a row into rectangles. It JPEG-encodes those rectangles in
 * parallel and writes a header followed by one record per rectangle. EkranCozucu reads that same
 * layout, checks it, and paints the rectangles onto a canvas that persists between calls, so
 * payloads must be applied in order. HizKaliteUyarlayici smooths round-trip samples and moves
 * between fixed quality and frame-rate steps only after several samples agree.
 */
namespace ZalraRix.Motor.Ekran;

using System.Buffers.Binary;
using System.Drawing;
using ZalraRix.Motor.Protokol;

/// <summary>
/// Sürekli yakalanan kareleri dikdörtgen çerçevelerine çevirir. Değişmeyen karede
/// boş (bayt bile olmayan) sonuç döner — kare gönderilmez.
/// </summary>
public sealed class EkranKodlayici
{
    /// <summary>Değişim ızgarası hücresi (piksel). Küçük değer = hassas ama çok dikdörtgen.</summary>
    public int DosemeBoyu { get; set; } = 64;

    /// <summary>
    /// JPEG quality passed to Jpeg.Kodla, which clamps it to the range 1–100.
    /// </summary>
    public int Kalite { get; set; } = 70;

    /// <summary>Kaç karede bir tüm tuval gönderilsin (yakınsama/yeniden bağlanma için).</summary>
    public int AnahtarPeriyodu { get; set; } = 300;

    /// <summary>Dosemelerin %60'ından fazlası değiştiyse tek tam çerçeve daha ucuz.</summary>
    public double TamKareOrani { get; set; } = 0.6;

    /// <summary>
    /// Copy of the last encoded frame; null means the next call must produce a key frame.
    /// </summary>
    private Goruntu? _onceki;
    /// <summary>
    /// Sequence number written into each emitted payload; calls that return null do not advance it.
    /// </summary>
    private uint _kare;
    /// <summary>
    /// Calls since the last key frame; it also counts calls that end up returning null.
    /// </summary>
    private int _anahtarSayaci;

    /// <summary>
    /// Clearing the stored frame makes the next Kodla take the key-frame path and store a fresh
    /// copy.
    /// </summary>
    public void AnahtarIste() => _onceki = null;

    public KodlananKare? Kodla(Goruntu g, int ekranNo = 0)
    {
        int dosemeBoyu = DosemeBoyu;
        int genislik = g.Genislik, yukseklik = g.Yukseklik, stride = g.Stride;
        // Short-circuit evaluation means the period counter only advances when no other key
        // condition holds; with a period of 300, the 300th call after a key frame is sent in full
        // even if nothing changed.
        bool anahtar = _onceki is null || _onceki.Genislik != genislik || _onceki.Yukseklik != yukseklik ||
                       (AnahtarPeriyodu > 0 && ++_anahtarSayaci >= AnahtarPeriyodu);

        // Ceiling division; for 1920×1080 with 64-pixel tiles this gives 30×17 tiles, and the last
        // tile row is only 56 pixels tall.
        int dosemeX = (genislik + dosemeBoyu - 1) / dosemeBoyu;
        int dosemeY = (yukseklik + dosemeBoyu - 1) / dosemeBoyu;
        var degisen = new bool[dosemeX * dosemeY];
        int degisenSayi = 0;

        if (anahtar)
        {
            Array.Fill(degisen, true);
            degisenSayi = degisen.Length;
        }
        else
        {
            byte[] onceki = _onceki!.Piksel, yeni = g.Piksel;
            for (int dy = 0; dy < dosemeY; dy++)
                for (int dx = 0; dx < dosemeX; dx++)
                {
                    int px = dx * dosemeBoyu, py = dy * dosemeBoyu;
                    // Edge tiles are clipped to the image so the byte spans below stay inside the
                    // row.
                    int pw = Math.Min(dosemeBoyu, genislik - px);
                    int ph = Math.Min(dosemeBoyu, yukseklik - py);
                    bool fark = false;
                    // Rows are compared as spans of 4-byte pixels, and the loop stops at the first
                    // row that differs.
                    for (int s = 0; s < ph && !fark; s++)
                    {
                        int kaynak = (py + s) * stride + px * 4;
                        fark = !yeni.AsSpan(kaynak, pw * 4).SequenceEqual(onceki.AsSpan(kaynak, pw * 4));
                    }
                    if (!fark) continue;
                    degisen[dy * dosemeX + dx] = true;
                    degisenSayi++;
                }

            // A frame with no changes sends nothing and leaves the stored frame and sequence
            // number as they were.
            if (degisenSayi == 0) return null;
            // With 510 tiles and a ratio of 0.6, 307 changed tiles turn this into a key frame
            // covering the whole canvas.
            if (degisenSayi > degisen.Length * TamKareOrani)
            {
                anahtar = true;
                Array.Fill(degisen, true);
                degisenSayi = degisen.Length;
            }
        }

        // Bir satırdaki ardışık değişen dosemeleri tek dikdörtgende birleştir.
        var dortgenler = new List<(int X, int Y, int W, int H)>();
        // A key frame produces one rectangle per tile row, so a 1080-pixel-tall frame gives 17
        // rectangles.
        for (int dy = 0; dy < dosemeY; dy++)
        {
            int dx = 0;
            while (dx < dosemeX)
            {
                if (!degisen[dy * dosemeX + dx]) { dx++; continue; }
                int bas = dx;
                while (dx < dosemeX && degisen[dy * dosemeX + dx]) dx++;
                int x = bas * dosemeBoyu, y = dy * dosemeBoyu;
                // The run's right edge is clipped to the image: with a width of 1900, a run over
                // tiles 28–29 gives x=1792 and w=min(1920,1900)−1792=108.
                int w = Math.Min(dx * dosemeBoyu, genislik) - x;
                int h = Math.Min(dosemeBoyu, yukseklik - y);
                dortgenler.Add((x, y, w, h));
            }
        }

        // Bağımsız JPEG'ler; paralel kodla.
        var jpegler = new byte[dortgenler.Count][];
        int kalite = Kalite;
        byte[] piksel = g.Piksel;
        // Each JPEG is written to its own array slot, so the output order matches the rectangle
        // list even though encoding runs in parallel.
        Parallel.For(0, dortgenler.Count, i =>
        {
            var (x, y, w, h) = dortgenler[i];
            jpegler[i] = Jpeg.Kodla(piksel, stride, x, y, w, h, kalite);
        });

        // Header layout: screen byte, flag byte (1 = key), u32 sequence, u16 width, u16 height,
        // u16 rectangle count.
        var yazici = new VeriYazici()
            .B((byte)ekranNo).B(anahtar ? (byte)1 : (byte)0).U32(_kare++)
            .U16(genislik).U16(yukseklik).U16(dortgenler.Count);
        int degisenPiksel = 0;
        for (int i = 0; i < dortgenler.Count; i++)
        {
            var (x, y, w, h) = dortgenler[i];
            // Each rectangle record is x, y, w, h as u16, then the JPEG length as u32, then the
            // JPEG bytes; EkranCozucu.Uygula reads them in this order.
            yazici.U16(x).U16(y).U16(w).U16(h).U32((uint)jpegler[i].Length).Bayt(jpegler[i]);
            degisenPiksel += w * h;
        }

        // A new stored frame is created on the first call or after a size change; otherwise the
        // pixels are copied into the existing stored buffer.
        if (_onceki is null || _onceki.Genislik != genislik || _onceki.Yukseklik != yukseklik)
            _onceki = g.Kopya();
        else
            piksel.CopyTo(_onceki.Piksel, 0);

        // The reset also covers frames that were promoted to key by the change ratio.
        if (anahtar) _anahtarSayaci = 0;
        return new KodlananKare
        {
            Yuk = yazici.Al(),
            Anahtar = anahtar,
            DortgenSayisi = dortgenler.Count,
            DegisenPiksel = degisenPiksel,
        };
    }
}

/// <summary>
/// Dikdörtgen çerçevelerini çözüp bir İstemci-tarafı tuvaline uygular. Tuval boyutu
/// ilk kareden önce bilinmez; kodlayıcı ilk kareyi anahtar gönderdiği için doğal.
/// </summary>
public sealed class EkranCozucu
{
    /// <summary>
    /// Canvas that accumulates rectangles across calls; delta frames only overwrite the areas they
    /// carry.
    /// </summary>
    public Goruntu Tuval { get; } = new();

    /// <summary>Tuval güncellendiği çağrıya denk gelen değişim dikdörtgenleri.</summary>
    public event Action<IReadOnlyList<Rectangle>>? TuvalGuncellendi;
    public event Action<int, int>? BoyutDegisti;

    public int EkranNo { get; private set; }
    public uint SonKare { get; private set; }

    /// <summary>
    /// The header and every rectangle record are parsed and bounds-checked before the canvas is
    /// resized or drawn on; any violation throws ProtokolHatasi.
    /// </summary>
    public IReadOnlyList<Rectangle> Uygula(byte[] yuk)
    {
        var okuyucu = new VeriOkuyucu(yuk);
        int ekranNo = okuyucu.B();
        int bayrak = okuyucu.B();
        uint kare = okuyucu.U32();
        int genislik = okuyucu.U16(), yukseklik = okuyucu.U16();
        int sayi = okuyucu.U16();
        if (genislik == 0 || yukseklik == 0 || genislik > 16384 || yukseklik > 16384)
            throw new ProtokolHatasi("Ekran boyutu geçersiz.");

        var parcalar = new List<(int X, int Y, int W, int H, byte[] Jpeg)>(sayi);
        for (int i = 0; i < sayi; i++)
        {
            int x = okuyucu.U16(), y = okuyucu.U16(), w = okuyucu.U16(), h = okuyucu.U16();
            // A length above int.MaxValue becomes negative here, and the check below rejects it.
            int uzunluk = unchecked((int)okuyucu.U32());
            // Each coordinate is a u16, so x + w is at most 131070 and cannot overflow an int.
            if (w == 0 || h == 0 || x + w > genislik || y + h > yukseklik)
                throw new ProtokolHatasi("Dikdörtgen tuval dışında.");
            if (uzunluk < 0 || uzunluk > okuyucu.Kalan)
                throw new ProtokolHatasi("JPEG uzunluğu geçersiz.");
            parcalar.Add((x, y, w, h, okuyucu.Bayt(uzunluk)));
        }
        // The payload must be consumed exactly, so trailing bytes are an error.
        if (okuyucu.Kalan != 0) throw new ProtokolHatasi("Ekran çerçevesinde fazla veri.");

        bool boyutDegisti = Tuval.Ayarla(genislik, yukseklik);
        bool anahtar = (bayrak & 1) != 0;
        // A size change must come with a key frame, because a delta would leave most of the
        // resized canvas undrawn.
        if (boyutDegisti && !anahtar)
            throw new ProtokolHatasi("Boyut değişti ama anahtar kare gelmedi.");

        var t = Tuval;
        // Each part decodes its own rectangle into the shared canvas in parallel.
        Parallel.For(0, parcalar.Count, i =>
        {
            var (x, y, w, h, j) = parcalar[i];
            Jpeg.Coz(j, t, x, y, w, h);
        });
        // The screen number and frame number are updated only after every part has decoded.
        EkranNo = ekranNo;
        SonKare = kare;
        var dortgenler = parcalar.Select(p => new Rectangle(p.X, p.Y, p.W, p.H)).ToList();
        // Listeners get the new size before the update event for the same payload.
        if (boyutDegisti) BoyutDegisti?.Invoke(genislik, yukseklik);
        TuvalGuncellendi?.Invoke(dortgenler);
        return dortgenler;
    }
}

/// <summary>
/// Gecikmeye göre kaliteyi ve kare hızını basamaklar arasında uyarlar; yanlış
/// tahminden kaçınmak için karar anında değil, yerleşerek verilir.
/// </summary>
public sealed class HizKaliteUyarlayici
{
    /// <summary>
    /// Each step's RttMs is an exclusive upper bound on the smoothed round-trip time; the last step
    /// takes every value that remains.
    /// </summary>
    private static readonly (double RttMs, int Kalite, int Fps)[] Basamaklar =
    [
        (60, 80, 30), (150, 70, 20), (300, 55, 12), (600, 40, 8), (double.MaxValue, 30, 5),
    ];

    /// <summary>
    /// −1 marks that no sample has arrived yet, so the first sample is used as the average
    /// directly.
    /// </summary>
    private double _ort = -1;
    /// <summary>
    /// Starts at step 1 (quality 70, 20 fps); _aday is the step currently being voted for and
    /// _sayac counts consecutive votes for it.
    /// </summary>
    private int _seviye = 1, _sayac, _aday = 1;

    public int Kalite => Basamaklar[_seviye].Kalite;
    public int AzamiFps => Basamaklar[_seviye].Fps;

    public bool Ekle(double rttMs)
    {
        // Exponential average with weight 0.3: an average of 100 and a sample of 400 give
        // 70+120=190.
        _ort = _ort < 0 ? rttMs : _ort * 0.7 + rttMs * 0.3;
        // The first step whose bound exceeds the average; an average of 190 picks index 2 (quality
        // 55, 12 fps).
        int hedef = Array.FindIndex(Basamaklar, b => _ort < b.RttMs);
        if (hedef == _seviye) { _sayac = 0; return false; }
        if (hedef != _aday) { _aday = hedef; _sayac = 0; }
        // Moving to a slower step needs 2 consecutive agreeing samples, and moving to a faster one
        // needs 4; true tells the caller to re-read Kalite and AzamiFps.
        if (++_sayac < (hedef > _seviye ? 2 : 4)) return false;
        _seviye = hedef; _sayac = 0;
        return true;
    }
}
