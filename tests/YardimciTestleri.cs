using System.IO;
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Hizmet.Windows;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;
using ZalraRix.Yardimci;
using BaglantiIstegi = ZalraRix.Hizmet.Cekirdek.BaglantiIstegi;

namespace ZalraRix.Testler;

/// <summary>
/// ZalraRix.Yardimci: the helper's pipe loop against the service's own BoruSunucu and
/// YardimciKoprusu over a real named pipe, a recording IHostArayuzu in place of WpfHostArayuzu (H1–H3).
/// </summary>
public sealed class YardimciTestleri : IClassFixture<UzakSunucuFiksturu>, IDisposable
{
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(40);
    private const string KaliciParola = "Kalici-Parola-1";
    private static readonly DosyaGunlugu Gunluk = new(Path.Combine(Path.GetTempPath(), "zalrarix-yardimci-test"), "yardimci");
    private readonly UzakSunucuFiksturu _f;

    /// <summary>Cancelled when the test ends, so the service's and the helper's loops stop with it.</summary>
    private readonly CancellationTokenSource _iptal = new(Sure);

    public YardimciTestleri(UzakSunucuFiksturu f) => _f = f;

    public void Dispose() => _iptal.Cancel();

    /// <summary>Records the indicators opened and closed instead of showing WPF windows.</summary>
    private sealed class KayitciArayuz : IHostArayuzu
    {
        public readonly List<string> Acilan = [];
        public int Kapanan;
        public Task<bool> IzinIsteAsync(string teknisyen, string firma) => Task.FromResult(false);
        public Task<bool> KodluIzinIsteAsync(string teknisyen, string firma, string kod) => Task.FromResult(false);
        public void IzinIsteginiIptalEt() { }
        public void Bildir(string mesaj) { }
        public IHostGostergesi GostergeAc(string teknisyen, HostAyarlari ayar, Func<Task> hemenKes)
        {
            lock (Acilan) Acilan.Add(teknisyen);
            return new Gosterge(this);
        }
        private sealed class Gosterge(KayitciArayuz u) : IHostGostergesi
        {
            public void Kapat() => Interlocked.Increment(ref u.Kapanan);
        }
    }

    /// <summary>The service's side as Program.cs joins it: the session manager launches the helper, the bridge serves its pipe.</summary>
    private static (Ortam, KayitciBaslatici, YardimciKoprusu, GostergeSaglayici) Hizmet(Func<HizmetHostYapilandirmasi?> yapilandirma, CancellationToken iptal)
    {
        var o = new Ortam { Politika = HizmetTestleri.Acik, Oturum = new(1, OturumDurumu.Etkin, "S-1-5-21-1") };
        var b = new KayitciBaslatici();
        var yonetici = new OturumYoneticisi(b, o, o, BoruYetkisi.BelirtecUret);
        yonetici.Isle(o.Oturum);
        var kopru = new YardimciKoprusu(yonetici, o, o, yapilandirma!);
        var saglayici = new GostergeSaglayici(o, new GostergeOnayKopru(kopru.GonderVeBekle).Bildir, kopru.BaglantiyiKes);
        kopru.OturumBitti += saglayici.BaglantiBitti;
        _ = kopru.CalistirAsync(iptal);
        return (o, b, kopru, saglayici);
    }

    /// <summary>The helper started with the pipe name the service launched it with; device stand-ins in its sessions.</summary>
    private static BoruIstemcisi Yardimci(KayitciBaslatici b, string belirtec, IHostArayuzu ui)
        => new(b.Baslatilan[^1].Boru, belirtec, ui, () => Bekle.HostAyari(new KayitciGirisUygulayici(), parola: null), Gunluk);

    private Func<HizmetHostYapilandirmasi?> Yapilandirma(string id, string anahtar)
    {
        var kayit = KaliciParolaKaydi.Olustur(KaliciParola);
        return () => new HizmetHostYapilandirmasi(new CihazKimligi(id, anahtar, _f.Ayar.Taban), kayit, false);
    }

    [Fact]
    public async Task El_sikisma_yanlis_belirteci_reddeder_GOSTERGE_onaylanir_KES_gostergeyi_kapatir()
    {
        var (o, b, kopru, saglayici) = Hizmet(Yapilandirma("100000001", "anahtar"), _iptal.Token);
        var ui = new KayitciArayuz();

        // A wrong token: the service cuts the pipe and the helper's loop ends.
        await Yardimci(b, "yanlis-belirtec", ui).CalistirAsync(_iptal.Token).WaitAsync(_iptal.Token);
        Assert.Contains(o.Kayit, k => k.Contains("geçersiz belirteç"));
        Assert.False(kopru.Hazir);

        _ = Yardimci(b, b.Baslatilan[^1].Belirtec, ui).CalistirAsync(_iptal.Token);
        await Bekle.Kosul(() => kopru.Hazir);
        var istek = new BaglantiIstegi("7", "Ali Usta", "Firma", true);
        Assert.True(saglayici.Goster(istek, o.Oturum));
        Assert.Equal(["Ali Usta"], ui.Acilan);

        kopru.BaglantiyiKes(istek, "test");
        await Bekle.Kosul(() => ui.Kapanan == 1);

        // A session's indicator replaced by a new GOSTERGE with the same id: the session closing
        // its own leaves the new record tracked.
        var gostergeler = new GostergeKoprusu(ui, () => Bekle.HostAyari(new KayitciGirisUygulayici()), _ => { });
        gostergeler.GostergeIstegi("8 Ali Usta");
        var (ayar, arayuz) = gostergeler.Devral("8");
        var eski = arayuz!.GostergeAc("Ali Usta", ayar, () => Task.CompletedTask);
        gostergeler.GostergeIstegi("8 Veli Usta");
        eski.Kapat();
        Assert.Equal(1, gostergeler.KayitSayisi);
    }

    [Fact]
    public async Task OTURUM_roleden_host_oturumu_yurutur_teknisyen_dogrulanir_BITTI_doner()
    {
        using var api = new SunucuIstemcisi(_f.Ayar);
        await api.GirisYapAsync("demo", "teknisyen", "Demo-Teknisyen-1");
        var cihaz = await api.KayitOlAsync(new KayitIstegi("", "YARDIMCI-PC", "parmak-izi-yardimci"));
        var yapilandirma = Yapilandirma(cihaz.Id, cihaz.CihazAnahtari);
        var (o, b, kopru, saglayici) = Hizmet(yapilandirma, _iptal.Token);
        var ui = new KayitciArayuz();
        _ = Yardimci(b, b.Baslatilan[^1].Belirtec, ui).CalistirAsync(_iptal.Token);
        await Bekle.Kosul(() => kopru.Hazir);
        var biten = new TaskCompletionSource<string>();
        kopru.OturumBitti += id => biten.TrySetResult(id);

        // The service's host agent decides by policy and indicator, then hands the session to the helper.
        _ = new GercekHostAgent(kopru, o, yapilandirma).CalistirAsync(new BaglantiKarariVerici(o, saglayici, o, o), _iptal.Token);
        BaglanSonucu s;
        while (true)
        {
            try { s = await api.BaglanAsync(cihaz.Id, _iptal.Token); break; }
            catch (SunucuHatasi e) when (e.Durum == 404) { await Task.Delay(100, _iptal.Token); }   // not on /host yet
        }

        var kanal = await RoleBaglantisi.AcAsync(_f.Ayar, s.OturumId, "viewer", s.Belirtec, _iptal.Token);
        await using var viewer = await ViewerOturumu.BaglanAsync(kanal, _ => Task.FromResult<string?>(KaliciParola), null, _iptal.Token);
        var kare = new TaskCompletionSource();
        viewer.Cozucu.TuvalGuncellendi += _ => kare.TrySetResult();
        viewer.Calistir();
        await kare.Task.WaitAsync(_iptal.Token);
        // The session took over the indicator GOSTERGE opened instead of opening another.
        Assert.Equal(["Deniz Teknisyen"], ui.Acilan);

        await viewer.BaglantiyiHemenKesAsync("bitti");
        Assert.Equal(s.OturumId, await biten.Task.WaitAsync(_iptal.Token));
        Assert.Equal(1, ui.Kapanan);
    }

    [Fact]
    public void Ayir_ve_hizmetin_yazdigi_argumanlar()
    {
        Assert.Equal(("7", "Ali Usta"), ZalraRix.Yardimci.Program.Ayir("7 Ali Usta"));
        Assert.Equal(("7", (string?)null), ZalraRix.Yardimci.Program.Ayir("7"));
        Assert.Equal(("", (string?)null), ZalraRix.Yardimci.Program.Ayir(null));

        // SurecBaslatici writes "--hizmet-yardimci --kip=kullanici|sistem"; any other form is invalid.
        Assert.Equal(new YardimciArgumanlari(true, false), YardimciArgumanlari.Ayristir(["--hizmet-yardimci", "--kip=kullanici"]));
        Assert.Equal(new YardimciArgumanlari(true, true), YardimciArgumanlari.Ayristir(["--hizmet-yardimci", "--kip=sistem"]));
        Assert.False(YardimciArgumanlari.Ayristir(["--hizmet-yardimci", "--kip", "KullaniciOturumu"]).Gecerli);
        Assert.False(YardimciArgumanlari.Ayristir(["--kip=sistem"]).Gecerli);
    }
}
