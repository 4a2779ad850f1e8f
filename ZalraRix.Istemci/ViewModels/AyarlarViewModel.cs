/*
 * Settings dialog view model that loads the stored settings into fields and checks the edits with
 * `Dogrula`. `KaydetAsync` then applies a new permanent password and the unattended flag, changes
 * the service after the user confirms, and finally saves. The view closes on `KapatIstendi`: true
 * after a successful save, false on cancel. Errors are shown in `Hata`, one per line, and the form
 * stays open.
 */
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>Arayüz dili seçeneği (kod ve görünen ad).</summary>
public sealed record DilSecenegi(string Kod, string Ad);

public sealed class AyarlarViewModel : ViewModelTabani
{
    /// <summary>
    /// Minimum permanent-password length, checked only when a password was typed.
    /// </summary>
    public const int KaliciParolaEnaz = 6;
    private readonly IAyarDeposu _depo;
    private readonly IBaglantiYoneticisi _baglanti;
    private readonly IPencereHizmeti _pencere;
    private readonly IHizmetYonetimi _hizmetYon;
    /// <summary>
    /// Builds the service request from (run as service, unattended). Service changes happen only
    /// when both this and `_hizmetYon` were given.
    /// </summary>
    private readonly Func<bool, bool, HizmetIstegi> _istek;
    private bool _gozetimsiz;
    private string _adres;
    private string _dil;
    private bool _hizmet, _bildirim, _onay;
    /// <summary>
    /// `_kalici` is never loaded from storage; empty means the current permanent password is left
    /// as it is.
    /// </summary>
    private string _kalici = "", _hata = "";

    public IReadOnlyList<DilSecenegi> Diller { get; } = new[] { new DilSecenegi("tr-TR", "Türkçe") };

    public AyarlarViewModel(IAyarDeposu depo, IBaglantiYoneticisi baglanti, IPencereHizmeti pencere,
        IHizmetYonetimi hizmetYon = null, Func<bool, bool, HizmetIstegi> istek = null)
    {
        _hizmetYon = hizmetYon;
        _istek = istek;
        _depo = depo;
        _baglanti = baglanti;
        _pencere = pencere;
        var a = depo.AyarlariYukle();
        _adres = a.SunucuAdresi; _hizmet = a.HizmetOlarakCalis; _bildirim = a.BaglantiBildirimi; _dil = a.Dil;
        _gozetimsiz = a.GozetimsizErisim;
        // An exception during save goes to `Hata` and the dialog stays open.
        KaydetKomutu = new ZamanUyumsuzKomut(KaydetAsync, e => Hata = e.Message);
        IptalKomutu = new Komut(() => KapatIstendi?.Invoke(false));
    }

    /// <summary>Kapatma isteği (true=kaydedildi/kapat, false=iptal) — görünüm dinler.</summary>
    public event Action<bool> KapatIstendi;

    public ZamanUyumsuzKomut KaydetKomutu { get; }
    public Komut IptalKomutu { get; }

    public string SunucuAdresi { get => _adres; set => Ata(ref _adres, value ?? ""); }

    /// <summary>Arayüz dili kodu — Diller listesinden seçilir.</summary>
    public string Dil { get => _dil; set => Ata(ref _dil, value ?? "tr-TR"); }

    /// <summary>Windows hizmeti olarak çalışsın mı; kaydedilirken onay sorulup hizmet kurulur/kaldırılır.</summary>
    public bool HizmetOlarakCalis { get => _hizmet; set => Ata(ref _hizmet, value); }

    /// <summary>Gözetimsiz erişime izin (kalıcı parola gerektirir).</summary>
    public bool GozetimsizErisim { get => _gozetimsiz; set => Ata(ref _gozetimsiz, value); }

    /// <summary>Bağlantı olunca/kesilince bildirim.</summary>
    public bool BaglantiBildirimi { get => _bildirim; set => Ata(ref _bildirim, value); }

    public string KaliciParola { get => _kalici; set { if (Ata(ref _kalici, value ?? "")) { Bildir(nameof(KaliciParolaMaskesi)); } } }
    public string KaliciParolaMaskesi => ParolaMaskeleme.Maskele(_kalici);
    public bool MusteriOnayi { get => _onay; set => Ata(ref _onay, value); }
    public string Hata { get => _hata; private set => Ata(ref _hata, value); }

    public static bool AdresGecerli(string adres)
        => Uri.TryCreate(adres?.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Returns every problem found; an empty list means valid. Consent and length are checked only
    /// for a typed password. Unattended access needs either a typed password or one the manager
    /// already has.
    /// </summary>
    public IReadOnlyList<string> Dogrula()
    {
        var h = new List<string>();
        if (!AdresGecerli(_adres)) { h.Add(Metinler.Al("HataAdresGecersiz")); }
        if (!string.IsNullOrEmpty(_kalici))
        {
            if (_kalici.Length < KaliciParolaEnaz) { h.Add(Metinler.Bicim("HataKaliciParolaKisa", KaliciParolaEnaz)); }
            if (!_onay) { h.Add(Metinler.Al("HataMusteriOnayi")); }
        }
        if (_gozetimsiz && string.IsNullOrEmpty(_kalici) && !_baglanti.KaliciParolaVar) { h.Add("Gözetimsiz erişim için önce kalıcı parola belirleyin."); }
        return h;
    }

    /// <summary>true döndürürse form kapatılabilir; hatalar Hata'ya yazılır, form açık kalır.</summary>
    public async Task<bool> KaydetAsync()
    {
        var hatalar = Dogrula();
        // Assigned even when the list is empty, so messages from an earlier attempt are cleared.
        Hata = string.Join(Environment.NewLine, hatalar);
        if (hatalar.Count > 0) { return false; }
        var eski = _depo.AyarlariYukle();
        // Changes are made on a copy of the stored settings, so fields the form does not show keep
        // their saved values.
        var a = eski.Kopya();          // formda olmayan alanlar korunur
        a.SunucuAdresi = _adres.Trim().TrimEnd('/');
        a.HizmetOlarakCalis = _hizmet;
        a.BaglantiBildirimi = _bildirim;
        a.Dil = _dil;
        a.GozetimsizErisim = _gozetimsiz;
        bool yeniKalici = !string.IsNullOrEmpty(_kalici);
        // The password and the unattended flag are applied before the service step. A declined or
        // failed service change therefore returns false with these already applied and the
        // settings unsaved.
        if (yeniKalici) { await _baglanti.KaliciParolaBelirleAsync(_kalici); }
        _baglanti.GozetimsizUygula(_gozetimsiz);
        // Hizmet değişikliği AÇIKÇA onaylatılır ve yönetici izniyle uygulanır.
        if (_hizmetYon != null && _istek != null && (_hizmet != eski.HizmetOlarakCalis || (_hizmet && (yeniKalici || _gozetimsiz != eski.GozetimsizErisim))))
        {
            // Reached when the service setting changed, or when the service stays on and a new
            // password was set or the unattended flag changed. For example, the service stays on
            // and unattended is turned off: the user is asked again.
            var mesaj = _hizmet
                ? "ZalraRix Windows hizmeti olarak kurulacak. Bilgisayar açılışında çalışır; gözetimsiz erişim YALNIZ kalıcı parola tanımlıysa ve «gözetimsiz erişime izin ver» açıksa etkindir. Her bağlantıda ekranda gösterge çıkar. Devam edilsin mi? (Yönetici izni istenecek.)"
                : "ZalraRix hizmeti kaldırılacak ve gözetimsiz erişim kapatılacak. Devam edilsin mi? (Yönetici izni istenecek.)";
            // On refusal, the checkbox goes back to the stored value and nothing is saved.
            if (!_pencere.Onayla(mesaj)) { Hata = "Hizmet ayarı onaylanmadı; değiştirilmedi."; HizmetOlarakCalis = eski.HizmetOlarakCalis; return false; }
            if (!await _hizmetYon.UygulaAsync(_istek(_hizmet, _gozetimsiz))) { Hata = "Hizmet değiştirilemedi (yönetici izni verilmedi ya da hata). Günlüğe bakın."; HizmetOlarakCalis = eski.HizmetOlarakCalis; return false; }
        }
        // Saved only when no service step was needed or when it succeeded.
        _depo.AyarlariKaydet(a);
        // The typed password and consent are cleared, so they are not validated or applied again
        // on a later save.
        if (yeniKalici) { KaliciParola = ""; MusteriOnayi = false; }
        KapatIstendi?.Invoke(true);
        return true;
    }
}
