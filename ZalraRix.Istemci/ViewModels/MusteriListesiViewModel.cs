/*
 * A WPF view model for a searchable device list that loads devices, license details and the user's
 * own session from the server, then flattens them into one list of group headers followed by
 * device rows. _tumu is the master copy. Loading, the add, edit and delete commands, and
 * online-status events change it, and each change ends in SatirlariOlustur, which rebuilds
 * Satirlar from the current search text, the online-only filter and the collapsed groups. Server
 * and connection events are posted to the captured UI context before they touch state. Commands
 * wrap connect, file transfer, CRUD, ID copy and help-menu actions, and route failures to the
 * status text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>Müşteri listesi ekranı — satırlar grup başlığı + cihaz olarak tek listede.</summary>
public sealed class MusteriListesiViewModel : ViewModelTabani
{
    private readonly ISunucuIstemcisi _sunucu;
    private readonly IBaglantiYoneticisi _baglanti;
    private readonly IAyarDeposu _ayarlar;
    private readonly IPencereHizmeti _pencere;
    // Yardım menüsünün hizmetleri — verilmemiş olabilir.
    private readonly IYardimHizmetleri? _yardim;
    /// <summary>
    /// Captured at construction, so the view model must be created on the UI thread for events to
    /// be marshalled. Off that thread the cast yields null and handlers run inline on whatever
    /// thread raised them. The type is matched by name so the constructor does not load WindowsBase.
    /// </summary>
    private readonly SynchronizationContext? _baglam =
        SynchronizationContext.Current is { } b && b.GetType().Name == nameof(DispatcherSynchronizationContext) ? b : null;

    private static readonly CompareInfo Karsilastirma = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;

    /// <summary>
    /// Holds keys in the "Tur|Grubu" form built by SatirlariOlustur. Entries persist across
    /// rebuilds and reloads, and they are ignored while a search is active.
    /// </summary>
    private readonly HashSet<string> _kapaliGruplar = new();
    /// <summary>
    /// The master list. TumCihazlar hands out this same list, so callers see in-place changes, but
    /// YukleAsync replaces it with a new instance.
    /// </summary>
    private List<CihazKaydi> _tumu = new();
    private IReadOnlyList<SatirViewModel> _satirlar = Array.Empty<SatirViewModel>();

    public MusteriListesiViewModel(
        ISunucuIstemcisi sunucu, IBaglantiYoneticisi baglanti, IAyarDeposu ayarlar, IPencereHizmeti pencere, IYardimHizmetleri? yardim = null)
    {
        _yardim = yardim;
        _sunucu = sunucu;
        _baglanti = baglanti;
        _ayarlar = ayarlar;
        _pencere = pencere;

        // The tuple carries the device ID (Item1) and the new online flag (Item2), matching
        // CevrimiciGuncelle's parameters.
        _sunucu.CevrimiciDegisti += (_, e) => UIdeCalistir(() => CevrimiciGuncelle(e.Item1, e.Item2));
        _baglanti.GelenBaglanti += (_, e) => UIdeCalistir(() => GelenBaglantiBildir(e));

        // Async commands pass failures to Hata, which writes the message into DurumMetni. Device
        // commands resolve their target through CihazBul, preferring the row passed as the
        // parameter and falling back to the selection.
        YenileKomutu = new ZamanUyumsuzKomut(YukleAsync, Hata);
        BaglanKomutu = new ZamanUyumsuzKomut(p => BaglanAsync(CihazBul(p)), Hata);
        DosyaAktarKomutu = new ZamanUyumsuzKomut(p => DosyaAktarAsync(CihazBul(p)), Hata);
        YeniEkleKomutu = new ZamanUyumsuzKomut(YeniEkleAsync, Hata);
        DuzenleKomutu = new ZamanUyumsuzKomut(p => DuzenleAsync(CihazBul(p)), Hata);
        SilKomutu = new ZamanUyumsuzKomut(p => SilAsync(CihazBul(p)), Hata);
        IdKopyalaKomutu = new Komut(p => IdKopyala(CihazBul(p)));
        // A device row passed or selected gives null here, so GrupAcKapat returns without changing
        // anything.
        GrupAcKapatKomutu = new Komut(p => GrupAcKapat(p as GrupSatiri ?? Secilen as GrupSatiri));
        AnaFormKomutu = new Komut(() => _pencere.AnaFormGoster());
        AyarlarKomutu = new Komut(() => _pencere.AyarlarGoster());
        WebDestekKomutu = new Komut(() => _pencere.WebDestekAc());
        // The command parameter is formatted into the "coming soon" message.
        BilgiKomutu = new Komut(p => _pencere.Mesaj(Metinler.Bicim("YakindaMesaji", p)));

        // Without help services, the update command shows a fixed message, and the log, video and
        // about commands do nothing.
        GuncelleKomutu = new ZamanUyumsuzKomut(async () => { if (_yardim != null) await _yardim.GuncelleAsync(); else _pencere.Mesaj("Güncelleme yok."); }, Hata);
        GunlukKomutu = new Komut(() => _yardim?.GunlukGoster());
        VideoKomutu = new Komut(() => _yardim?.VideoAc());
        HakkindaKomutu = new Komut(() => _yardim?.HakkindaGoster());
    }

    /// <summary>Ana formu gösterir.</summary>
    public Komut AnaFormKomutu { get; }

    /// <summary>Menüdeki 'Ayarlar' kısayolu.</summary>
    public Komut AyarlarKomutu { get; }
    /// <summary>Menüdeki 'Web Destek Paneli' kısayolu.</summary>
    public Komut WebDestekKomutu { get; }

    /// <summary>Yakında gelecek işlev için geçici mesaj.</summary>
    public Komut BilgiKomutu { get; }

    /// <summary>Manuel "güncellemeleri denetle".</summary>
    public ZamanUyumsuzKomut GuncelleKomutu { get; }
    /// <summary>"Cihaz günlüğü".</summary>
    public Komut GunlukKomutu { get; }
    /// <summary>"Video".</summary>
    public Komut VideoKomutu { get; }
    /// <summary>"Hakkında".</summary>
    public Komut HakkindaKomutu { get; }

    /// <summary>Video menü öğesi — video yoksa görünmez.</summary>
    public Visibility VideoGorunur => _yardim?.VideoVar == true ? Visibility.Visible : Visibility.Collapsed;
    public Komut IdKopyalaKomutu { get; }
    /// <summary>Bir grup başlığının açık/kapalı durumunu değiştirir.</summary>
    public Komut GrupAcKapatKomutu { get; }

    public ZamanUyumsuzKomut YenileKomutu { get; }
    public ZamanUyumsuzKomut BaglanKomutu { get; }
    public ZamanUyumsuzKomut DosyaAktarKomutu { get; }
    public ZamanUyumsuzKomut YeniEkleKomutu { get; }
    public ZamanUyumsuzKomut DuzenleKomutu { get; }
    public ZamanUyumsuzKomut SilKomutu { get; }

    /// <summary>Listede gösterilen satırlar (grup başlıkları + cihazlar).</summary>
    public IReadOnlyList<SatirViewModel> Satirlar
    {
        get => _satirlar;
        private set => Ata(ref _satirlar, value);
    }

    /// <summary>Seçili satır — cihaz ya da grup başlığı.</summary>
    public SatirViewModel? Secilen
    {
        get => _secilen;
        // The right-hand text depends on the selection, so a selection change must also notify
        // SagDurumMetni.
        set { if (Ata(ref _secilen, value)) Bildir(nameof(SagDurumMetni)); }
    }
    private SatirViewModel? _secilen;

    public string DurumMetni
    {
        get => _durum;
        private set => Ata(ref _durum, value);
    }
    private string _durum = "";

    public string KendiDurumMetni
    {
        get => _kendiDurum;
        private set => Ata(ref _kendiDurum, value);
    }
    private string _kendiDurum = "";

    public string LimitMetni
    {
        get => _limitMetni;
        private set => Ata(ref _limitMetni, value);
    }
    private string _limitMetni = "";

    public string LisansMetni
    {
        get => _lisansMetni;
        private set => Ata(ref _lisansMetni, value);
    }
    private string _lisansMetni = "";

    public string AltDurumMetni
    {
        get => _altDurum;
        // SagDurumMetni falls back to this value, so it is notified as well.
        private set { if (Ata(ref _altDurum, value)) Bildir(nameof(SagDurumMetni)); }
    }
    private string _altDurum = "";

    /// <summary>Sağ taraftaki canlı mesaj — seçiliyse o cihaz, değilse genel özet ("X cihaz • Y çevrimiçi").</summary>
    public string SagDurumMetni
    {
        get
        {
            // When nothing is selected, or a group header is, the filtered "X devices • Y online"
            // summary is shown.
            if (_secilen is not CihazSatiri cs) return _altDurum;
            return Metinler.Bicim("SeciliOzet", cs.Ad, cs.IdBicimli);
        }
    }

    public bool Yukleniyor
    {
        get => _yukleniyor;
        private set => Ata(ref _yukleniyor, value);
    }
    private bool _yukleniyor;

    /// <summary>Arama metni — her değişiklikte satırlar yeniden kurulur.</summary>
    public string Arama
    {
        get => _arama;
        // Null becomes "", so Eslesir and the search check never receive null.
        set { if (Ata(ref _arama, value ?? "")) SatirlariOlustur(); }
    }
    private string _arama = "";

    /// <summary>Yalnız çevrimiçi cihazları göster.</summary>
    public bool SadeceCevrimici
    {
        get => _sadeceCevrimici;
        set { if (Ata(ref _sadeceCevrimici, value)) SatirlariOlustur(); }
    }
    private bool _sadeceCevrimici;

    /// <summary>Sihirbaz ve düzenleme ekranındaki "Buradan seç" için sunucuya gitmeden okunan tam liste.</summary>
    public IReadOnlyList<CihazKaydi> TumCihazlar => _tumu;

    /// <summary>Sunucudan cihaz listesi, lisans bilgisi ve kendi oturum durumu alınır.</summary>
    public async Task YukleAsync()
    {
        // The flag is set before the try and cleared in finally, so it drops even when a server
        // call throws.
        Yukleniyor = true;
        DurumMetni = Metinler.Al("DurumYukleniyor");

        try
        {
            // Copied into a List so the CRUD methods and online updates can change it in place.
            _tumu = (await _sunucu.CihazlariGetirAsync()).ToList();
            // Runs after the device list is stored, because LimitMetni counts _tumu.
            LisansGoster(await _sunucu.LisansBilgisiAsync());
            var oturum = _sunucu.Oturum;
            KendiDurumMetni = oturum == null
                ? Metinler.Al("DurumCevrimdisi")
                : Metinler.Bicim("KendiDurum", oturum.AdSoyad);

            SatirlariOlustur();
            DurumMetni = Metinler.Al("DurumHazir");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation skips this status update. Other errors are shown and then rethrown, so
            // a command's Hata handler writes the same message again.
            DurumMetni = Metinler.Bicim("DurumHata", ex.Message);
            throw;
        }
        finally
        {
            Yukleniyor = false;
        }
    }

    private void LisansGoster(LisansBilgisi l)
    {
        // The count covers every device, not just the filtered rows. For example, 12 devices with
        // a limit of 20 pass 12 and 20 to the "LimitSayaci" format.
        LimitMetni = Metinler.Bicim("LimitSayaci", _tumu.Count, l.CihazLimiti);
        LisansMetni = l.Aktif ? Metinler.Bicim("LisansPaket", l.Paket) : Metinler.Al("LisansYok");
    }

    #region Gruplama

    /// <summary>
    /// Sets the header order: Yetkililer, Firma, CalismaArkadaslari. Every other type, Musteriler
    /// included, shares rank 3.
    /// </summary>
    private static int Sira(GrupTuru t) => t switch
    {
        GrupTuru.Yetkililer => 0,
        GrupTuru.Firma => 1,
        GrupTuru.CalismaArkadaslari => 2,
        _ => 3,
    };

    /// <summary>Arama metni cihazla eşleşiyor mu — ad, yetkili, telefon, not, firma grubu ve ID.</summary>
    internal static bool Eslesir(CihazKaydi c, string ara)
    {
        // Empty or whitespace-only search text matches every device.
        if (string.IsNullOrWhiteSpace(ara)) return true;
        ara = ara.Trim();
        // The ID check below uses this value only when it is non-empty and exactly as long as the
        // search text with spaces removed. If "123 456" yields "123456", both lengths are 6 and
        // the device ID is searched ordinally for it.
        var rakamlar = IdBicimi.Rakamlar(ara);
        // Null or empty fields never match. Other fields use a Turkish-rules, case-insensitive
        // substring search.
        bool metinde(string? m) => !string.IsNullOrEmpty(m) && Karsilastirma.IndexOf(m, ara, CompareOptions.IgnoreCase) >= 0;

        if (metinde(c.Ad) || metinde(c.Yetkili) || metinde(c.Telefon) || metinde(c.Not))
            return true;

        // Grup adı yalnız firma gruplarında aranır.
        if (c.Tur == GrupTuru.Firma && metinde(c.Grup))
            return true;

        // Yalnız rakamlardan (ve boşluklardan) oluşan arama cihaz ID'sinde de aranır.
        return rakamlar.Length > 0 && rakamlar.Length == ara.Replace(" ", "").Length && c.Id.Contains(rakamlar, StringComparison.Ordinal);
    }

    /// <summary>Grup başlığının gösterilen metni — bilinen üç grup çevrilerek, diğerleri kendi haliyle.</summary>
    public static string GrupBasligi(GrupTuru tur, string grup) => tur switch
    {
        GrupTuru.Yetkililer => Metinler.Al("GrupYetkililer"),
        GrupTuru.CalismaArkadaslari => Metinler.Al("GrupCalisma"),
        GrupTuru.Musteriler => Metinler.Al("GrupMusteriler"),
        _ => grup,
    };

    /// <summary>Satırlar arama + çevrimiçi süzgecine göre yeniden kurulur. Grup başlığı cihazlardan önce gelir.</summary>
    public void SatirlariOlustur()
    {
        // An active search opens every group, so collapsed groups cannot hide matches.
        bool ariyor = !string.IsNullOrWhiteSpace(_arama);

        // Both filters apply before grouping, so header counts reflect only the surviving devices.
        var cihazlar = _tumu.Where(c => (!_sadeceCevrimici || c.Cevrimici) && Eslesir(c, _arama)).ToList();

        var liste = new List<SatirViewModel>();
        // Only Firma devices keep their group name in the key. Every other type collapses into one
        // group per type with an empty name. Groups sort by Sira, then by name case-insensitively
        // under Turkish rules.
        foreach (var g in cihazlar
            .GroupBy(c => (c.Tur, Grubu: c.Tur == GrupTuru.Firma ? c.Grup : ""))
            .OrderBy(g => Sira(g.Key.Tur))
            .ThenBy(g => g.Key.Grubu, StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true)))
        {
            // The key uses the enum name, for example "Yetkililer|" or "Firma|X". GrupAcKapat
            // toggles by this key.
            string anahtar = $"{g.Key.Tur}|{g.Key.Grubu}";
            bool acik = ariyor || !_kapaliGruplar.Contains(anahtar); // arama varken hepsi açık
            // The header is added even when its group is collapsed, showing the total and online
            // counts, so the group can be reopened.
            liste.Add(new GrupSatiri(anahtar, GrupBasligi(g.Key.Tur, g.Key.Grubu), g.Count(), g.Count(c => c.Cevrimici), acik));
            if (!acik)
                continue;
            foreach (var c in g.OrderBy(c => c.Ad, StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true)))
                liste.Add(new CihazSatiri(c));
        }

        Satirlar = liste;
        // Uses the filtered counts, so the summary changes with the search and the online-only
        // filter.
        AltDurumMetni = Metinler.Bicim("AltDurum", cihazlar.Count, cihazlar.Count(c => c.Cevrimici));
    }

    /// <summary>Bir grup başlığının açık/kapalı durumunu değiştirir.</summary>
    public void GrupAcKapat(GrupSatiri? g)
    {
        if (g == null) return;
        // Remove returns false when the key is absent, so a single call toggles between collapsed
        // and open.
        if (!_kapaliGruplar.Remove(g.Anahtar))
            _kapaliGruplar.Add(g.Anahtar);
        SatirlariOlustur();
    }

    #endregion

    #region Olaylar

    private void CevrimiciGuncelle(string id, bool cevrimici)
    {
        // Unknown IDs are ignored. An unchanged flag returns early to avoid a needless rebuild.
        int i = _tumu.FindIndex(c => c.Id == id);
        if (i < 0 || _tumu[i].Cevrimici == cevrimici)
            return;
        // CihazKaydi is a record, so a modified copy replaces the entry. Existing rows keep the
        // old instance until the rebuild.
        _tumu[i] = _tumu[i] with { Cevrimici = cevrimici };
        SatirlariOlustur();
    }

    private void GelenBaglantiBildir(GelenBaglantiOlayi e)
    {
        // Settings are read on every incoming-connection event, so a changed notification setting
        // applies to the next event.
        if (_ayarlar.AyarlariYukle().BaglantiBildirimi)
            DurumMetni = Metinler.Bicim("GelenBaglanti", e.Teknisyen);
    }

    private void UIdeCalistir(Action eylem)
    {
        // With no UI context, the action runs inline on the raising thread. Otherwise Post queues
        // it to run later on the UI thread.
        if (_baglam == null) eylem();
        else _baglam.Post(_ => eylem(), null);
    }

    #endregion

    #region Bağlan + Dosya Aktar

    /// <summary>Komut parametresinden ya da seçili satırdan CihazKaydi çıkarır.</summary>
    private CihazKaydi? CihazBul(object? p) => ((p as CihazSatiri) ?? Secilen as CihazSatiri)?.Cihaz;

    private void Hata(Exception e) => DurumMetni = Metinler.Bicim("DurumHata", e.Message);

    /// <summary>Dışarıdan (QR) gelen bir ID ile bilinen ya da elle oluşturulan bir cihaza bağlanır.</summary>
    public Task IdyeBaglanAsync(string id)
    {
        // ID biçimi (yalnız rakam) doğrulanır.
        if (!IdBicimi.Dogrula(id, out var duzeltilmis))
            throw new InvalidOperationException(Metinler.Al("IdBicimiHata"));
        // The corrected form is used for the lookup, so a differently formatted ID still finds a
        // known device. An unknown ID gets a temporary record that is never added to _tumu, and
        // its flag set to true skips the password prompt.
        id = duzeltilmis!;

        var cihaz = _tumu.FirstOrDefault(x => x.Id == id)
                    ?? new CihazKaydi { Id = id, Ad = IdBicimi.Bicimle(id), BaglanirkenParolaSorma = true };
        return BaglanAsync(cihaz);
    }

    public async Task BaglanAsync(CihazKaydi? c)
    {
        if (c == null) return;

        string? parola = null;
        // A password is requested only when BaglanirkenParolaSorma is false. A null from the
        // prompt means it was cancelled, and the method exits without changing the status.
        if (!c.BaglanirkenParolaSorma)
        {
            parola = _pencere.ParolaIste(Metinler.Bicim("ParolaIsteBaslik", c.Ad));
            if (parola == null) return;
        }

        DurumMetni = Metinler.Bicim("Baglaniyor", c.Ad);
        // Always connects in Bakim mode. A failure comes back in the result, with an empty message
        // substituted when Mesaj is null.
        var sonuc = await _baglanti.BaglanAsync(c.Id, parola, BaglantiModu.Bakim);
        DurumMetni = sonuc.Basarili
            ? Metinler.Bicim("BaglantiKuruldu", c.Ad)
            : Metinler.Bicim("BaglantiHata", sonuc.Mesaj ?? "");
    }

    public async Task DosyaAktarAsync(CihazKaydi? c)
    {
        if (c == null) return;

        string? parola = null;
        if (!c.BaglanirkenParolaSorma)
        {
            parola = _pencere.ParolaIste(Metinler.Bicim("ParolaIsteBaslik", c.Ad));
            if (parola == null) return;
        }

        // Unlike BaglanAsync, no "connecting" status is shown first; only the result is reported.
        var sonuc = await _baglanti.DosyaAktarAsync(c.Id, parola);
        DurumMetni = sonuc.Basarili
            ? Metinler.Bicim("DosyaAktarBasladi", c.Ad)
            : Metinler.Bicim("BaglantiHata", sonuc.Mesaj ?? "");
    }

    #endregion

    #region CRUD

    /// <summary>Yeni cihaz kaydı ekler.</summary>
    public async Task YeniEkleAsync()
    {
        // Passes every existing ID and no record. DuzenleAsync instead leaves out the edited
        // device's own ID and passes the record.
        var d = new CihazDuzenleViewModel(MevcutGruplar(),
            _tumu.Select(c => c.Id), null);
        if (!_pencere.CihazDuzenleGoster(d)) return;

        // The server's returned record is stored, not the form's data. The license is then
        // refreshed because the device count changed.
        var eklenen = await _sunucu.CihazEkleAsync(d.KayitOlustur(), d.KaliciParolaDegeri);
        _tumu.Add(eklenen);
        await LisansYenileAsync();
        SatirlariOlustur();
        DurumMetni = Metinler.Bicim("KayitEklendi", eklenen.Ad);
    }

    public async Task DuzenleAsync(CihazKaydi? c)
    {
        if (c == null) return;

        var d = new CihazDuzenleViewModel(MevcutGruplar(), _tumu.Where(x => x.Id != c.Id).Select(x => x.Id), c);
        if (!_pencere.CihazDuzenleGoster(d)) return;

        var guncellenen = await _sunucu.CihazGuncelleAsync(d.KayitOlustur(), d.KaliciParolaDegeri);
        // The entry is found by its old ID. If it is no longer in _tumu, the server's result is
        // not stored locally. Editing does not refresh the license.
        int i = _tumu.FindIndex(x => x.Id == c.Id);
        if (i >= 0)
            _tumu[i] = guncellenen;
        SatirlariOlustur();
        DurumMetni = Metinler.Bicim("KayitGuncellendi", guncellenen.Ad);
    }

    public async Task SilAsync(CihazKaydi? c)
    {
        if (c == null) return;
        if (!_pencere.Onayla(Metinler.Bicim("SilOnay", c.Ad))) return;

        // The server delete runs first. Local removal and the license refresh happen only if it
        // does not throw.
        await _sunucu.CihazSilAsync(c.Id);
        _tumu.RemoveAll(x => x.Id == c.Id);
        await LisansYenileAsync();
        SatirlariOlustur();
        DurumMetni = Metinler.Bicim("KayitSilindi", c.Ad);
    }

    public void IdKopyala(CihazKaydi? c)
    {
        if (c == null) return;
        // The ID is copied in its formatted form, the same form shown when a placeholder name is
        // built from an ID.
        _pencere.PanoyaKopyala(IdBicimi.Bicimle(c.Id));
        DurumMetni = Metinler.Al("IdKopyalandi");
    }

    private async Task LisansYenileAsync()
    {
        // Recomputes LimitMetni from the current _tumu.Count, so callers run it after changing the
        // list.
        var l = await _sunucu.LisansBilgisiAsync();
        LisansGoster(l);
    }

    /// <summary>Sabit üç grup ve mevcut firma gruplarından oluşan grup adı seçenekleri.</summary>
    private IReadOnlyList<string> MevcutGruplar() => new[]
    {
        Metinler.Al("GrupYetkililer"), Metinler.Al("GrupCalisma"), Metinler.Al("GrupMusteriler"),
    }.Concat(_tumu.Where(c => c.Tur == GrupTuru.Firma).Select(c => c.Grup)
        .Distinct().OrderBy(x => x, StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true))).ToList();

    #endregion
}
