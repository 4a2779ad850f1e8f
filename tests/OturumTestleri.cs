using System.IO;
using ZalraRix.Oturum;

namespace ZalraRix.Testler;

/// <summary>
/// ZalraRix.Oturum: the plain models and math behind the session windows; no WPF type is
/// touched.
/// </summary>
public class OturumTestleri
{
    /// <summary>Records every call; unknown folders list empty, folders in Hatalar fail.</summary>
    private sealed class KayitliAktarici : IDosyaAktarici
    {
        public readonly Dictionary<(Taraf, string), IReadOnlyList<DosyaOgesi>> Klasorler = new();
        public readonly HashSet<string> Hatalar = [];
        public readonly List<string> Kayit = [];
        public AktarimIlerlemesi[] Ilerlemeler = [];
        public TaskCompletionSource? Bekle;
        public event EventHandler<AktarimIlerlemesi>? IlerlemeDegisti;

        public Task<IReadOnlyList<DosyaOgesi>> ListeleAsync(Taraf taraf, string yol, CancellationToken iptal)
        {
            Kayit.Add($"liste {taraf} {yol}");
            return Hatalar.Contains(yol)
                ? Task.FromException<IReadOnlyList<DosyaOgesi>>(new IOException("erişim yok"))
                : Task.FromResult(Klasorler.GetValueOrDefault((taraf, yol)) ?? []);
        }

        public Task GonderAsync(IReadOnlyList<string> yerelYollar, string uzakKlasor, CancellationToken iptal) =>
            Aktar($"gonder {string.Join(",", yerelYollar)} > {uzakKlasor}", iptal);

        public Task AlAsync(IReadOnlyList<string> uzakYollar, string yerelKlasor, CancellationToken iptal) =>
            Aktar($"al {string.Join(",", uzakYollar)} > {yerelKlasor}", iptal);

        private async Task Aktar(string kayit, CancellationToken iptal)
        {
            Kayit.Add(kayit);
            foreach (var i in Ilerlemeler) IlerlemeDegisti?.Invoke(this, i);
            if (Bekle is { } b) await b.Task.WaitAsync(iptal);
        }
    }

    private static readonly DosyaOgesi Dosya = new("a.txt", false, 2048, null);
    private static readonly DosyaOgesi Klasor = new("Alt", true, 0, null);

    private static async Task<(KayitliAktarici, DosyaAktarimModeli)> Kur(string uzakYol)
    {
        var a = new KayitliAktarici();
        a.Klasorler[(Taraf.Yerel, "")] = [new("C:\\", true, 0, null)];
        a.Klasorler[(Taraf.Yerel, "C:\\")] = [new("Belgeler", true, 0, null)];
        a.Klasorler[(Taraf.Yerel, "C:\\Belgeler")] = [Dosya, Klasor];
        var m = new DosyaAktarimModeli(a);
        await m.BaslatAsync();
        await m.Yerel.AcAsync(m.Yerel.Ogeler[0]);
        await m.Yerel.AcAsync(m.Yerel.Ogeler[0]);
        await m.Uzak.GitAsync(uzakYol);
        a.Kayit.Clear();
        return (a, m);
    }

    [Fact]
    public async Task DosyaAktarimi_SecimKarsiPanelinKlasorunaGider_HedefYenilenir()
    {
        var (a, m) = await Kur("D:\\Gelen");
        Assert.Equal("C:\\Belgeler", m.Yerel.Yol);
        Assert.Equal([Dosya, Klasor], m.Yerel.Ogeler);
        var durumlar = new List<string>();
        m.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(m.Durum)) durumlar.Add(m.Durum); };
        a.Ilerlemeler = [new(AktarimYonu.Gonder, "a.txt", 2048, 1024, false, "")];

        // The folder in the selection is left out; only files are sent.
        await m.GonderAsync(m.Yerel.Ogeler);
        Assert.Equal(["gonder C:\\Belgeler\\a.txt > D:\\Gelen", "liste Uzak D:\\Gelen"], a.Kayit);
        Assert.Equal(50, m.Yuzde);
        Assert.Equal([Metinler.GonderYonu + " → a.txt", Metinler.AktarimTamam], durumlar);

        // A drop from the remote pane lands in the local pane's folder.
        a.Kayit.Clear();
        a.Ilerlemeler = [];
        await m.AlYollarAsync(["D:\\Gelen\\b.bin"]);
        Assert.Equal(["al D:\\Gelen\\b.bin > C:\\Belgeler", "liste Yerel C:\\Belgeler"], a.Kayit);
    }

    [Fact]
    public async Task DosyaAktarimi_BosSecimVeEnUstHedefReddedilir()
    {
        var (a, m) = await Kur("");
        await m.GonderAsync([Klasor]);
        Assert.Equal(Metinler.DosyaSecin, m.Durum);
        await m.GonderAsync([Dosya]);
        Assert.Equal(Metinler.HedefKlasorSec, m.Durum);
        await m.AlYollarAsync([]);
        Assert.Equal(Metinler.DosyaSecin, m.Durum);
        Assert.Empty(a.Kayit);
    }

    [Fact]
    public async Task DosyaAktarimi_IptalVeHataDurumaYazilir()
    {
        var (a, m) = await Kur("D:\\");
        a.Bekle = new TaskCompletionSource();
        var gorev = m.GonderYollarAsync(["C:\\x.iso"]);
        m.Iptal();
        await gorev;
        Assert.Equal(Metinler.AktarimIptalEdildi, m.Durum);

        // After a cancel the next transfer runs with a fresh token; an error it reports stays as
        // the status.
        a.Bekle = null;
        a.Ilerlemeler = [new(AktarimYonu.Gonder, "x.iso", 10, 0, true, "disk dolu")];
        await m.GonderYollarAsync(["C:\\x.iso"]);
        Assert.Equal("disk dolu", m.Durum);
        a.Ilerlemeler = [];
        await m.GonderYollarAsync(["C:\\x.iso"]);
        Assert.Equal(Metinler.AktarimTamam, m.Durum);
    }

    [Theory]
    [InlineData("C:\\a\\b", "C:\\a")]
    [InlineData("C:\\a\\", "C:\\")]
    [InlineData("C:\\", "")]
    [InlineData("", "")]
    public async Task DosyaPaneli_YukariUstKlasoreGider(string yol, string beklenen)
    {
        var p = new DosyaPaneliModeli(new KayitliAktarici(), Taraf.Uzak);
        await p.GitAsync(yol);
        await p.YukariAsync();
        Assert.Equal(beklenen, p.Yol);
        Assert.Equal(beklenen.Length == 0 ? Metinler.KokListesi : beklenen, p.YolMetni);
    }

    [Fact]
    public async Task DosyaPaneli_ListelemeHatasiYoluKorurVeHatayiGosterir()
    {
        var a = new KayitliAktarici();
        a.Klasorler[(Taraf.Uzak, "C:\\a")] = [Dosya];
        a.Hatalar.Add("C:\\yok");
        var p = new DosyaPaneliModeli(a, Taraf.Uzak);
        await p.GitAsync("C:\\a");
        await p.AcAsync(Dosya); // a file does not open
        await p.GitAsync("C:\\yok");
        Assert.Equal(("C:\\a", "erişim yok", false), (p.Yol, p.Hata, p.Yukleniyor));
        Assert.Equal([Dosya], p.Ogeler);
        await p.YenileAsync();
        Assert.Null(p.Hata);
        Assert.Equal(["liste Uzak C:\\a", "liste Uzak C:\\yok", "liste Uzak C:\\a"], a.Kayit);
    }

    [Fact]
    public void BaglantiIzni_SureDolunca_ZamanAsimi_IlkYanitKazanir()
    {
        var m = new BaglantiIzniModeli("Ali", 2, "12345678");
        var tamam = 0;
        m.Tamamlandi += (_, _) => tamam++;
        Assert.Equal("1234 5678", m.KodMetni);
        m.Tik();
        Assert.Equal((false, 0.5), (m.Bitti, m.Oran));
        m.Tik();
        m.IzinVer();
        Assert.Equal((IzinSonucu.ZamanAsimi, false, 1), (m.Sonuc, m.Izinli, tamam));

        var r = new BaglantiIzniModeli("Ali");
        r.Reddet();
        r.IzinVer();
        r.Tik();
        Assert.Equal((IzinSonucu.Reddedildi, 30, false), (r.Sonuc, r.KalanSaniye, r.KodVar));
    }

    [Fact]
    public void BaglantiGostergesi_SureBaslangictanSayilir_KesBirKez()
    {
        var m = new BaglantiGostergesiModeli("Ali", new DateTime(2025, 1, 1, 10, 0, 0));
        var kes = 0;
        m.KesIstendi += (_, _) => kes++;
        m.Tik(new DateTime(2025, 1, 1, 11, 2, 3));
        Assert.Equal("01:02:03", m.SureMetni);
        m.Kes();
        m.Kes();
        Assert.Equal((1, false), (kes, m.BaglantiAktif));
    }

    [Theory]
    [InlineData("123 456-7890 12", "1234567890", true)]
    [InlineData("12345", "12345", false)]
    [InlineData("１２３４５６", "", false)]
    public void OturumKodu_GirdidenRakamlarAlinir(string girdi, string kod, bool gecerli)
    {
        var m = new OturumKoduGirisModeli { Girdi = girdi };
        Assert.Equal((kod, gecerli), (m.Kod, m.Gecerli));
    }

    [Fact]
    public void FizikselGiris_SonBasmaElleVeSureIcindeOlmali()
    {
        long saat = 0;
        var d = new FizikselGirisDenetcisi(() => saat, 1000);
        Assert.False(d.SonGirisFizikselMi());
        d.BasmaKaydet(enjekte: false);
        saat = 1000;
        Assert.True(d.SonGirisFizikselMi());
        saat = 1001;
        Assert.False(d.SonGirisFizikselMi());
        d.BasmaKaydet(enjekte: true);
        Assert.False(d.SonGirisFizikselMi());
    }

    [Theory]
    [InlineData(10, 10, 20, 20, true, 10, 10, 20, 20, 0, 0)]
    [InlineData(-5, -8, 20, 20, true, 0, 0, 15, 12, 5, 8)]
    [InlineData(90, 95, 20, 20, true, 90, 95, 10, 5, 0, 0)]
    [InlineData(100, 0, 10, 10, false, 0, 0, 0, 0, 0, 0)]
    public void Doseme_EkranaKirpilir(int x, int y, int w, int h, bool gorunur,
        int hx, int hy, int hw, int hh, int kx, int ky)
    {
        Assert.Equal(gorunur, DosemeMatematigi.Kirp(x, y, w, h, 100, 100, out var hedef, out var kaynak));
        if (gorunur) Assert.Equal(((hx, hy, hw, hh), (kx, ky)), (hedef, kaynak));
    }

    [Theory]
    [InlineData(100, 100, 200, 100, 100, 100)]
    [InlineData(900, 750, 200, 100, 800, 700)]
    [InlineData(-50, -20, 200, 100, 0, 0)]
    [InlineData(100, 100, 1200, 900, 0, 0)]
    public void PencereKonumu_CalismaAlaniIcindeKalir(double x, double y, double w, double h, double bx, double by)
    {
        var sonuc = PencereKonumKurali.IcerideTut(new(x, y, w, h), new(0, 0, 1000, 800));
        Assert.Equal((bx, by), sonuc);
    }

    [Fact]
    public void Olcek_SigdirOrtalar_Yuzde100SolUsteYaslanir_GirisEslenir()
    {
        var y = OlcekMatematigi.Hesapla(1920, 1080, 960, 600, OlcekModu.Sigdir);
        Assert.Equal(new Yerlesim(0.5, 0, 30, 960, 540), y);
        Assert.Equal(new Yerlesim(1, 0, 0, 1920, 1080),
            OlcekMatematigi.Hesapla(1920, 1080, 960, 600, OlcekModu.Yuzde100));
        Assert.True(OlcekMatematigi.Normalize(y, 480, 300, out var nx, out var ny));
        Assert.Equal((0.5, 0.5), (nx, ny));
        Assert.False(OlcekMatematigi.Normalize(y, 480, 10, out _, out ny));
        Assert.Equal(0, ny);
        Assert.Equal((1919, 1079), OlcekMatematigi.EkranPikseli(1, 1, 1920, 1080));
    }

    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1,5 KB")]
    [InlineData(5L * 1024 * 1024 * 1024, "5 GB")]
    public void Bicim_Bayt(long bayt, string beklenen) => Assert.Equal(beklenen, Bicim.Bayt(bayt));

    [Theory]
    [InlineData(65, "00:01:05")]
    [InlineData(26 * 3600 + 189, "26:03:09")]
    [InlineData(-5, "-00:00:05")]
    public void Bicim_OturumSuresi(int saniye, string beklenen) =>
        Assert.Equal(beklenen, Bicim.OturumSuresi(TimeSpan.FromSeconds(saniye)));
}
