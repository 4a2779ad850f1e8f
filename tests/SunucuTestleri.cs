using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using ZalraRix.Motor.Ekran;
using ZalraRix.Motor.Giris;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Pano;
using ZalraRix.Motor.Sifreleme;
using ZalraRix.Motor.Tasima;

namespace ZalraRix.Testler;

/// <summary>Yedek sunucuyu (stubs/UzakSunucu) süreç içinde 127.0.0.1'de boş bir kapıda çalıştırır.</summary>
public sealed class UzakSunucuFiksturu : IAsyncLifetime
{
    private WebApplication? _app;
    public SunucuAyari Ayar { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so test runs never collide on a fixed one; Warning
        // keeps server logs out of test output.
        _app = ZalraRix.UzakSunucu.Program.Olustur(
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // After StartAsync the first URL carries the port actually bound, which every client and
        // host in the tests uses.
        Ayar = new SunucuAyari(_app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        // _app stays null if InitializeAsync failed before Olustur returned.
        if (_app is not null) await _app.DisposeAsync();
    }
}

/// <summary>SunucuIstemcisi, HostBaglantisi ve RoleBaglantisi yedek sunucuya karşı (E7, E8).</summary>
public sealed class SunucuTestleri : IClassFixture<UzakSunucuFiksturu>
{
    /// <summary>
    /// Caps each live-server test at 20 seconds, so an event that never fires fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(20);
    private readonly UzakSunucuFiksturu _f;

    public SunucuTestleri(UzakSunucuFiksturu f) => _f = f;

    /// <summary>SunucuHatalari.Metin gibi, iletinin ilk '{' işaretinden "hata" kodunu okur.</summary>
    private static string? Kod(SunucuHatasi e)
        => JsonDocument.Parse(e.Message[e.Message.IndexOf('{')..]).RootElement.GetProperty("hata").GetString();

    private async Task<SunucuIstemcisi> GirisliAsync(string alt, string parola)
    {
        var api = new SunucuIstemcisi(_f.Ayar);
        await api.GirisYapAsync("demo", alt, parola);
        return api;
    }

    [Fact]
    public async Task Giris_jeton_verir_yanlis_parola_kimlik_gecersiz()
    {
        using var api = new SunucuIstemcisi(_f.Ayar);
        var yetkisiz = await Assert.ThrowsAsync<SunucuHatasi>(() => api.AdresDefteriGetirAsync());
        Assert.Equal((401, "yetkisiz"), (yetkisiz.Durum, Kod(yetkisiz)));

        var hata = await Assert.ThrowsAsync<SunucuHatasi>(() => api.GirisYapAsync("demo", "teknisyen", "yanlis"));
        Assert.Equal((401, "kimlik-gecersiz"), (hata.Durum, Kod(hata)));

        var s = await api.GirisYapAsync("demo", "teknisyen", "Demo-Teknisyen-1");
        Assert.NotEmpty(s.Jeton);
        Assert.Equal("Deniz Teknisyen", s.AdSoyad);
        // The token kept from sign-in opens the address book.
        Assert.Equal(50, (await api.AdresDefteriGetirAsync()).Limit.Limit);
    }

    [Fact]
    public async Task Adres_defteri_ekle_degistir_listele_sil()
    {
        using var api = await GirisliAsync("", "Demo-Yonetici-1");
        var grup = await api.AdresGrubuEkleAsync("Müşteriler", 1);
        var kayit = await api.AdresKaydiEkleAsync(new AdresKaydiGirdisi("Muhasebe", "123456789", grup.Id, KayitliParola: "gizli-parola"));
        Assert.True(kayit.ParolaKayitli);
        Assert.False(kayit.Cevrimici);

        // A null password on update keeps the saved one.
        var degisen = await api.AdresKaydiGuncelleAsync(kayit.Id, new AdresKaydiGirdisi("Muhasebe 2", "123456789", grup.Id, "not"));
        Assert.Equal(("Muhasebe 2", "not", true), (degisen.Ad, degisen.Not, degisen.ParolaKayitli));

        var defter = await api.AdresDefteriGetirAsync();
        var g = Assert.Single(defter.Gruplar);
        Assert.Equal(("Müşteriler", 1), (g.Ad, g.Sira));
        Assert.Equal("Muhasebe 2", Assert.Single(g.Kayitlar).Ad);
        // Kullanilan counts address records, one after the single add.
        Assert.Equal(1, defter.Limit.Kullanilan);

        await api.AdresKaydiSilAsync(kayit.Id);
        Assert.Empty((await api.AdresDefteriGetirAsync()).Gruplar.SelectMany(x => x.Kayitlar));
        var yok = await Assert.ThrowsAsync<SunucuHatasi>(() => api.AdresKaydiSilAsync(kayit.Id));
        Assert.Equal(404, yok.Durum);
    }

    /// <summary>Kayıtlı cihaz /host'ta kabul eder; teknisyen bağlanır, iki uç röle üzerinden parolayla doğrulanır ve kare çözülür.</summary>
    [Fact]
    public async Task Kayitli_cihaza_baglanilir_role_uzerinden_kare_gelir()
    {
        using var iptal = new CancellationTokenSource(Sure);
        using var api = await GirisliAsync("teknisyen", "Demo-Teknisyen-1");
        // An empty first field means no setup key, so the device starts unlinked; the id is nine
        // digits with no leading zero.
        var cihaz = await api.KayitOlAsync(new KayitIstegi("", "TEST-PC", "parmak-izi", "1.0.0"));
        Assert.Matches("^[1-9][0-9]{8}$", cihaz.Id);
        Assert.False(cihaz.Eslesmis);

        var giris = new KayitciGirisUygulayici();
        var hostAyar = new HostAyarlari
        {
            Parola = HostParolasi.Olustur("Host-Parola-1", 1000),
            EkranKaynagi = () => new SentetikEkranKaynagi(),
            Pano = new SahtePano(),
            GirisUygulayici = giris,
            PencereKorumasi = null,
        };
        await using var host = new HostBaglantisi(_f.Ayar, cihaz.Id, cihaz.CihazAnahtari, hostAyar, "1.0.0");
        // TrySetResult is used throughout because these events may fire more than once, and a
        // second SetResult would throw.
        var baglandi = new TaskCompletionSource();
        var hazir = new TaskCompletionSource<HostOturumu>();
        BaglantiIstegi? gelen = null;
        // Handlers and KararVer are set before Baslat so an early connect or request is not
        // missed.
        host.Baglandi += () => baglandi.TrySetResult();
        host.OturumHazir += o => hazir.TrySetResult(o);
        host.KararVer = i => { gelen = i; return Task.FromResult(true); };
        host.Baslat();
        // Waiting for Baglandi ensures the host holds /host before the record is added, so
        // Cevrimici reads true.
        await baglandi.Task.WaitAsync(iptal.Token);

        // The address book shows the device online while it holds /host, with its saved password.
        var kayit = await api.AdresKaydiEkleAsync(new AdresKaydiGirdisi("Test PC", cihaz.Id, KayitliParola: "Host-Parola-1"));
        Assert.True((await api.AdresDefteriGetirAsync()).Gruplar.SelectMany(g => g.Kayitlar).Single(k => k.Id == kayit.Id).Cevrimici);

        var s = await api.BaglanAsync(cihaz.Id, iptal.Token, kayit.Id);
        // gelen is set only inside KararVer, so a non-null value here shows that the host's
        // decision ran before BaglanAsync returned.
        Assert.Equal(("Deniz Teknisyen", "demo"), (gelen!.Teknisyen, gelen.Firma));
        Assert.Equal("Host-Parola-1", s.KayitliParola);

        var kanal = await RoleBaglantisi.AcAsync(_f.Ayar, s.OturumId, "viewer", s.Belirtec, iptal.Token);
        // The viewer answers the password prompt with the saved password from the connect
        // response, so both ends check the same value.
        await using var viewer = await ViewerOturumu.BaglanAsync(kanal, _ => Task.FromResult(s.KayitliParola), null, iptal.Token);
        var kare = new TaskCompletionSource();
        viewer.Cozucu.TuvalGuncellendi += _ => kare.TrySetResult();
        viewer.Calistir();
        await kare.Task.WaitAsync(iptal.Token);
        // OturumHazir is awaited only after the first frame, which it must have preceded.
        var oturum = await hazir.Task.WaitAsync(iptal.Token);

        Assert.Equal((640, 360), (viewer.Cozucu.Tuval.Genislik, viewer.Cozucu.Tuval.Yukseklik));
        Assert.Equal(s.OturumId, oturum.Baglanti.OturumId);
        Assert.True(oturum.GonderilenKare > 0);
        await api.OzetGonderAsync(s.OturumId, 0, 0, 1, iptal.Token);
    }

    [Fact]
    public async Task Red_cevrimdisi_ve_lisans_kodu_hata_koduyla_doner()
    {
        using var iptal = new CancellationTokenSource(Sure);
        using var api = await GirisliAsync("teknisyen", "Demo-Teknisyen-1");
        var cihaz = await api.KayitOlAsync(new KayitIstegi("", "RED-PC", "parmak-izi-2"));
        await using var host = new HostBaglantisi(_f.Ayar, cihaz.Id, cihaz.CihazAnahtari,
            new HostAyarlari { Parola = HostParolasi.Olustur("x", 1000), PencereKorumasi = null });
        var baglandi = new TaskCompletionSource();
        host.Baglandi += () => baglandi.TrySetResult();
        // A host that always declines makes BaglanAsync fail with host-reddetti.
        host.KararVer = _ => Task.FromResult(false);
        host.Baslat();
        await baglandi.Task.WaitAsync(iptal.Token);

        var red = await Assert.ThrowsAsync<SunucuHatasi>(() => api.BaglanAsync(cihaz.Id, iptal.Token));
        Assert.Equal("host-reddetti", Kod(red));
        // This id fits the nine-digit form but no host holds it, giving 404 cihaz-cevrimdisi.
        var yok = await Assert.ThrowsAsync<SunucuHatasi>(() => api.BaglanAsync("100000001", iptal.Token));
        Assert.Equal((404, "cihaz-cevrimdisi"), (yok.Durum, Kod(yok)));
        // Licence-code look-ups always refuse.
        var lisans = await Assert.ThrowsAsync<SunucuHatasi>(() => api.LisansCihazlariAsync("ABCD-EFGH", iptal.Token));
        Assert.Equal("lisans-kodu-gecersiz", Kod(lisans));
    }

    [Fact]
    public async Task Kurulum_anahtari_musteriye_baglar_surekli_destek_bunu_ister()
    {
        // No sign-in here: registration and permanent-support calls authenticate with the device
        // id and key.
        using var api = new SunucuIstemcisi(_f.Ayar, null);
        var cihaz = await api.KayitOlAsync(new KayitIstegi("", "PC", "p"));
        // The device was registered without a setup key, so it has no customer link and the server
        // answers 409.
        var bagsiz = await Assert.ThrowsAsync<SunucuHatasi>(() => api.SurekliDestekKurAsync(cihaz.Id, cihaz.CihazAnahtari, null));
        Assert.Equal((409, "musteri-bagi-yok"), (bagsiz.Durum, Kod(bagsiz)));
        var gecersiz = await Assert.ThrowsAsync<SunucuHatasi>(() => api.KayitOlAsync(new KayitIstegi("YOK-0000", "PC", "p")));
        Assert.Equal("kurulum-anahtari-gecersiz", Kod(gecersiz));

        // Registering again with a setup key and the device's own key keeps the id and links the customer.
        var bagli = await api.KayitOlAsync(new KayitIstegi("DEMO-KURULUM-0001", "PC", "p", null, cihaz.CihazAnahtari));
        Assert.Equal((cihaz.Id, true, "musteri-1"), (bagli.Id, bagli.Eslesmis, bagli.MusteriId));
        await api.SurekliDestekKurAsync(bagli.Id, bagli.CihazAnahtari, "Kalici-Parola-1");
        await api.SurekliDestekKapatAsync(bagli.Id, bagli.CihazAnahtari);
    }
}
