using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Yardimcilar;
using ZalraRix.Motor.Giris;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Pano;
using ZalraRix.Motor.Sifreleme;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

namespace ZalraRix.Istemci.Gercek;

/// <summary>
/// <see cref="IBaglantiYoneticisi"/>'nin motora bağlı gövdesi. Host olarak sunucuda bekler
/// (kimlik + geçici parola), gelen istekleri kullanıcıya sorar ve oturumu göstergeyle yürütür;
/// teknisyen olarak bir kimliğe bağlanıp oturum penceresini açar.
/// </summary>
public sealed class GercekBaglantiYoneticisi : IBaglantiYoneticisi, IAsyncDisposable
{
    private readonly ISunucuIstemcisi _sunucu;
    private readonly IAyarDeposu _ayar;
    private readonly IHostArayuzu _host;
    private readonly IViewerArayuzu _viewer;
    private readonly DosyaGunlugu _gunluk;
    private readonly CihazDeposu _cihaz;
    private readonly KaliciParolaDeposu _kalici;
    private CihazKimligi? _kimlik;
    private HostBaglantisi? _baglanti;
    private string _geciciParola = ParolaUret();
    private bool _gozetimsiz;

    public GercekBaglantiYoneticisi(ISunucuIstemcisi sunucu, IAyarDeposu ayar, IHostArayuzu host,
        IViewerArayuzu viewer, DosyaGunlugu gunluk, CihazDeposu cihaz, KaliciParolaDeposu kalici)
    {
        _sunucu = sunucu;
        _ayar = ayar;
        _host = host;
        _viewer = viewer;
        _gunluk = gunluk;
        _cihaz = cihaz;
        _kalici = kalici;
    }

    /// <summary>
    /// Host modunun ayarları; bağlantı ve oturumlar bu nesneyi canlı okur. Parolayı yönetici yazar,
    /// aygıtlar (ekran, giriş, pano) buradan değiştirilebilir.
    /// </summary>
    public HostAyarlari HostAyarlari { get; } = new()
    {
        PencereKorumasi = new WindowsPencereKorumasi(() => ZalraRix.Oturum.KorunanPencereKaydi.Pencereler, true),
    };

    /// <summary>Cihaz kaydı olana dek null.</summary>
    public BeklemeBilgisi? Bekleme => _kimlik is null ? null : new BeklemeBilgisi(_kimlik.Id, _geciciParola);

    public bool KaliciParolaVar => _kalici.Yukle() is not null;

    public event EventHandler<GelenBaglantiOlayi>? GelenBaglanti;
    public event EventHandler? BeklemeDegisti;

    /// <summary>Altı haneli geçici parola.</summary>
    private static string ParolaUret() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

    /// <summary>
    /// Kimliği depodan alır ya da sunucuya anonim kayıt olur, sonra hostu <c>/host</c>'ta başlatır.
    /// Bir kez çalışır.
    /// </summary>
    public async Task BaslatAsync()
    {
        if (_baglanti is not null) return;
        var ayarlar = _ayar.AyarlariYukle();
        var adres = ayarlar.SunucuAdresi;
        _gozetimsiz = ayarlar.GozetimsizErisim;
        var kimlik = _cihaz.Yukle();
        if (kimlik is null)
        {
            using var api = new SunucuIstemcisi(new SunucuAyari(adres));
            var k = await api.KayitOlAsync(new KayitIstegi("", Environment.MachineName, CihazKayitci.ParmakIzi(), CihazKayitci.Surum));
            kimlik = new CihazKimligi(k.Id, k.CihazAnahtari, adres);
            // An identity that cannot be stored (no DPAPI) still serves this run; the next start
            // registers again.
            try { _cihaz.Kaydet(kimlik); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
            {
                _gunluk.Uyari("Cihaz kimliği kaydedilemedi: " + e.Message);
            }
            _gunluk.Bilgi("Anonim cihaz kaydı: id=" + k.Id);
        }
        _kimlik = kimlik;
        await Task.Run(ParolayiUygula);
        var b = new HostBaglantisi(new SunucuAyari(kimlik.Sunucu), kimlik.Id, kimlik.CihazAnahtari, HostAyarlari,
            CihazKayitci.Surum)
        {
            GozetimsizErisim = HostKarar.OtomatikKabul(new HostDurumu(KaliciParolaVar, _gozetimsiz)),
            KararVer = i => _host.IzinIsteAsync(i.Teknisyen, i.Firma ?? ""),
            KodluKararVer = (i, kod) => _host.KodluIzinIsteAsync(i.Teknisyen, i.Firma ?? "", kod.Kod),
        };
        b.IstekIptalEdildi += _ => _host.IzinIsteginiIptalEt();
        b.Koptu += n =>
        {
            _gunluk.Uyari("Sunucu bağlantısı: " + n);
            _host.Bildir(n);
        };
        b.OturumHazir += OturumHazir;
        _baglanti = b;
        b.Baslat();
        BeklemeDegisti?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Kabul edilen oturum göstergeyle yürür; gösterge oturum bitince kapanır.</summary>
    private void OturumHazir(HostOturumu o)
    {
        _gunluk.Bilgi("Gelen bağlantı: " + o.Baglanti.TeknisyenAdi);
        var gosterge = _host.GostergeAc(o.Baglanti.TeknisyenAdi, HostAyarlari,
            () => o.BaglantiyiHemenKesAsync(Metinler.Al("MusteriKesti")));
        _ = o.Tamamlandi.ContinueWith(_ => gosterge.Kapat(), TaskScheduler.Default);
        GelenBaglanti?.Invoke(this, new GelenBaglantiOlayi(o.Baglanti.TeknisyenAdi, o.Baglanti.Firma ?? "",
            DateTime.Now, BaglantiModu.Bakim));
    }

    /// <summary>
    /// The temporary password is always accepted. When unattended and a permanent password exists,
    /// the permanent record is the active key and the temporary one is derived with its salt as an
    /// extra key, so either password opens the session.
    /// </summary>
    private void ParolayiUygula()
    {
        var kalici = _gozetimsiz ? _kalici.Yukle() : null;
        if (kalici is null)
        {
            HostAyarlari.Parola = HostParolasi.Olustur(_geciciParola);
            return;
        }
        var p = kalici.Parola();
        p.EkAnahtarlar.Add(HostParolasi.Turet(_geciciParola, p.Tuz, p.Tur));
        HostAyarlari.Parola = p;
    }

    public async Task<string> GeciciParolaYenileAsync(CancellationToken iptal = default)
    {
        _geciciParola = ParolaUret();
        // Sonraki istek yeni parolayla doğrulanır.
        await Task.Run(ParolayiUygula, iptal);
        BeklemeDegisti?.Invoke(this, EventArgs.Empty);
        return _geciciParola;
    }

    public async Task KaliciParolaBelirleAsync(string parola, CancellationToken iptal = default)
    {
        await Task.Run(() =>
        {
            _kalici.Kaydet(KaliciParolaKaydi.Olustur(parola));
            ParolayiUygula();
        }, iptal);
    }

    public void GozetimsizUygula(bool acik)
    {
        _gozetimsiz = acik;
        ParolayiUygula();
        if (_baglanti is not null) _baglanti.GozetimsizErisim = HostKarar.OtomatikKabul(new HostDurumu(KaliciParolaVar, acik));
    }

    public Task<BaglantiSonucu> BaglanAsync(string id, string parola, BaglantiModu mod, CancellationToken iptal = default)
        => BaglanAsync(id, parola, mod == BaglantiModu.SunumIzle, false, iptal);

    public Task<BaglantiSonucu> DosyaAktarAsync(string id, string parola, CancellationToken iptal = default)
        => BaglanAsync(id, parola, false, true, iptal);

    /// <summary>
    /// Oturum ister, röleyi teknisyen rolüyle açar ve doğrular: verilen (ya da sunucuda kayıtlı)
    /// parola ilk denemede kullanılır, sonrakiler kullanıcıya sorulur. Pencere kapanınca oturum
    /// biter, oturum bitince pencere kapanır ve özet sunucuya gider.
    /// </summary>
    private async Task<BaglantiSonucu> BaglanAsync(string id, string? parola, bool izleyici, bool yalnizDosya,
        CancellationToken iptal)
    {
        var temiz = IdBicimi.Rakamlar(id);
        if (temiz.Length != IdBicimi.Hane) return new BaglantiSonucu(false, Metinler.Al("HataIdGecersiz"));
        if (temiz == _kimlik?.Id) return new BaglantiSonucu(false, Metinler.Al("HataKendiCihaz"));
        var musteri = IdBicimi.Bicimle(temiz);
        ViewerOturumu v;
        string oturumId;
        try
        {
            var istek = await _sunucu.OturumIstegiAsync(temiz, iptal);
            oturumId = istek.OturumId;
            var ilk = string.IsNullOrEmpty(parola) ? istek.KayitliParola : parola;
            var kanal = await RoleBaglantisi.AcAsync(new SunucuAyari(_ayar.AyarlariYukle().SunucuAdresi),
                istek.OturumId, "viewer", istek.Belirtec, iptal);
            v = await ViewerOturumu.BaglanAsync(kanal, new DogrulamaSecenekleri(d =>
                d.OturumKoduMu ? _viewer.KodIsteAsync(musteri, d.Deneme)
                : d.Deneme == 1 && !string.IsNullOrEmpty(ilk) ? Task.FromResult<string?>(ilk)
                : _viewer.ParolaIsteAsync(musteri, d.Deneme)), new WindowsPano(), iptal);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Server errors already carry their SunucuHatalari text; the others keep their message.
            _gunluk.Uyari($"Bağlanılamadı: {temiz} ({e.Message})");
            return new BaglantiSonucu(false, e.Message);
        }

        IViewerPenceresi pencere;
        try
        {
            pencere = _viewer.Ac(v, new ViewerBilgisi(musteri, temiz, _sunucu.Oturum?.AdSoyad ?? "", DateTime.Now, izleyici),
                yalnizDosya);
        }
        catch (Exception e)
        {
            await v.DisposeAsync();
            return new BaglantiSonucu(false, e.Message);
        }
        pencere.Kapandi += () => _ = v.BaglantiyiHemenKesAsync(Metinler.Al("TeknisyenKesti"));
        v.HataOlustu += _viewer.Hata;
        v.Calistir();
        _ = BitinceAsync(v, oturumId, pencere);
        _gunluk.Bilgi("Bağlandı: " + temiz);
        return new BaglantiSonucu(true);
    }

    private async Task BitinceAsync(ViewerOturumu v, string oturumId, IViewerPenceresi pencere)
    {
        var ozet = await v.Tamamlandi;
        pencere.Kapat();
        await _sunucu.OzetGonderAsync(oturumId, (int)ozet.DosyaSayisi, ozet.GonderilenDosyaBayt + ozet.AlinanDosyaBayt);
        await v.DisposeAsync();
    }

    /// <summary>Hostu kapatır; açık oturumlar kesilir.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_baglanti is not null) await _baglanti.DisposeAsync();
    }
}
