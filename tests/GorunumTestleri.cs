using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Sahte;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Testler;

/// <summary>Records what the view models ask of the window service; answers are set by the test.</summary>
internal sealed class KayitliPencere : IPencereHizmeti
{
    /// <summary>
    /// Confirmations succeed unless a test sets false, and every prompt is kept so prompts can be
    /// counted.
    /// </summary>
    public bool OnayCevabi = true;
    public string? Pano;
    public readonly List<string> Onaylar = [];
    public bool GirisGoster() => false;
    public void AnaFormGoster() { }
    /// <summary>
    /// By default the editor is cancelled; tests replace this to fill fields and call Kaydet.
    /// </summary>
    public Func<CihazDuzenleViewModel, bool> Duzenle = _ => false;
    public bool CihazDuzenleGoster(CihazDuzenleViewModel vm) => Duzenle(vm);
    public void AyarlarGoster() { }
    public readonly List<string> Mesajlar = [];
    public void Mesaj(string metin) => Mesajlar.Add(metin);
    public bool Onayla(string metin) { Onaylar.Add(metin); return OnayCevabi; }
    public string? ParolaIste(string baslik) => null;
    public LisansCihazi? CihazSec(IReadOnlyList<LisansCihazi> cihazlar) => null;
    public void PanoyaKopyala(string metin) => Pano = metin;
    public string? PanodanOku() => Pano;
    public void WebDestekAc() { }
    public void AdresAc(string adres) { }
}

/// <summary>Records service requests and answers each with the given result.</summary>
internal sealed class KayitliHizmet(bool sonuc) : IHizmetYonetimi
{
    public readonly List<HizmetIstegi> Istekler = [];
    /// <summary>
    /// Requests are recorded before answering, so they are counted even when the answer is false.
    /// </summary>
    public Task<bool> UygulaAsync(HizmetIstegi istek) { Istekler.Add(istek); return Task.FromResult(sonuc); }
}

/// <summary>
/// ZalraRix.Istemci's windows: their XAML is read as plain XML and checked against the view models by
/// reflection, and the view models' jobs run through the project's fakes; no WPF type is touched.
/// </summary>
public class GorunumTestleri
{
    private static string Gorunumler()
    {
        // Walks up from the test binary folder until a ZalraRix.Istemci folder is found beside it.
        // The tests therefore must run from somewhere below the folder that holds the client
        // project.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "ZalraRix.Istemci"))) d = d.Parent!;
        return Path.Combine(d.FullName, "ZalraRix.Istemci", "Gorunumler");
    }

    // ---------- XAML: every binding names a member of its view model, every text has its key ----------

    /// <summary>Attributes whose binding writes back by default, so the property needs a public setter.</summary>
    private static bool IkiYonlu(XAttribute a) =>
        a.Name.LocalName is "IsChecked" or "SelectedItem" or "SelectedValue" or "SifreYardimcisi.Parola"
        || (a.Name.LocalName == "Text" && a.Parent!.Name.LocalName is "TextBox" or "ComboBox");

    [Theory]
    [InlineData("AnaFormPenceresi", typeof(AnaFormViewModel))]
    [InlineData("AnaPencere", typeof(MusteriListesiViewModel))]
    [InlineData("AyarlarPenceresi", typeof(AyarlarViewModel))]
    [InlineData("CihazDuzenlePenceresi", typeof(CihazDuzenleViewModel))]
    [InlineData("GirisPenceresi", typeof(GirisViewModel))]
    public void Pencere_baglamalari_ve_metinleri_gorunum_modeline_ve_kaynaga_uyar(string pencere, Type vm)
    {
        var xaml = XDocument.Load(Path.Combine(Gorunumler(), pencere + ".xaml"));
        var hatalar = new List<string>();
        int baglama = 0, metin = 0;
        foreach (var a in xaml.Descendants().SelectMany(e => e.Attributes()))
        {
            // Only a value that is one whole {Binding ...} matches. Group 1 is the path up to the
            // first comma or brace, and group 2 is the rest. For example, "{Binding Arama,
            // Mode=OneWay}" gives "Arama" and ", Mode=OneWay".
            var m = Regex.Match(a.Value, @"^\{Binding\s*([^,}]*)(.*)\}$");
            // "{Binding}" binds the DataContext itself and names no member, so it is neither
            // counted nor checked.
            if (m.Success && m.Groups[1].Value.Length > 0)
            {
                baglama++;
                var yol = m.Groups[1].Value.Trim();
                var tip = vm;
                // Bindings through RelativeSource or ElementName must start with DataContext. to
                // reach the window's view model. Any other path is recorded as an error as it
                // stands.
                if (m.Groups[2].Value.Contains("RelativeSource") || m.Groups[2].Value.Contains("ElementName"))
                {
                    // Reaches the window's view model from inside a template.
                    if (!yol.StartsWith("DataContext.")) { hatalar.Add(yol); continue; }
                    // For example, "DataContext.Arama" becomes "Arama", which is then checked on
                    // the window's view model.
                    yol = yol["DataContext.".Length..];
                }
                else if (a.Parent!.AncestorsAndSelf().FirstOrDefault(e => e.Name.LocalName == "DataTemplate")
                             ?.Attribute("DataType")?.Value is { } veriTipi)
                {
                    // A DataType such as "{x:Type vm:CihazSatiri}" yields the word between the
                    // last colon and the closing brace. That word is looked up in the ViewModels
                    // namespace. An unknown name leaves tip null, so the test throws instead of
                    // listing an error.
                    tip = vm.Assembly.GetType("ZalraRix.Istemci.ViewModels." + Regex.Match(veriTipi, @":(\w+)\}$").Groups[1].Value)!;
                }
                var ozellik = tip.GetProperty(yol, BindingFlags.Public | BindingFlags.Instance);
                // Attributes that write back by default need a public setter unless the binding
                // says Mode=OneWay.
                if (ozellik is null) hatalar.Add($"{tip.Name}.{yol} yok");
                else if (IkiYonlu(a) && !m.Groups[2].Value.Contains("Mode=OneWay") && ozellik.GetSetMethod() is null)
                    hatalar.Add($"{tip.Name}.{yol} yazılamaz");
            }
            var k = Regex.Match(a.Value, @"^\{m:Metin (\w+)\}$");
            if (k.Success)
            {
                metin++;
                // A text starting with '!' is taken as the sign of an unknown key.
                if (Metinler.Al(k.Groups[1].Value).StartsWith('!')) hatalar.Add(k.Groups[1].Value + " metni yok");
            }
        }
        // Guards against passing vacuously: a moved file or a regex that stops matching would
        // leave both counts at zero.
        Assert.True(baglama > 3 && metin > 0, pencere);
        Assert.Empty(hatalar);
    }

    // ---------- Sign-in ----------

    [Fact]
    public async Task Giris_hatirlanir_ve_sonraki_acilista_kendiliginden_yapilir()
    {
        var depo = new BellekAyarDeposu();
        var sunucu = new SahteSunucuIstemcisi();
        var vm = new GirisViewModel(sunucu, depo, new KayitliPencere());
        bool? kapat = null;
        vm.KapatIstendi += s => kapat = s;
        // The spaces around the main user name are trimmed before storing, as the stored "firma"
        // shows.
        vm.AnaKullanici = " firma ";
        vm.AltKullanici = "ali";
        vm.Parola = "gizli1";
        vm.OtoGiris = true; // turns remember on too
        Assert.True(await vm.GirisYapAsync());
        Assert.True(kapat);
        Assert.Equal("ali", sunucu.Oturum!.AdSoyad);
        Assert.Equal(new KayitliGiris("firma", "ali", "gizli1", true, true), depo.KayitliGirisYukle());

        // A fresh view model on the same store fills its fields from the stored sign-in.
        var sonraki = new GirisViewModel(new SahteSunucuIstemcisi(), depo, new KayitliPencere());
        Assert.Equal(("firma", "gizli1", true), (sonraki.AnaKullanici, sonraki.Parola, sonraki.OtoGiris));
        Assert.True(await sonraki.OtoGirisDeneAsync());

        // Signing in with remember off forgets the stored sign-in.
        sonraki.Hatirla = false;
        // Turning Hatirla off also turns OtoGiris off, the reverse of setting OtoGiris.
        Assert.False(sonraki.OtoGiris);
        Assert.True(await sonraki.GirisYapAsync());
        Assert.Null(depo.KayitliGirisYukle());
    }

    /// <summary>
    /// With a null key, the server's own message is expected word for word.
    /// </summary>
    [Theory]
    [InlineData(" ", "gizli1", "HataAnaKullanici")]
    [InlineData("firma", "", "HataParolaGerekli")]
    [InlineData("firma", "123", null)] // the server refuses the password
    public async Task Giris_reddedilince_hata_gosterir_ve_hicbir_sey_saklamaz(string ana, string parola, string? anahtar)
    {
        var depo = new BellekAyarDeposu();
        var sunucu = new SahteSunucuIstemcisi();
        var vm = new GirisViewModel(sunucu, depo, new KayitliPencere()) { AnaKullanici = ana, Parola = parola, Hatirla = true };
        var kapandi = false;
        vm.KapatIstendi += _ => kapandi = true;
        Assert.False(await vm.GirisYapAsync());
        Assert.Equal(anahtar is null ? "Kullanıcı adı veya parola hatalı." : Metinler.Al(anahtar), vm.Hata);
        // A failed sign-in leaves the window open, the busy flag cleared and Basarili false.
        Assert.False(kapandi || vm.Mesgul || vm.Basarili);
        Assert.Null(depo.KayitliGirisYukle());
        Assert.Null(sunucu.Oturum);
    }

    // ---------- Main form: connect by id, temporary password ----------

    [Fact]
    public async Task AnaForm_bicimli_kimlige_parolayla_baglanir()
    {
        var baglanti = new SahteBaglantiYoneticisi();
        var vm = new AnaFormViewModel(baglanti, new KayitliPencere()) { HedefId = "123456789", HedefParola = "abc" };
        // Nine digits are regrouped in threes for display, while the connection receives digits
        // only.
        Assert.Equal("123 456 789", vm.HedefId);
        await vm.BaglanAsync();
        Assert.Equal(("123456789", "abc"), (baglanti.SonId, baglanti.SonParola));
        Assert.Equal(Metinler.Bicim("BaglantiKuruldu", "123 456 789"), vm.Durum);
        Assert.False(vm.Mesgul);
    }

    /// <summary>
    /// "12345" fails local checks and never reaches the connection. "482931076" is the fake's own
    /// id, as the copy below shows, so the connection refuses it.
    /// </summary>
    [Theory]
    [InlineData("12345", 0)] // not nine digits: never sent
    [InlineData("482931076", 1)] // own id: the connection refuses
    public async Task AnaForm_gecersiz_ya_da_reddedilen_kimligi_durumda_bildirir(string id, int cagri)
    {
        var baglanti = new SahteBaglantiYoneticisi();
        var vm = new AnaFormViewModel(baglanti, new KayitliPencere()) { HedefId = id };
        await vm.BaglanAsync();
        Assert.Equal(cagri, baglanti.BaglanSayisi);
        Assert.Equal(cagri == 0 ? Metinler.Al("HataIdGecersiz") : Metinler.Bicim("BaglantiHata", "Kendi cihazınıza bağlanamazsınız."), vm.Durum);
        Assert.Null(baglanti.SonParola);
    }

    [Fact]
    public async Task AnaForm_gecici_parolayi_yeniler_maskeler_ve_kopyalar()
    {
        var baglanti = new SahteBaglantiYoneticisi();
        var pencere = new KayitliPencere();
        var vm = new AnaFormViewModel(baglanti, pencere);
        var bildirilen = new List<string?>();
        vm.PropertyChanged += (_, e) => bildirilen.Add(e.PropertyName);
        await vm.YenileAsync();
        Assert.Equal(baglanti.Bekleme.GeciciParola, vm.GeciciParola);
        // GosterilenParola is derived, so it must be announced when GeciciParola changes or the
        // bound text would stay stale.
        Assert.Contains(nameof(vm.GosterilenParola), bildirilen);
        Assert.Equal(Metinler.Al("ParolaYenilendi"), vm.Durum);
        Assert.Equal("••••••", vm.GosterilenParola);
        vm.ParolaGorunur = true;
        Assert.Equal(vm.GeciciParola, vm.GosterilenParola);
        vm.GeciciParolaKopyala();
        Assert.Equal(vm.GeciciParola, pencere.Pano);
        vm.KendiIdKopyala();
        Assert.Equal("482 931 076", pencere.Pano);
    }

    // ---------- Customer list: load, search, online filter, add, edit, delete ----------

    private static async Task<(MusteriListesiViewModel, SahteSunucuIstemcisi, KayitliPencere)> Liste()
    {
        var sunucu = new SahteSunucuIstemcisi();
        var pencere = new KayitliPencere();
        var vm = new MusteriListesiViewModel(sunucu, new SahteBaglantiYoneticisi(), new BellekAyarDeposu(), pencere);
        await vm.YukleAsync();
        return (vm, sunucu, pencere);
    }

    /// <summary>
    /// Satirlar mixes group headers with device rows, and only device rows are returned.
    /// </summary>
    private static List<CihazSatiri> Cihazlar(MusteriListesiViewModel vm) => vm.Satirlar.OfType<CihazSatiri>().ToList();

    [Fact]
    public async Task Liste_yuklenir_gruplanir_ve_lisans_sayacini_gosterir()
    {
        var (vm, _, _) = await Liste();
        Assert.Equal(87, Cihazlar(vm).Count);
        // Firm groups sit between the authorised group and the work and customer groups. Çınar
        // comes between Boğaziçi and Doğa, as Turkish alphabetical order places it.
        Assert.Equal([Metinler.Al("GrupYetkililer"), "Akdeniz Manav", "Boğaziçi Restoran", "Çınar Market", "Doğa Eczanesi",
            Metinler.Al("GrupCalisma"), Metinler.Al("GrupMusteriler")], vm.Satirlar.OfType<GrupSatiri>().Select(g => g.Baslik));
        Assert.Equal((Metinler.Bicim("LimitSayaci", 87, 100), Metinler.Bicim("LisansPaket", "Pro"), Metinler.Al("DurumHazir"), false),
            (vm.LimitMetni, vm.LisansMetni, vm.DurumMetni, vm.Yukleniyor));
        // A closed group keeps its header but hides its three devices.
        vm.GrupAcKapat((GrupSatiri)vm.Satirlar[0]);
        // 87 − 3 = 84. The first group's header stays, so row 1 is already the next header.
        Assert.Equal(84, Cihazlar(vm).Count);
        Assert.IsType<GrupSatiri>(vm.Satirlar[1]);
    }

    [Fact]
    public async Task Liste_arar_cevrimici_suzer_ve_canli_durumu_izler()
    {
        var (vm, sunucu, _) = await Liste();
        // Search ignores letter case: "KASA 3" finds "Kasa 3".
        vm.Arama = "KASA 3";
        Assert.Equal(["Akdeniz Manav - Kasa 3", "Boğaziçi Restoran - Kasa 3", "Çınar Market - Kasa 3", "Doğa Eczanesi - Kasa 3"],
            Cihazlar(vm).Select(c => c.Ad));
        var id = vm.TumCihazlar[40].Id;
        // The id is searched in its spaced form, for example "123 456" for "123456789", so spaces
        // in the query are ignored.
        vm.Arama = id[..3] + " " + id[3..6];
        Assert.Contains(Cihazlar(vm), c => c.Cihaz.Id == id);

        vm.Arama = "";
        vm.SadeceCevrimici = true;
        Assert.Equal(vm.TumCihazlar.Count(c => c.Cevrimici), Cihazlar(vm).Count(c => c.Cevrimici));
        Assert.All(Cihazlar(vm), c => Assert.True(c.Cevrimici));
        var kapali = vm.TumCihazlar.First(c => !c.Cevrimici);
        // A status change pushed by the server updates the filtered list without a reload.
        sunucu.DurumDegistir(kapali.Id, true);
        Assert.Contains(Cihazlar(vm), c => c.Cihaz.Id == kapali.Id);
    }

    [Fact]
    public async Task Liste_cihaz_ekler_duzenler_ve_onayla_siler()
    {
        var (vm, sunucu, pencere) = await Liste();
        // Returning Onaylandi mirrors a dialog that closes only after a valid save. The new group
        // name gives a Firma group.
        pencere.Duzenle = d => { d.Grup = "Yeni Firma"; d.Ad = "Kasa X"; d.Id = "999000111"; d.Kaydet(); return d.Onaylandi; };
        await vm.YeniEkleAsync();
        var eklenen = Assert.Single(Cihazlar(vm), c => c.Cihaz.Id == "999000111").Cihaz;
        Assert.Equal((GrupTuru.Firma, "Yeni Firma"), (eklenen.Tur, eklenen.Grup));
        // The counter moves from 87 to 88.
        Assert.Equal((Metinler.Bicim("LimitSayaci", 88, 100), Metinler.Bicim("KayitEklendi", "Kasa X")), (vm.LimitMetni, vm.DurumMetni));

        // Returns true without calling Kaydet, so the edited fields are taken as they are.
        pencere.Duzenle = d => { d.Ad = "Kasa Y"; return true; };
        await vm.DuzenleAsync(eklenen);
        Assert.Equal("Kasa Y", (await sunucu.CihazlariGetirAsync()).Single(c => c.Id == "999000111").Ad);
        Assert.Contains(Cihazlar(vm), c => c.Ad == "Kasa Y");

        pencere.OnayCevabi = false; // declined: nothing is deleted
        await vm.SilAsync(eklenen);
        Assert.Equal(88, vm.TumCihazlar.Count);
        pencere.OnayCevabi = true;
        await vm.SilAsync(eklenen);
        Assert.DoesNotContain(vm.TumCihazlar, c => c.Id == "999000111");
        Assert.Equal((87, Metinler.Bicim("LimitSayaci", 87, 100)), ((await sunucu.CihazlariGetirAsync()).Count, vm.LimitMetni));
    }

    // ---------- Device editor: validation ----------

    [Theory]
    [InlineData(" ", "Kasa", "123456789", "", false, "HataGrupGerekli")]
    [InlineData("Çınar", " ", "123456789", "", false, "HataAdGerekli")]
    [InlineData("Çınar", "Kasa", "12345678", "", false, "HataIdGecersiz")]
    [InlineData("Çınar", "Kasa", "111 222 333", "", false, "HataIdVar")]
    [InlineData("Çınar", "Kasa", "123456789", "12345", false, "HataKaliciParolaKisa")]
    [InlineData("Çınar", "Kasa", "123456789", "", true, "HataParolaSormaIcinParola")]
    public void CihazDuzenle_gecersiz_alani_reddeder_ve_kapanmaz(string grup, string ad, string id, string parola, bool sorma, string anahtar)
    {
        // The arguments are the existing group names and existing ids. "111 222 333" clashes with
        // "111222333", so ids are compared without their spaces.
        var vm = new CihazDuzenleViewModel(["Çınar"], ["111222333"])
        { Grup = grup, Ad = ad, Id = id, KaliciParola = parola, BaglanirkenParolaSorma = sorma };
        var kapandi = false;
        vm.KapatIstendi += _ => kapandi = true;
        vm.Kaydet();
        // The minimum length is passed with every key so one assertion serves all rows. Row 5
        // shows a five-character permanent password is refused.
        Assert.Equal(Metinler.Bicim(anahtar, CihazDuzenleViewModel.KaliciParolaEnaz), vm.Hata);
        Assert.False(kapandi || vm.Onaylandi);
    }

    [Fact]
    public void CihazDuzenle_duzenlenen_kaydi_grup_turuyle_olusturur()
    {
        var mevcut = new CihazKaydi { Id = "123456789", Ad = "Kasa", Tur = GrupTuru.Firma, Grup = "Çınar", Surum = "1.0.4", KaliciParolaVar = true };
        var vm = new CihazDuzenleViewModel(["Çınar"], ["111222333"], mevcut);
        Assert.Equal(("Çınar", "123 456 789", Metinler.Al("CihazDuzenleBaslik")), (vm.Grup, vm.Id, vm.Baslik));
        vm.BaglanirkenParolaSorma = true; // the stored password is enough
        // Choosing the localised work group makes the record CalismaArkadaslari with an empty
        // group name.
        vm.Grup = Metinler.Al("GrupCalisma");
        bool? sonuc = null;
        vm.KapatIstendi += s => sonuc = s;
        vm.Kaydet();
        Assert.True(sonuc);
        Assert.Equal("", vm.Hata);
        var k = vm.KayitOlustur();
        Assert.Equal((GrupTuru.CalismaArkadaslari, "", "123456789", "1.0.4", true), (k.Tur, k.Grup, k.Id, k.Surum, k.BaglanirkenParolaSorma));
        // No new password was typed, so none is passed on.
        Assert.Null(vm.KaliciParolaDegeri);
    }

    // ---------- Settings: save ----------

    [Fact]
    public async Task Ayarlar_kaydedilir_kalici_parola_ve_gozetimsiz_uygulanir()
    {
        var depo = new BellekAyarDeposu();
        var baglanti = new SahteBaglantiYoneticisi();
        var vm = new AyarlarViewModel(depo, baglanti, new KayitliPencere())
        { SunucuAdresi = " http://127.0.0.1:5000/ ", KaliciParola = "gizli12", MusteriOnayi = true, GozetimsizErisim = true, BaglantiBildirimi = false };
        bool? sonuc = null;
        vm.KapatIstendi += s => sonuc = s;
        Assert.True(await vm.KaydetAsync());
        var a = depo.AyarlariYukle();
        Assert.Equal(("http://127.0.0.1:5000", true, false), (a.SunucuAdresi, a.GozetimsizErisim, a.BaglantiBildirimi));
        Assert.Equal(("gizli12", true), (baglanti.KaliciParola, baglanti.Gozetimsiz));
        Assert.True(sonuc);
        // After saving, the password box and the consent box are cleared.
        Assert.Equal(("", false), (vm.KaliciParola, vm.MusteriOnayi));
    }

    [Theory]
    [InlineData("adres-degil", "", false, false)]
    [InlineData("https://a.example", "kisa", true, false)]
    [InlineData("https://a.example", "gizli12", false, false)] // no customer consent
    [InlineData("https://a.example", "", false, true)] // unattended without a permanent password
    public async Task Ayarlar_gecersizse_kaydedilmez(string adres, string parola, bool onay, bool gozetimsiz)
    {
        var depo = new BellekAyarDeposu();
        var baglanti = new SahteBaglantiYoneticisi();
        var vm = new AyarlarViewModel(depo, baglanti, new KayitliPencere())
        { SunucuAdresi = adres, KaliciParola = parola, MusteriOnayi = onay, GozetimsizErisim = gozetimsiz };
        Assert.False(await vm.KaydetAsync());
        Assert.NotEqual("", vm.Hata);
        // Nothing is partly saved: the store keeps its default address.
        Assert.Equal(new Ayarlar().SunucuAdresi, depo.AyarlariYukle().SunucuAdresi);
        Assert.Null(baglanti.KaliciParola);
    }

    [Theory]
    [InlineData(false, true, false)] // the user declines the service change
    [InlineData(true, false, false)] // elevation refused or failed
    [InlineData(true, true, true)]
    public async Task Ayarlar_hizmet_degisikligi_onay_ve_uygulamayla_kaydedilir(bool onay, bool uygulandi, bool kaydedildi)
    {
        var depo = new BellekAyarDeposu();
        var pencere = new KayitliPencere { OnayCevabi = onay };
        var hizmet = new KayitliHizmet(uygulandi);
        // The factory turns (start, unattended) into a request. Gozetimsiz stays false because
        // GozetimsizErisim is not set.
        var vm = new AyarlarViewModel(depo, new SahteBaglantiYoneticisi(), pencere, hizmet, (ac, goz) => new HizmetIstegi(ac, null, null, goz))
        { HizmetOlarakCalis = true };
        Assert.Equal(kaydedildi, await vm.KaydetAsync());
        // Exactly one confirmation is asked in every row, before any request.
        Assert.Single(pencere.Onaylar);
        Assert.Equal(onay ? 1 : 0, hizmet.Istekler.Count);
        Assert.True(hizmet.Istekler.All(i => i.Ac && !i.Gozetimsiz));
        Assert.Equal(kaydedildi, depo.AyarlariYukle().HizmetOlarakCalis);
        // When the change is not applied, the toggle falls back to match the stored setting.
        Assert.Equal(kaydedildi, vm.HizmetOlarakCalis);
    }
}
