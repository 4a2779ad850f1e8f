/*
 * Holds the fields of the window that adds or edits a device record, checks them, and builds the
 * record that results. When a record is passed in, the form is in edit mode and its fields are
 * loaded from that record; otherwise the group defaults to the last entry in the group list. Each
 * setter turns null into an empty string and raises change notice through Ata. Kaydet runs Dogrula
 * and puts the error lines in Hata; only when there are none does it set Onaylandi and raise
 * KapatIstendi(true). KayitOlustur does no checks of its own, so it relies on Dogrula having
 * passed.
 */
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>Cihaz ekleme ve düzenleme penceresinin durumu. Gerçek ekleme / güncelleme modunın ortak modeli.</summary>
public sealed class CihazDuzenleViewModel : ViewModelTabani
{
    /// <summary>Kalıcı erişim parolasının en kısa uzunluğu.</summary>
    public const int KaliciParolaEnaz = 6;

    /// <summary>
    /// IDs of the other devices. Dogrula matches the digits of the entered ID against this set to
    /// reject duplicates. The set is a copy, so later changes to the source collection don't reach
    /// it.
    /// </summary>
    private readonly HashSet<string> _digerIdler;
    /// <summary>
    /// The record being edited; null means add mode. KayitOlustur also uses it as the base record,
    /// so fields this form does not edit keep their values.
    /// </summary>
    private readonly CihazKaydi? _mevcut;
    private bool _parolaSorma;
    private string _grup = "", _ad = "", _id = "", _kaliciParola = "", _yetkili = "", _telefon = "", _not = "", _hata = "";

    public CihazDuzenleViewModel(IReadOnlyList<string> gruplar, IEnumerable<string> digerIdler, CihazKaydi? mevcut = null)
    {
        Gruplar = gruplar;
        _digerIdler = new HashSet<string>(digerIdler);
        _mevcut = mevcut;
        // In add mode the last group is the default, or empty if there are no groups; edit mode
        // overwrites this value below.
        _grup = gruplar.Count > 0 ? gruplar[^1] : "";
        if (mevcut is not null)
        {
            // The group shown is the list title built from the record's type and group, which is
            // the text KayitOlustur maps back to a type.
            _grup = CihazListeAdi(mevcut);
            _ad = mevcut.Ad;
            _id = IdBicimi.Bicimle(mevcut.Id);
            _yetkili = mevcut.Yetkili;
            _telefon = mevcut.Telefon;
            _not = mevcut.Not;
            // The stored password is never loaded, so _kaliciParola starts empty in edit mode, and
            // empty means "keep the current password".
            _parolaSorma = mevcut.BaglanirkenParolaSorma;
        }

        KaydetKomutu = new Komut(Kaydet);
        IptalKomutu = new Komut(() => KapatIstendi?.Invoke(false));
    }

    public event Action<bool>? KapatIstendi;

    public IReadOnlyList<string> Gruplar { get; }

    public bool DuzenlemeModu => _mevcut is not null;

    public string Baslik => Metinler.Al(DuzenlemeModu ? "CihazDuzenleBaslik" : "CihazEkleBaslik");

    public bool Onaylandi { get; private set; }

    public Komut KaydetKomutu { get; }

    public Komut IptalKomutu { get; }

    public string Grup { get => _grup; set => Ata(ref _grup, value ?? ""); }

    public string Ad { get => _ad; set => Ata(ref _ad, value ?? ""); }

    public string Id
    {
        get => _id;
        set
        {
            // Unlike the Ata-based setters, this one always reformats the value and raises change
            // notice, even when nothing changed.
            _id = IdBicimi.Bicimle(value);
            Bildir(nameof(Id));
        }
    }

    public string KaliciParola
    {
        get => _kaliciParola;
        set
        {
            // The mask is notified again only when Ata reports that the password actually changed.
            if (Ata(ref _kaliciParola, value ?? ""))
            {
                Bildir(nameof(ParolaMaskesi));
            }
        }
    }

    public string ParolaMaskesi => ParolaMaskeleme.Maskele(_kaliciParola);

    public string Yetkili { get => _yetkili; set => Ata(ref _yetkili, value ?? ""); }
    public string Telefon { get => _telefon; set => Ata(ref _telefon, value ?? ""); }
    public string Not { get => _not; set => Ata(ref _not, value ?? ""); }

    public bool BaglanirkenParolaSorma { get => _parolaSorma; set => Ata(ref _parolaSorma, value); }

    public string Hata { get => _hata; private set => Ata(ref _hata, value); }

    /// <summary>Kullanıcı yeni parola yazdıysa düz metin; düzenlemede boşsa null (mevcut değer korunur).</summary>
    public string? KaliciParolaDegeri => string.IsNullOrEmpty(_kaliciParola) ? null : _kaliciParola;

    private static string CihazListeAdi(CihazKaydi c)
        => MusteriListesiViewModel.GrupBasligi(c.Tur, c.Grup);

    /// <summary>Alanları doğrular; boş liste geçerli demektir.</summary>
    public IReadOnlyList<string> Dogrula()
    {
        var hatalar = new List<string>();
        if (string.IsNullOrWhiteSpace(_grup))
        {
            hatalar.Add(Metinler.Al("HataGrupGerekli"));
        }

        if (string.IsNullOrWhiteSpace(_ad))
        {
            hatalar.Add(Metinler.Al("HataAdGerekli"));
        }

        if (!IdBicimi.Gecerli(_id))
        {
            hatalar.Add(Metinler.Al("HataIdGecersiz"));
        }
        else if (_digerIdler.Contains(IdBicimi.Rakamlar(_id)))
        {
            hatalar.Add(Metinler.Al("HataIdVar"));
        }

        // An empty password is allowed. A non-empty one needs at least KaliciParolaEnaz
        // characters: a 5-character entry fails.
        if (!string.IsNullOrEmpty(_kaliciParola) && _kaliciParola.Length < KaliciParolaEnaz)
        {
            hatalar.Add(Metinler.Bicim("HataKaliciParolaKisa", KaliciParolaEnaz));
        }

        // Asking for the password on connect needs one, either typed now or already stored on the
        // edited record. In add mode _mevcut is null, so the `!= true` test holds and a typed
        // password is required.
        if (_parolaSorma && string.IsNullOrEmpty(_kaliciParola) && _mevcut?.KaliciParolaVar != true)
        {
            hatalar.Add(Metinler.Al("HataParolaSormaIcinParola"));
        }

        return hatalar;
    }

    /// <summary>Geçerli alanlardan kalıcı sözleşme kaydını üretir.</summary>
    public CihazKaydi KayitOlustur()
    {
        var grup = _grup.Trim();
        // The trimmed group text is compared with localized group names. Any other text becomes a
        // company group: "Acme" gives Firma with Grup "Acme", while the customers name gives
        // Musteriler with an empty Grup.
        var tur = grup == Metinler.Al("GrupYetkililer") ? GrupTuru.Yetkililer
            : grup == Metinler.Al("GrupCalisma") ? GrupTuru.CalismaArkadaslari
            : grup == Metinler.Al("GrupMusteriler") ? GrupTuru.Musteriler
            : GrupTuru.Firma;
        var temel = _mevcut ?? new CihazKaydi { Id = "", Ad = "" };
        return temel with
        {
            Id = IdBicimi.Rakamlar(_id),
            Ad = _ad.Trim(),
            Tur = tur,
            Grup = tur == GrupTuru.Firma ? grup : "",
            Yetkili = _yetkili.Trim(),
            Telefon = _telefon.Trim(),
            Not = _not.Trim(),
            BaglanirkenParolaSorma = _parolaSorma
        };
    }

    public void Kaydet()
    {
        var hatalar = Dogrula();
        // With no errors, Join returns an empty string, which clears any earlier message.
        Hata = string.Join(Environment.NewLine, hatalar);
        if (hatalar.Count > 0)
        {
            return;
        }

        Onaylandi = true;
        KapatIstendi?.Invoke(true);
    }
}
