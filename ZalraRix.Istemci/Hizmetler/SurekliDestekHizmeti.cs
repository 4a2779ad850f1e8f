/*
 * Turns permanent support on and off. Turning on asks for confirmation, sets up the support server
 * with a random password, makes that the permanent connection password, enables unattended access
 * and, when a service manager and request factory were supplied, the service, then saves three
 * settings flags. Acik rereads settings each time, so both operations return true at once when
 * already in the wanted state. DurumDegisti fires only after settings are saved. Turning off
 * removes the service first, then replaces the permanent password, saves settings and shuts the
 * server down last.
 */
using System.Security.Cryptography;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>
/// Sürekli destek akışı: onay → parola üret → sunucuyu kur → kalıcı parola + gözetimsiz
/// erişim + hizmet → ayarları kaydet. Kapatınca tam tersi.
/// </summary>
public sealed class SurekliDestekHizmeti
{
    private const string Alfabe = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
    /// <summary>
    /// Alfabe has 57 characters, so 24 uniformly drawn picks give about 140 bits.
    /// </summary>
    public const int ParolaUzunlugu = 24;

    private readonly IAyarDeposu _ayar;
    private readonly IBaglantiYoneticisi _baglanti;
    private readonly IPencereHizmeti _pencere;
    private readonly ISurekliDestekSunucusu _sunucu;
    private readonly IHizmetYonetimi? _hizmetYon;
    private readonly Func<bool, bool, HizmetIstegi>? _istek;

    public SurekliDestekHizmeti(IAyarDeposu ayar, IBaglantiYoneticisi baglanti,
        IPencereHizmeti pencere, ISurekliDestekSunucusu sunucu,
        IHizmetYonetimi? hizmetYon = null, Func<bool, bool, HizmetIstegi>? istek = null)
    { _ayar = ayar; _baglanti = baglanti; _pencere = pencere; _sunucu = sunucu; _hizmetYon = hizmetYon; _istek = istek; }

    public bool Acik => _ayar.AyarlariYukle().SurekliDestek;
    public event EventHandler? DurumDegisti;

    /// <summary>
    /// Each character is drawn uniformly from Alfabe by the cryptographic random generator.
    /// </summary>
    public static string ParolaUret() =>
        RandomNumberGenerator.GetString(Alfabe, ParolaUzunlugu);

    public async Task<bool> AcAsync(CancellationToken iptal = default)
    {
        if (Acik) return true;
        // A null Bekleme stops before any confirmation, with a message and false.
        if (_baglanti.Bekleme is null)
        {
            _pencere.Mesaj(Metinler.Al("SurekliKayitYok"));
            return false;
        }
        string onay = Metinler.Al("SurekliOnay");
        // The confirmation warns that an existing permanent password will be replaced.
        if (_baglanti.KaliciParolaVar)
            onay += Environment.NewLine + Environment.NewLine + Metinler.Al("SurekliOnayKaliciDegisir");
        if (!_pencere.Onayla(onay)) return false;
        string parola = ParolaUret();
        try
        {
            // Server setup runs before anything local changes, so its failure leaves connection
            // and settings untouched. Cancellation is not caught and propagates.
            await _sunucu.KurAsync(parola, iptal);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _pencere.Mesaj(Metinler.Bicim("SurekliSunucuHata", ex.Message));
            return false;
        }
        // Önce mevcut ayarları yedekle; sonra değiştir.
        Ayarlar eski = _ayar.AyarlariYukle();
        await _baglanti.KaliciParolaBelirleAsync(parola, iptal);
        _baglanti.GozetimsizUygula(true);
        // The service request is built with (true, true). If either _hizmetYon or _istek is null,
        // the step is skipped and counts as success.
        bool hizmetHata = _hizmetYon is not null && _istek is not null &&
            !await _hizmetYon.UygulaAsync(_istek(true, true));
        if (hizmetHata)
        {
            // Geri al — yarım kurulu çalışma bırakma; sunucu da geri çekilsin.
            _baglanti.GozetimsizUygula(eski.GozetimsizErisim);
            // Unattended access goes back to its previous setting. Server shutdown errors are
            // swallowed so the failure message is still shown.
            try { await _sunucu.KapatAsync(iptal); } catch (Exception) { }
            _pencere.Mesaj(Metinler.Al("SurekliHizmetHata"));
            return false;
        }
        // Starts from the settings read before the changes so only the three flags differ; nothing
        // is saved unless every step succeeded.
        var yeni = eski.Kopya();
        yeni.HizmetOlarakCalis = true;
        yeni.GozetimsizErisim = true;
        yeni.SurekliDestek = true;
        _ayar.AyarlariKaydet(yeni);
        DurumDegisti?.Invoke(this, EventArgs.Empty);
        _pencere.Mesaj(Metinler.Al("SurekliAcildi"));
        return true;
    }

    public async Task<bool> KapatAsync(CancellationToken iptal = default)
    {
        if (!Acik) return true;
        if (!_pencere.Onayla(Metinler.Al("SurekliKapatOnay"))) return false;
        // The request (false, false) removes the service. If it fails, nothing else changes and
        // false is returned.
        bool hizmetHata = _hizmetYon is not null && _istek is not null &&
            !await _hizmetYon.UygulaAsync(_istek(false, false));
        if (hizmetHata)
        {
            // Hizmet kaldırılamadıysa ayarlar değiştirilmeden durulur.
            _pencere.Mesaj(Metinler.Al("SurekliKapatHizmetHata"));
            return false;
        }
        // The permanent password is replaced with a fresh random value that is never shown, rather
        // than cleared.
        string rastgele = ParolaUret();
        await _baglanti.KaliciParolaBelirleAsync(rastgele, iptal);
        _baglanti.GozetimsizUygula(false);
        Ayarlar a = _ayar.AyarlariYukle();
        a.HizmetOlarakCalis = false;
        a.GozetimsizErisim = false;
        a.SurekliDestek = false;
        _ayar.AyarlariKaydet(a);
        DurumDegisti?.Invoke(this, EventArgs.Empty);
        // Settings are already saved by this point, so a server shutdown failure only warns and
        // still returns true. Cancellation propagates.
        try { await _sunucu.KapatAsync(iptal); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _pencere.Mesaj(Metinler.Bicim("SurekliKapatSunucuUyari", ex.Message));
            return true;
        }
        _pencere.Mesaj(Metinler.Al("SurekliKapatildi"));
        return true;
    }
}
