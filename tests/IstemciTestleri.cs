using System.IO;
using System.Net.Http;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sahte;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.ViewModels;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

namespace ZalraRix.Testler;

/// <summary>
/// ZalraRix.Istemci: the client's start helpers, its command-line jobs and service layer,
/// through its non-WPF classes; server calls go to the stand-in server on 127.0.0.1.
/// </summary>
public sealed class IstemciTestleri : IClassFixture<UzakSunucuFiksturu>
{
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(20);
    private static readonly DosyaGunlugu Gunluk = new(Path.Combine(Path.GetTempPath(), "zalrarix-test-gunluk"), "istemci");
    private readonly UzakSunucuFiksturu _f;

    public IstemciTestleri(UzakSunucuFiksturu f) => _f = f;

    [Theory]
    [InlineData("zalrarix://baglan/123456789", "123456789")]
    [InlineData("ZALRARIX://Baglan/123456789/", "123456789")]
    [InlineData("zalrarix://baglan/12345678", null)]
    [InlineData("zalrarix://baglan/12345678a", null)]
    [InlineData("zalrarix://sil/123456789", null)]
    [InlineData("https://baglan/123456789", null)]
    public void OrbitUri_yalniz_gecerli_baglan_adresinden_id_cikarir(string adres, string? beklenen)
    {
        Assert.Equal(beklenen, OrbitUri.IdCikar(adres));
        Assert.Equal(adres.StartsWith("zalrarix", StringComparison.OrdinalIgnoreCase), OrbitUri.UriArgumaniMi(adres));
    }

    [Fact]
    public async Task TekOrnek_ikinci_ornegin_komutunu_ilkine_iletir()
    {
        var ad = "zalrarix-test-" + Guid.NewGuid().ToString("N");
        using var ilk = new TekOrnek(ad);
        using var ikinci = new TekOrnek(ad);
        Assert.True(ilk.Ilk);
        Assert.False(ikinci.Ilk);
        var gelen = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        ilk.KomutAlindi += k => gelen.TrySetResult(k);
        ilk.Dinle();
        ikinci.Gonder("baglan 123456789");
        Assert.Equal("baglan 123456789", await gelen.Task.WaitAsync(Sure));
    }

    [Fact]
    public async Task KurulumKayit_anahtarla_kaydeder_bilinmeyen_anahtar_3_doner()
    {
        var dosya = Path.Combine(Path.GetTempPath(), "zalrarix-test-" + Guid.NewGuid().ToString("N"), "cihaz.json");
        var depo = new CihazDeposu(dosya);
        Assert.Equal(3, await CihazKayitci.KurulumKayitAsync("BILINMEYEN-ANAHTAR", _f.Ayar.Taban, depo, Gunluk));
        Assert.False(File.Exists(dosya));

        var kod = await CihazKayitci.KurulumKayitAsync("DEMO-KURULUM-0001", _f.Ayar.Taban, depo, Gunluk);
        // The identity is kept under DPAPI; without it (not Windows) the store, reached only after the
        // server registered the device, fails to save: exit code 4.
        if (!OperatingSystem.IsWindows()) { Assert.Equal(4, kod); Assert.True(Directory.Exists(Path.GetDirectoryName(dosya))); return; }
        Assert.Equal(0, kod);
        var kimlik = depo.Yukle()!;
        Assert.Matches("^[0-9]{9}$", kimlik.Id);
        Assert.Equal(_f.Ayar.Taban, kimlik.Sunucu);
    }

    [Fact]
    public async Task Guncelleyici_ayni_surumde_guncelleme_yok_yenisinde_ozet_tutmazsa_reddeder()
    {
        using var api = new SunucuIstemcisi(_f.Ayar);
        var hazir = Path.Combine(Path.GetTempPath(), "zalrarix-test-" + Guid.NewGuid().ToString("N"));
        Guncelleyici Uret(string mevcut) =>
            new(api.SurumGetirAsync, new HttpClient(), hazir, mevcut, _f.Ayar.Taban, Gunluk);

        // The stand-in offers 1.0.0, this build's own version.
        var ayni = await Uret(CihazKayitci.Surum).KontrolAsync();
        Assert.False(ayni.Var);
        Assert.Null(ayni.Bilgi);

        var eski = Uret("0.9.0");
        var kontrol = await eski.KontrolAsync();
        Assert.True(kontrol.Var);
        Assert.Equal("1.0.0", kontrol.Bilgi!.Surum);
        // Its listed digest is that of an empty file; a file with other bytes from the same server
        // must fail the check and be removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            eski.IndirDogrulaAsync(kontrol.Bilgi with { IndirmeAdresi = "api/surum" }));
        Assert.Empty(Directory.GetFiles(hazir));
    }

    [Fact]
    public async Task Cikis_ve_baska_hesapla_giris_onceki_hesabin_gruplarini_kullanmaz()
    {
        using var sunucu = new GercekSunucuIstemcisi(() => new SunucuIstemcisi(_f.Ayar), Gunluk, TimeSpan.Zero);
        var cihaz = new CihazKaydi { Id = "555000111", Ad = "Kasa", Tur = GrupTuru.Firma, Grup = "Ortak Firma" };
        Assert.True((await sunucu.GirisYapAsync("demo", "teknisyen", "Demo-Teknisyen-1")).Basarili);
        await sunucu.CihazEkleAsync(cihaz, null);
        await sunucu.CikisYapAsync();
        Assert.True((await sunucu.GirisYapAsync("demo", "", "Demo-Yonetici-1")).Basarili);
        Assert.Equal("Ortak Firma", (await sunucu.CihazEkleAsync(cihaz, null)).Grup);
    }

    [Fact]
    public async Task SurekliDestek_acilir_ve_kapanir()
    {
        var ayar = new BellekAyarDeposu();
        var baglanti = new SahteBaglantiYoneticisi();
        var sunucu = new SahteSurekliDestekSunucusu();
        var pencere = new KayitliPencere();
        var hizmet = new SurekliDestekHizmeti(ayar, baglanti, pencere, sunucu);

        Assert.True(await hizmet.AcAsync());
        var a = ayar.AyarlariYukle();
        Assert.True(hizmet.Acik && a.GozetimsizErisim && a.HizmetOlarakCalis && baglanti.Gozetimsiz);
        // The same fresh password goes to the server and to the connection.
        Assert.Equal(SurekliDestekHizmeti.ParolaUzunlugu, baglanti.KaliciParola!.Length);
        Assert.Equal(baglanti.KaliciParola, sunucu.KayitliParola);
        var verilen = baglanti.KaliciParola;

        Assert.True(await hizmet.KapatAsync());
        Assert.False(hizmet.Acik || ayar.AyarlariYukle().GozetimsizErisim || baglanti.Gozetimsiz);
        Assert.Null(sunucu.KayitliParola);
        Assert.NotEqual(verilen, baglanti.KaliciParola);
        Assert.Equal([Metinler.Al("SurekliAcildi"), Metinler.Al("SurekliKapatildi")], pencere.Mesajlar);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SurekliDestek_sunucu_ya_da_hizmet_basarisizsa_kapali_kalir(bool sunucuReddeder)
    {
        var ayar = new BellekAyarDeposu();
        var baglanti = new SahteBaglantiYoneticisi();
        var sunucu = new SahteSurekliDestekSunucusu { KurHatasi = sunucuReddeder ? "reddedildi" : null };
        var pencere = new KayitliPencere();
        var hizmet = new SurekliDestekHizmeti(ayar, baglanti, pencere, sunucu,
            new KayitliHizmet(false), (ac, goz) => new HizmetIstegi(ac, null, null, goz));

        Assert.False(await hizmet.AcAsync());
        Assert.False(hizmet.Acik || ayar.AyarlariYukle().GozetimsizErisim || baglanti.Gozetimsiz);
        // A failed service step takes the server side back as well.
        Assert.Equal(sunucuReddeder ? 0 : 1, sunucu.KapatSayisi);
        Assert.Equal(sunucuReddeder ? Metinler.Bicim("SurekliSunucuHata", "reddedildi") : Metinler.Al("SurekliHizmetHata"),
            Assert.Single(pencere.Mesajlar));
    }

    [Fact]
    public void HizmetIstegi_dosyadan_okunur_ve_dosya_silinir()
    {
        var istek = new HizmetIstegi(true, new CihazKimligi("123456789", "cihaz-anahtari", "http://127.0.0.1:1"),
            KaliciParolaKaydi.Olustur("kalici-parola-1"), true);
        var dosya = HizmetYonetimi.IstekYaz(istek);
        Assert.Equal(istek, HizmetYonetimi.IstekOku(dosya));
        Assert.False(File.Exists(dosya));
        // A missing file (already used) reads as no request: Main answers exit code 2.
        Assert.Null(HizmetYonetimi.IstekOku(dosya));
    }

    [Fact]
    public void Metinler_gomulu_kaynaktan_okur()
    {
        Assert.Equal("Bağlanılamadı: zaman aşımı", Metinler.Bicim("BaglantiHata", "zaman aşımı"));
        Assert.Equal("!OlmayanAnahtar!", Metinler.Al("OlmayanAnahtar"));
    }
}
