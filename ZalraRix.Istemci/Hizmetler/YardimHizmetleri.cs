using System;
using System.IO;
using System.Net.Http;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;
using WindowsApplication = System.Windows.Application;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Yardım başlığı eylemleri: güncelleme, günlük, video, hakkında.</summary>
public sealed class YardimHizmetleri : IYardimHizmetleri
{
    private readonly IAyarDeposu _ayarlar; private readonly IPencereHizmeti _pencere; private readonly ISunucuIstemcisi _sunucu; private readonly DosyaGunlugu _gunluk;

    public YardimHizmetleri(IAyarDeposu ayarlar, IPencereHizmeti pencere, ISunucuIstemcisi sunucu, DosyaGunlugu gunluk)
    { _ayarlar = ayarlar; _pencere = pencere; _sunucu = sunucu; _gunluk = gunluk; }

    public bool VideoVar => !string.IsNullOrWhiteSpace(_ayarlar.AyarlariYukle().VideoAdresi);

    /// <summary>
    /// A new updater is built per call so the current server address from settings is always used.
    /// </summary>
    private Guncelleyici Uret()
    {
        var taban = _ayarlar.AyarlariYukle().SunucuAdresi;
        var hazir = Path.Combine(Yollar.KullaniciVeri, "guncelleme");
        return new Guncelleyici(async ct =>
            {
                // The real client's own API is reused when available; otherwise a temporary client
                // is made for the saved address and disposed after the call.
                if (_sunucu is GercekSunucuIstemcisi g) return await g.Api.SurumGetirAsync(ct);
                using var istemci = new SunucuIstemcisi(new SunucuAyari(taban), null);
                return await istemci.SurumGetirAsync(ct);
            },
            new HttpClient { Timeout = TimeSpan.FromMinutes(10) }, hazir, CihazKayitci.Surum, taban, _gunluk);
    }

    public async Task GuncelleAsync()
    {
        var guncelleyici = Uret();
        var kontrol = await guncelleyici.KontrolAsync();
        // No update or missing version info only shows the check message and stops.
        if (!kontrol.Var || kontrol.Bilgi is null) { _pencere.Mesaj(kontrol.Mesaj); return; }
        if (!_pencere.Onayla(kontrol.Mesaj + "\n\nİndirilip kurulsun mu? (Kurulum görünür bir pencerede yapılır.)")) return;
        try
        {
            var yol = await guncelleyici.IndirDogrulaAsync(kontrol.Bilgi);
            // Shutdown runs only after the installer is started, so the running app does not hold
            // files the installer replaces.
            if (_pencere.Onayla("Güncelleme indirildi ve doğrulandı. ZalraRix kapatılıp kurulum başlatılsın mı?"))
            { Guncelleyici.Calistir(yol); WindowsApplication.Current.Shutdown(); }
        }
        catch (Exception ex) { _gunluk.Hata("Güncelleme başarısız", ex); _pencere.Mesaj("Güncelleme uygulanamadı: " + ex.Message); }
    }

    public void GunlukGoster() { new GunlukPenceresi(_gunluk) { Owner = WindowsApplication.Current.MainWindow }.Show(); }
    public void VideoAc() { var v = _ayarlar.AyarlariYukle().VideoAdresi; if (!string.IsNullOrWhiteSpace(v)) _pencere.AdresAc(v); }
    public void HakkindaGoster() { var a = _ayarlar.AyarlariYukle(); _pencere.Mesaj($"ZalraRix\nSürüm: {CihazKayitci.Surum}\nSunucu: {a.SunucuAdresi}\nDestek: {a.DestekAdresi}\n\n© ValroZa"); }
}
