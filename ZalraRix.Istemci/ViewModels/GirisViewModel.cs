/*
 * Holds the login window's state. The constructor prefills the fields from a saved login.
 * GirisKomutu runs GirisYapAsync, which checks the input, calls the server, and on success saves
 * or deletes the stored login according to Hatirla before raising KapatIstendi(true).
 * OtoGirisDeneAsync makes a silent attempt with the saved values. Hatirla and OtoGiris are linked:
 * auto-login needs remember to be on.
 */
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>Oturum penceresinin durumu.</summary>
public sealed class GirisViewModel : ViewModelTabani
{
    public const string HesapTalepAdresi = "https://uzak-portal.example/uzak/hesap-talep";
    public const string SifreSifirlamaAdresi = "https://uzak-portal.example/uzak/sifre-sifirla";

    private readonly ISunucuIstemcisi _sunucu;
    private readonly IAyarDeposu _ayarlar;
    private readonly IPencereHizmeti _pencere;
    private bool _hatirla, _otoGiris, _mesgul;
    private string _ana = "";
    private string _alt = "";
    private string _parola = "";
    private string _hata = "";

    public GirisViewModel(ISunucuIstemcisi sunucu, IAyarDeposu ayarlar, IPencereHizmeti pencere)
    {
        _sunucu = sunucu;
        _ayarlar = ayarlar;
        _pencere = pencere;

        var kayitli = ayarlar.KayitliGirisYukle();
        if (kayitli is not null)
        {
            _ana = kayitli.AnaKullanici;
            _alt = kayitli.AltKullanici;
            // A saved login may hold no password; an empty one makes OtoGirisDeneAsync return
            // false.
            _parola = kayitli.Parola ?? "";
            _hatirla = kayitli.Hatirla;
            _otoGiris = kayitli.OtoGiris;
        }

        // The second argument shows an exception's message in Hata.
        GirisKomutu = new ZamanUyumsuzKomut(GirisYapAsync, e => Hata = e.Message);
        // The address is read from the current settings each time the command runs, not from the
        // constants above.
        HesapTalepKomutu = new Komut(() => _pencere.AdresAc(_ayarlar.AyarlariYukle().HesapTalepAdresi));
        SifremiUnuttumKomutu = new Komut(() => _pencere.AdresAc(_ayarlar.AyarlariYukle().SifreSifirlamaAdresi));
        IptalKomutu = new Komut(() => KapatIstendi?.Invoke(false));
    }

    /// <summary>true = başarılı giriş, false = vazgeçildi.</summary>
    public event Action<bool>? KapatIstendi;

    public ZamanUyumsuzKomut GirisKomutu { get; }

    public Komut HesapTalepKomutu { get; }

    public Komut SifremiUnuttumKomutu { get; }

    public Komut IptalKomutu { get; }

    public bool Basarili { get; private set; }

    public string AnaKullanici { get => _ana; set => Ata(ref _ana, value ?? ""); }

    public string AltKullanici { get => _alt; set => Ata(ref _alt, value ?? ""); }

    public string Parola
    {
        get => _parola;
        set
        {
            if (Ata(ref _parola, value ?? ""))
            {
                Bildir(nameof(ParolaMaskesi));
            }
        }
    }

    public string ParolaMaskesi => ParolaMaskeleme.Maskele(_parola);

    public bool Hatirla
    {
        get => _hatirla;
        set
        {
            // Turning remember off also turns auto-login off.
            if (Ata(ref _hatirla, value) && !value)
            {
                OtoGiris = false;
            }
        }
    }

    public bool OtoGiris
    {
        get => _otoGiris;
        set
        {
            // Turning auto-login on forces remember on. Hatirla's setter gets true, so it does not
            // reset OtoGiris and the two don't loop.
            if (Ata(ref _otoGiris, value) && value)
            {
                Hatirla = true;
            }
        }
    }

    public string Hata { get => _hata; private set => Ata(ref _hata, value); }

    public bool Mesgul { get => _mesgul; private set => Ata(ref _mesgul, value); }

    public async Task<bool> GirisYapAsync()
    {
        // Clears the message from an earlier attempt before checking again.
        Hata = "";
        if (string.IsNullOrWhiteSpace(_ana))
        {
            Hata = Metinler.Al("HataAnaKullanici");
            return false;
        }

        // The password is not trimmed and is checked with IsNullOrEmpty, so a password of only
        // spaces is accepted.
        if (string.IsNullOrEmpty(_parola))
        {
            Hata = Metinler.Al("HataParolaGerekli");
            return false;
        }

        // Mesgul stays true while the server call runs; the finally block resets it even after a
        // failure or an exception.
        Mesgul = true;
        try
        {
            GirisSonucu sonuc = await _sunucu.GirisYapAsync(_ana.Trim(), _alt.Trim(), _parola);
            if (!sonuc.Basarili)
            {
                Hata = sonuc.Hata ?? Metinler.Al("HataGiris");
                return false;
            }
            if (_hatirla)
            {
                // The saved entry always has Hatirla true and stores the password exactly as
                // typed.
                _ayarlar.KayitliGirisKaydet(new KayitliGiris(_ana.Trim(), _alt.Trim(), _parola, true, _otoGiris));
            }
            else
            {
                // With remember off, any login saved earlier is removed.
                _ayarlar.KayitliGirisSil();
            }

            Basarili = true;
            KapatIstendi?.Invoke(true);
            return true;
        }
        finally
        {
            Mesgul = false;
        }
    }

    /// <summary>Otomatik girişte sessizce dener; başarılı olursa ana pencere bu sonuca göre açılır.</summary>
    public async Task<bool> OtoGirisDeneAsync()
    {
        // Needs the auto-login flag plus a saved name and password. Unlike GirisYapAsync, it
        // leaves Hata, Mesgul, the saved login and KapatIstendi untouched.
        if (!_otoGiris || string.IsNullOrEmpty(_parola) || string.IsNullOrWhiteSpace(_ana))
        {
            return false;
        }

        var sonuc = await _sunucu.GirisYapAsync(_ana.Trim(), _alt.Trim(), _parola);
        Basarili = sonuc.Basarili;
        return sonuc.Basarili;
    }
}
