/*
 * Main-window view model that shows the local ID and temporary password and connects to a target
 * typed as a 9-digit ID or a license code, in the selected mode. The connection manager's
 * `Bekleme` is cached in `_bekleme`, and the cache is refreshed on `BeklemeDegisti` and after a
 * password renewal; the properties that read it are then raised by name. `BaglanAsync` sends
 * license codes to `LisansKoduylaBaglanAsync`, which gets a device and its credentials from the
 * server. Plain IDs are checked and passed to the manager as digits only. Errors from the async
 * commands end in `Hata`, which writes the message to `Durum` and clears `Mesgul`.
 */
using System.Windows;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.ViewModels;

public sealed class AnaFormViewModel : ViewModelTabani
{
    private readonly IBaglantiYoneticisi _baglanti;
    private readonly IPencereHizmeti _pencere;
    private bool _parolaGorunur;
    private bool _mesgul;
    private BaglantiModu _mod;
    /// <summary>
    /// Snapshot of `_baglanti.Bekleme`. While it is null, `KendiId` shows "Bağlanıyor…" and both
    /// copy methods return without touching the clipboard.
    /// </summary>
    private BeklemeBilgisi _bekleme;
    private readonly ISunucuIstemcisi _sunucu;
    private readonly SurekliDestekHizmeti _surekli;
    private string _hedefId = "";
    private string _hedefParola = "";
    private string _durum = "";

    /// <summary>
    /// `sunucu` and `surekli` are optional. Without `sunucu`, a license code only sets the
    /// `LisansGirisGerek` status. Without `surekli`, the two support commands do nothing and
    /// `SurekliKullanilabilir` is false.
    /// </summary>
    public AnaFormViewModel(IBaglantiYoneticisi baglanti, IPencereHizmeti pencere, ISunucuIstemcisi sunucu = null, SurekliDestekHizmeti surekli = null)
    {
        _baglanti = baglanti;
        _pencere = pencere;
        _sunucu = sunucu;
        _surekli = surekli;
        if (_surekli != null)
        {
            // All three properties read `_surekli.Acik`, so one state change must raise each of
            // them.
            _surekli.DurumDegisti += (_, _) => { Bildir(nameof(SurekliAcik)); Bildir(nameof(SurekliKapali)); Bildir(nameof(SurekliDurumMetni)); };
        }
        SurekliVerKomutu = new ZamanUyumsuzKomut(async () => { if (_surekli != null) { await _surekli.AcAsync(); } }, Hata);
        SurekliKapatKomutu = new ZamanUyumsuzKomut(async () => { if (_surekli != null) { await _surekli.KapatAsync(); } }, Hata);
        // Initial snapshot, so `KendiId` and the password have values before the first
        // `BeklemeDegisti` arrives.
        _bekleme = baglanti.Bekleme;
        baglanti.BeklemeDegisti += (_, _) =>
        {
            // Bekleme olayı arka plan iş parçacığından gelebilir; ViewModel durumu UI iş parçacığında
            // değiştirilir.
            var arayuz = Application.Current?.Dispatcher;
            // With no current `Application`, or when already on the UI thread, the update runs
            // inline. Otherwise it is queued with `BeginInvoke` and the event does not wait for
            // it.
            if (arayuz is null || arayuz.CheckAccess()) { BeklemeyiGuncelle(); return; }
            arayuz.BeginInvoke(new Action(BeklemeyiGuncelle));
        };
        KopyalaKomutu = new Komut(KendiIdKopyala);
        ParolaKopyalaKomutu = new Komut(GeciciParolaKopyala);
        YenileKomutu = new ZamanUyumsuzKomut(YenileAsync, Hata);
        YapistirKomutu = new Komut(Yapistir);
        SilKomutu = new Komut(Temizle);
        BaglanKomutu = new ZamanUyumsuzKomut(BaglanAsync, Hata);
        // Each mode button sets `Mod` first, so that `BaglanAsync` passes the chosen mode to the
        // manager.
        BakimBaglanKomutu = new ZamanUyumsuzKomut(() => ModlaBaglanAsync(BaglantiModu.Bakim), Hata);
        IzleBaglanKomutu = new ZamanUyumsuzKomut(() => ModlaBaglanAsync(BaglantiModu.SunumIzle), Hata);
        YapBaglanKomutu = new ZamanUyumsuzKomut(() => ModlaBaglanAsync(BaglantiModu.SunumYap), Hata);
        // When the current application is not an `App`, the null-conditional call makes this
        // command do nothing.
        KayitliGirisKomutu = new Komut(() => (Application.Current as App)?.ListeAc());
    }

    public ZamanUyumsuzKomut SurekliVerKomutu { get; }
    public ZamanUyumsuzKomut SurekliKapatKomutu { get; }
    public bool SurekliKullanilabilir => _surekli != null;
    public bool SurekliAcik => _surekli?.Acik == true;
    public bool SurekliKapali => _surekli != null && !_surekli.Acik;
    public string SurekliDurumMetni => Metinler.Al(SurekliAcik ? "SurekliDurumAcik" : "SurekliDurumKapali");

    public Komut KopyalaKomutu { get; }
    public Komut ParolaKopyalaKomutu { get; }
    public Komut YapistirKomutu { get; }
    public Komut SilKomutu { get; }
    public Komut KayitliGirisKomutu { get; }
    public ZamanUyumsuzKomut YenileKomutu { get; }
    public ZamanUyumsuzKomut BaglanKomutu { get; }
    public ZamanUyumsuzKomut BakimBaglanKomutu { get; }
    public ZamanUyumsuzKomut IzleBaglanKomutu { get; }
    public ZamanUyumsuzKomut YapBaglanKomutu { get; }

    private Task ModlaBaglanAsync(BaglantiModu mod)
    {
        // Going through the `Mod` setter raises `ModBakim`, `ModIzle` and `ModYap`, so the mode
        // selectors follow the button that was used.
        Mod = mod;
        return BaglanAsync();
    }

    public string KendiId => _bekleme is null ? "Bağlanıyor…" : IdBicimi.Bicimle(_bekleme.Id);
    public string GeciciParola => _bekleme?.GeciciParola ?? "";

    /// <summary>Maskeleme, görünürlük durumuna bağlı.</summary>
    public string GosterilenParola => _parolaGorunur ? GeciciParola : ParolaMaskeleme.Maskele(GeciciParola);

    public bool ParolaGorunur
    {
        get => _parolaGorunur;
        // `GosterilenParola` depends on this flag, so it is raised only when the flag really
        // changes.
        set { if (Ata(ref _parolaGorunur, value)) { Bildir(nameof(GosterilenParola)); } }
    }

    public bool Mesgul { get => _mesgul; private set => Ata(ref _mesgul, value); }
    public string Durum { get => _durum; private set => Ata(ref _durum, value); }

    public string HedefId
    {
        get => _hedefId;
        set
        {
            // Lisans kodu (harf içerir, IR…) maskelenmez; normal kimlik 3-3-3 olarak biçimlenir.
            var normalle = LisansKodu.Mu(value) ? LisansKodu.Normalle(value) : IdBicimi.Bicimle(value);
            // Every assignment is normalized. "570201844123" is cut to nine digits and shown as
            // "570 201 844"; "ir-ab1 " becomes "IR-AB1". `Bildir` also runs when `Ata` found no
            // change, so a binding that pushed raw text reads back the normalized value.
            Ata(ref _hedefId, normalle);
            Bildir(nameof(HedefId));
        }
    }

    /// <summary>İsteğe bağlı hedef parola; boşsa bağlantıya parola verilmez.</summary>
    public string HedefParola
    {
        get => _hedefParola;
        // Null is stored as "", which `BaglanAsync` later treats as no password.
        set { if (Ata(ref _hedefParola, value ?? "")) { Bildir(nameof(HedefParolaMaskesi)); } }
    }

    public string HedefParolaMaskesi => ParolaMaskeleme.Maskele(_hedefParola);

    public BaglantiModu Mod
    {
        get => _mod;
        set { if (Ata(ref _mod, value)) { Bildir(nameof(ModBakim)); Bildir(nameof(ModIzle)); Bildir(nameof(ModYap)); } }
    }
    /// <summary>
    /// False is ignored, so a selector being cleared never changes `Mod`; only the one set to true
    /// takes effect.
    /// </summary>
    public bool ModBakim { get => _mod == BaglantiModu.Bakim; set { if (value) { Mod = BaglantiModu.Bakim; } } }
    public bool ModIzle { get => _mod == BaglantiModu.SunumIzle; set { if (value) { Mod = BaglantiModu.SunumIzle; } } }
    public bool ModYap { get => _mod == BaglantiModu.SunumYap; set { if (value) { Mod = BaglantiModu.SunumYap; } } }

    private void Hata(Exception e) { Durum = Metinler.Bicim("DurumHata", e.Message); Mesgul = false; }

    public void KendiIdKopyala()
    {
        if (_bekleme is null) { return; }
        _pencere.PanoyaKopyala(KendiId);
        Durum = Metinler.Al("IdKopyalandi");
    }

    public void GeciciParolaKopyala()
    {
        if (_bekleme is null) { return; }
        _pencere.PanoyaKopyala(GeciciParola);
        Durum = Metinler.Al("ParolaKopyalandi");
    }

    public async Task YenileAsync()
    {
        // After renewing, the snapshot is read again and the password properties are raised.
        // `KendiId` is not raised here.
        await _baglanti.GeciciParolaYenileAsync();
        _bekleme = _baglanti.Bekleme;
        Bildir(nameof(GeciciParola)); Bildir(nameof(GosterilenParola));
        Durum = Metinler.Al("ParolaYenilendi");
    }

    public void Yapistir()
    {
        var metin = _pencere.PanodanOku();
        // A blank clipboard leaves the target unchanged. Any other text passes through the
        // `HedefId` normalization.
        if (!string.IsNullOrWhiteSpace(metin)) { HedefId = metin; }
    }

    public void Temizle() { HedefId = ""; HedefParola = ""; Durum = ""; }

    public async Task BaglanAsync()
    {
        // Lisans kodu (IR…) hedef kimlik olarak yazıldıysa → listeyi çek, kaynağı seçtir, gerçek kimlik+parola bulunup o bağlanır.
        if (LisansKodu.Mu(_hedefId))
        {
            // Checked before `Gecerli`, since a code with letters would otherwise be rejected as
            // an invalid ID.
            await LisansKoduylaBaglanAsync(LisansKodu.Normalle(_hedefId));
            return;
        }
        // An invalid ID only sets a status; `Mesgul` is not touched.
        if (!IdBicimi.Gecerli(_hedefId)) { Durum = Metinler.Al("HataIdGecersiz"); return; }
        Mesgul = true;
        try
        {
            Durum = Metinler.Bicim("Baglaniyor", _hedefId);
            // An empty password is sent as null, so no password is given to the connection.
            var parola = string.IsNullOrEmpty(_hedefParola) ? null : _hedefParola;
            // Only digits go to the manager: "570 201 844" is sent as "570201844".
            var sonuc = await _baglanti.BaglanAsync(IdBicimi.Rakamlar(_hedefId), parola, _mod);
            Durum = sonuc.Basarili ? Metinler.Bicim("BaglantiKuruldu", _hedefId) : Metinler.Bicim("BaglantiHata", sonuc.Mesaj ?? "");
        }
        finally { Mesgul = false; }
    }

    /// <summary>
    /// Grup/Lisans kodu ile bağlan: cihazları sunucudan çek; birden çok çevrimiçi cihaz varsa
    /// kullanıcıya tek cihaz seçtir, sonra o cihaza sunucudan alınan kimlik+parolayla bağlan.
    /// </summary>
    private async Task LisansKoduylaBaglanAsync(string kod)
    {
        // A server session is required before any device lookup.
        if (_sunucu?.Oturum is null) { Durum = Metinler.Al("LisansGirisGerek"); return; }
        Mesgul = true;
        try
        {
            Durum = Metinler.Bicim("LisansBaglaniyor", kod);
            var liste = await _sunucu.LisansCihazlariAsync(kod);
            // Only online devices count. With zero it stops with a status. With one, that device
            // is used without asking. With more, the window lets the user pick, and a cancel
            // (null) clears the status.
            var cevrimici = liste.Where(c => c.Cevrimici).ToList();
            if (cevrimici.Count == 0) { Durum = Metinler.Al("LisansCihazYok"); return; }
            var secilen = cevrimici.Count == 1 ? cevrimici[0] : _pencere.CihazSec(cevrimici);
            if (secilen is null) { Durum = ""; return; }
            // The ID and password come from the server for the chosen device; the user's
            // `HedefParola` is not used on this path.
            var hedef = await _sunucu.BaglantiBilgisiAsync(kod, secilen.Id);
            var sonuc = await _baglanti.BaglanAsync(IdBicimi.Rakamlar(hedef.Id), hedef.Parola, _mod);
            Durum = sonuc.Basarili
                ? Metinler.Bicim("BaglantiKuruldu", IdBicimi.Bicimle(secilen.Id))
                : Metinler.Bicim("BaglantiHata", sonuc.Mesaj ?? "");
        }
        catch (InvalidOperationException ex) { Durum = Metinler.Bicim("BaglantiHata", ex.Message); }
        finally { Mesgul = false; }
    }

    private void BeklemeyiGuncelle()
    {
        // Runs on the UI thread, either directly or through the dispatcher queue from the
        // constructor handler.
        _bekleme = _baglanti.Bekleme;
        Bildir(nameof(KendiId));
        Bildir(nameof(GeciciParola));
        Bildir(nameof(GosterilenParola));
    }
}
