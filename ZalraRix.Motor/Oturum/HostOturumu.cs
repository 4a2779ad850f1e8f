using System.Collections.Concurrent;
using System.Diagnostics;
using ZalraRix.Motor.Dosya;
using ZalraRix.Motor.Ekran;
using ZalraRix.Motor.Giris;
using ZalraRix.Motor.Pano;
using ZalraRix.Motor.Protokol;
using ZalraRix.Motor.Sifreleme;
using ZalraRix.Motor.Tasima;

namespace ZalraRix.Motor.Oturum;

/// <summary>Host ayarları. Varsayılan olarak pano ve dosya erişimi kapalıdır.</summary>
public sealed class HostAyarlari
{
    /// <summary>Doluysa bağlantı parolayla doğrulanır.</summary>
    public HostParolasi? Parola { get; set; }
    /// <summary>
    /// Remote mouse and keyboard input is applied only while this is true.
    /// </summary>
    public bool GirisIzni { get; set; } = true;
    /// <summary>Pano paylaşımı (iki yönde) açık mı.</summary>
    public bool PanoIzni { get; set; }
    /// <summary>
    /// File reads and writes are off by default and checked on every request.
    /// </summary>
    public bool DosyaOkumaIzni { get; set; }
    public bool DosyaYazmaIzni { get; set; }
    public DosyaYolKurali DosyaKurali { get; set; } = new(null, true);
    public DosyaYazmaKurali YazmaKurali { get; set; } = new(null);
    /// <summary>Parola yokken true ise bağlantı geçerli bir oturum koduyla kurulur.</summary>
    public bool OturumKoduGerekli { get; set; } = true;
    /// <summary>Oturum kodu doğrulamasının tekrar sayısı.</summary>
    public int OturumKoduTuru { get; set; } = ParolaDogrulama.OturumKoduTuru;
    /// <summary>Kodun üretildiği an — arayüz bunu host ekranında gösterir.</summary>
    public Action<OturumKodu>? OturumKoduUretildi { get; set; }
    /// <summary>Başlangıç ekran kalitesi (hatta göre uyarlama da yapılır).</summary>
    public int EkranBaslangicKalitesi { get; set; } = 70;
    public IPencereKorumasi? PencereKorumasi { get; set; } = new WindowsPencereKorumasi(null, true);
    public Func<IEkranKaynagi> EkranKaynagi { get; set; } = EkranKaynagiFabrikasi.Olustur;
    public IGirisUygulayici GirisUygulayici { get; set; } = new SendInputGirisUygulayici();
    public IPanoErisimi Pano { get; set; } = new WindowsPano();
}

/// <summary>Host tarafı: gerçek ekran + giriş.</summary>
public sealed class HostOturumu : OturumTabani
{
    /// <summary>Host'la teknisyen arasındaki karşılıklı doğrulama/anahtar anlaşma süresi.</summary>
    public static TimeSpan DogrulamaZamanAsimi { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>Bu oturumun meta verisi — olaylar buna bakar.</summary>
    public BaglantiBilgisi Baglanti { get; }
    private readonly HostAyarlari _ayar;
    private readonly IGirisUygulayici _giris;
    private readonly IEkranKaynagi _ekran;
    private int _aktifEkran;
    private volatile int _istenenFps;
    private readonly EkranKodlayici _kodlayici = new();
    private readonly HizKaliteUyarlayici _uyarlayici = new();
    /// <summary>
    /// Starting rate until link delay measurements adjust it.
    /// </summary>
    private int _uyarlananFps = 20;
    private long _kare;
    private long _ekranBayt;

    /// <summary>Korumalı giriş uygulayıcısının engellediği olay sayısı.</summary>
    public long EngellenenGiris => (_giris as KorumaliGirisUygulayici)?.Engellenen ?? 0;

    public event Action<BaglantiBilgisi>? BaglantiBasladi;
    public event Action<BaglantiBilgisi, OturumOzeti>? BaglantiBitti;

    /// <summary>Aggregate: oturum boyunca gönderilen kare / ekran baytı.</summary>
    public long GonderilenKare => Interlocked.Read(ref _kare);
    public long GonderilenEkranBayt => Interlocked.Read(ref _ekranBayt);
    public int Kalite => _kodlayici.Kalite;
    public string EkranKaynakAdi => _ekran.Ad;
    public int AktifEkran => _aktifEkran;
    public HostAyarlari Ayar => _ayar;

    protected override bool PanoGonderebilir => _ayar.PanoIzni;
    protected override bool PanoAlabilir => _ayar.PanoIzni;

    private HostOturumu(GuvenliKanal k, HostAyarlari ayar, BaglantiBilgisi bilgi) : base(k, ayar.DosyaKurali, 2, ayar.YazmaKurali)
    {
        _ayar = ayar;
        Baglanti = bilgi;
        PanoErisimi = ayar.Pano;
        // When window protection is configured, every input event passes through the protecting
        // wrapper, which counts what it blocks.
        _giris = ayar.PencereKorumasi is { } koruma ? new KorumaliGirisUygulayici(ayar.GirisUygulayici, koruma) : ayar.GirisUygulayici;
        _ekran = ayar.EkranKaynagi();
        _kodlayici.Kalite = ayar.EkranBaslangicKalitesi;
        // Permissions are read through delegates, so changing the settings during a session
        // applies to later file requests.
        Dosya.Izinler.OkumaSaglayici = () => _ayar.DosyaOkumaIzni;
        Dosya.Izinler.YazmaSaglayici = () => _ayar.DosyaYazmaIzni;
    }

    /// <summary>
    /// El sıkışır; parola yoksa ve kod gerekliyse oturum koduyla, aksi halde parolayla doğrular.
    /// Doğrulanamayan ya da süreyi aşan bağlantı için null döner.
    /// </summary>
    public static async Task<HostOturumu?> BaslatAsync(IByteKanali kanal, HostAyarlari ayar,
        BaglantiBilgisi bilgi, CancellationToken iptal = default, OturumKodu? oturumKodu = null)
    {
        using var sureSiniri = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        sureSiniri.CancelAfter(DogrulamaZamanAsimi);
        var dtoken = sureSiniri.Token;
        GuvenliKanal k;
        try { k = await GuvenliKanal.ElSikisAsync(kanal, KanalRolu.Host, dtoken); }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested) { return null; }
        bool dogrulandi;
        try
        {
            // Session-code authentication applies only when no password is set and a code is
            // required; otherwise the password path runs, including with a null password.
            if (ayar.Parola is null && ayar.OturumKoduGerekli)
            {
                var kod = oturumKodu;
                if (kod is null)
                {
                    // A code is generated only when the caller supplies none, and it is handed to
                    // the UI before verification starts so it can be shown on the host screen.
                    kod = OturumKodu.Uret(null, OturumKodu.VarsayilanHane, null);
                    // A failing UI callback must not abort the handshake.
                    try { ayar.OturumKoduUretildi?.Invoke(kod); } catch { }
                }
                dogrulandi = await ParolaDogrulama.HostKodluDogrulaAsync(k, kod, ayar.OturumKoduTuru, dtoken);
            }
            else
            {
                dogrulandi = await ParolaDogrulama.HostDogrulaAsync(k, ayar.Parola, dtoken);
            }
        }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested) { dogrulandi = false; }
        catch
        {
            await k.DisposeAsync();
            throw;
        }
        if (!dogrulandi)
        {
            // The secure channel is disposed here because no session takes ownership of it on
            // failure.
            await k.DisposeAsync();
            return null;
        }
        return new HostOturumu(k, ayar, bilgi);
    }

    protected override void AltBaslat()
    {
        _ = Task.Run(EkranDongusuAsync);
        _ = Task.Run(async () =>
        {
            // Event handlers run off the caller's thread and their exceptions are swallowed so a
            // faulty subscriber cannot stop the session.
            try { BaglantiBasladi?.Invoke(Baglanti); } catch { }
            await Task.CompletedTask;
        });
        _ = Task.Run(async () =>
        {
            // The ended event fires once the base session's completion yields its summary.
            var ozet = await Tamamlandi;
            try { BaglantiBitti?.Invoke(Baglanti, ozet); } catch { }
        });
    }

    protected override void GecikmeGuncellendi(double ms)
    {
        // Quality and rate change only when the adapter reports a new setting.
        if (_uyarlayici.Ekle(ms)) { _kodlayici.Kalite = _uyarlayici.Kalite; _uyarlananFps = _uyarlayici.AzamiFps; }
    }

    private byte[] EkranBilgisiYuku()
    {
        var ekranlar = _ekran.Ekranlar();
        // Screen count, active index and screen number are written as single bytes, and width and
        // height as 16-bit values.
        var y = new VeriYazici().B((byte)ekranlar.Count).B((byte)_aktifEkran);
        foreach (var e in ekranlar) y.B((byte)e.No).I32(e.X).I32(e.Y).U16(e.Genislik).U16(e.Yukseklik).B(e.Birincil ? (byte)1 : (byte)0).Metin(e.Ad);
        return y.Al();
    }

    private async Task EkranDongusuAsync()
    {
        try
        {
            var goruntu = new Goruntu();
            int sonG = 0, sonY = 0;
            await Kanal.GonderAsync(CerceveTipi.EkranBilgisi, EkranBilgisiYuku(), Iptal);
            var sw = new Stopwatch();
            while (!Iptal.IsCancellationRequested)
            {
                sw.Restart();
                // Etkin hız: istenen hızı uyarlanmış hızla sınırla.
                // Başlarken 20 FPS, hat ölçüldükçe yükselir/düşer.
                var fps = Math.Max(1, (_istenenFps > 0 ? Math.Min(_istenenFps, _uyarlananFps) : _uyarlananFps));
                // The active screen is read once per loop, so a switch arriving mid-frame takes
                // effect on the next capture.
                var ekran = _aktifEkran;
                bool yakaladi;
                try { yakaladi = _ekran.Yakala(ekran, goruntu, 50); }
                catch (InvalidOperationException) { await Task.Delay(200, Iptal); continue; }
                if (yakaladi)
                {
                    // Screen info is resent whenever the captured size changes; the first captured
                    // frame always triggers it because the last size starts at zero.
                    if (goruntu.Genislik != sonG || goruntu.Yukseklik != sonY)
                    {
                        sonG = goruntu.Genislik;
                        sonY = goruntu.Yukseklik;
                        await Kanal.GonderAsync(CerceveTipi.EkranBilgisi, EkranBilgisiYuku(), Iptal);
                    }
                    var kare = _kodlayici.Kodla(goruntu, ekran);
                    if (kare is not null)
                    {
                        await Kanal.GonderAsync(CerceveTipi.EkranCercevesi, kare.Yuk, Iptal);
                        Interlocked.Increment(ref _kare);
                        Interlocked.Add(ref _ekranBayt, kare.Yuk.Length);
                    }
                }
                // With fps clamped to at least 1, the frame budget is 1000/fps ms; at 20 FPS a
                // frame that took 30 ms waits 20 ms more, and a frame over budget starts the next
                // capture at once.
                var bekle = 1000 / fps - (int)sw.ElapsedMilliseconds;
                if (bekle > 0) await Task.Delay(bekle, Iptal);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await BaglantiyiHemenKesAsync("Ekran hatası: " + ex.Message); }
    }

    // Taban oturumun dosya/pano/kontrol çerçevelerini paylaşır; burada host'a özgü olanlar.
    protected override Task OturumaOzelAsync(Cerceve c)
    {
        var y = new VeriOkuyucu(c.Veri);
        switch (c.Tip)
        {
            case CerceveTipi.AkisKomutu:
            {
                var ekran = y.B();
                var bayraklar = y.B();
                var fps = y.B();
                // A screen index beyond the current list, or equal to the active one, is ignored;
                // a real switch forces a key frame and announces the new screen info.
                if (ekran < _ekran.Ekranlar().Count && ekran != _aktifEkran)
                {
                    _aktifEkran = ekran;
                    _kodlayici.AnahtarIste();
                    _ = Kanal.GonderAsync(CerceveTipi.EkranBilgisi, EkranBilgisiYuku(), Iptal);
                }
                // Bit 0x01 of the flags asks for a key frame even without a screen switch.
                if ((bayraklar & 0x01) != 0) _kodlayici.AnahtarIste();
                _istenenFps = Math.Clamp((int)fps, 0, 60);
                break;
            }
            case CerceveTipi.Fare:
                var fare = FareOlayi.Coz(c.Veri);
                // Mouse and keyboard frames are always decoded, even when input is disabled, so a
                // malformed payload still surfaces as a decode error.
                if (_ayar.GirisIzni) _giris.Uygula(fare, _ekran.Ekranlar());
                break;
            case CerceveTipi.Klavye:
                var klavye = KlavyeOlayi.Coz(c.Veri);
                if (_ayar.GirisIzni) _giris.Uygula(klavye);
                break;
            case CerceveTipi.OzelTus:
            {
                var tus = (OzelTus)y.B();
                // Values outside the OzelTus enum are dropped rather than passed to the input
                // applier.
                if (_ayar.GirisIzni && Enum.IsDefined(tus)) _giris.OzelTusUygula(tus);
                break;
            }
            default:
                // Any frame type not handled here or by the base session is a protocol error for
                // the host.
                throw new ProtokolHatasi("Host için beklenmeyen çerçeve: 0x" + ((byte)c.Tip).ToString("X2"));
        }
        return Task.CompletedTask;
    }

    protected override void Temizle()
    {
        try { _ekran.Dispose(); } catch { }
    }
}
