using System.Collections.Concurrent;
using System.IO;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Motor.Ekran;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Pano;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;
using ZalraRix.Oturum;
using DosyaYolKurali = ZalraRix.Motor.Dosya.DosyaYolKurali;
using MG = ZalraRix.Motor.Giris;
using Metinler = ZalraRix.Istemci.Kaynaklar.Metinler;

namespace ZalraRix.Testler;

/// <summary>
/// ZalraRix.Istemci: the connection manager (host mode and connecting to an id) against the stand-in server,
/// with recording host and viewer interfaces in place of the WPF ones; the viewer's adapters
/// between the engine and the session windows.
/// </summary>
public sealed class BaglantiTestleri : IClassFixture<UzakSunucuFiksturu>
{
    /// <summary>
    /// A single limit for every wait in these tests.
    /// </summary>
    private static readonly TimeSpan Sure = TimeSpan.FromSeconds(20);
    private readonly UzakSunucuFiksturu _f;

    public BaglantiTestleri(UzakSunucuFiksturu f) => _f = f;

    /// <summary>Records the host side's calls; answers permission requests with <see cref="Izin"/>.</summary>
    private sealed class KayitciHost : IHostArayuzu, IHostGostergesi
    {
        public bool Izin = true;
        public readonly ConcurrentQueue<string> Kayit = new();
        public Func<Task>? Kes;
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test does not resume on the thread
        /// that calls Kapat.
        /// </summary>
        public readonly TaskCompletionSource Kapandi = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<bool> IzinIsteAsync(string t, string f) { Kayit.Enqueue($"izin {t} {f}"); return Task.FromResult(Izin); }
        public Task<bool> KodluIzinIsteAsync(string t, string f, string kod) { Kayit.Enqueue("kodlu"); return Task.FromResult(Izin); }
        public void IzinIsteginiIptalEt() => Kayit.Enqueue("iptal");
        public void Bildir(string mesaj) => Kayit.Enqueue("bildir");
        public IHostGostergesi GostergeAc(string t, HostAyarlari a, Func<Task> hemenKes)
        {
            Kayit.Enqueue("gosterge " + t);
            // Keeps the indicator's callback so the test can cut the session the way the indicator
            // would.
            Kes = hemenKes;
            return this;
        }
        public void Kapat() => Kapandi.TrySetResult();
    }

    /// <summary>Records the viewer side's calls; a password prompt is cancelled (null).</summary>
    private sealed class KayitciViewer : IViewerArayuzu, IViewerPenceresi
    {
        public readonly ConcurrentQueue<string> Kayit = new();
        public ViewerOturumu? Oturum;
        public ViewerBilgisi? Bilgi;
        public readonly TaskCompletionSource Kapatildi = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public event Action? Kapandi;
        /// <summary>
        /// Returning null cancels the prompt, so a retry prompt ends that attempt.
        /// </summary>
        public Task<string?> ParolaIsteAsync(string m, int deneme) { Kayit.Enqueue("parola " + deneme); return Task.FromResult<string?>(null); }
        public Task<string?> KodIsteAsync(string m, int deneme) { Kayit.Enqueue("kod " + deneme); return Task.FromResult<string?>(null); }
        public void Hata(string metin) => Kayit.Enqueue("hata " + metin);
        public IViewerPenceresi Ac(ViewerOturumu v, ViewerBilgisi b, bool yalnizDosya) { Oturum = v; Bilgi = b; return this; }
        public void Kapat() => Kapatildi.TrySetResult();
        public void PencereKapandi() => Kapandi?.Invoke();
    }

    /// <summary>
    /// Builds the manager as App.ServisleriKur does, on a fresh folder and the stand-in server; the
    /// host's devices are the engine's stand-ins.
    /// </summary>
    private async Task<(GercekBaglantiYoneticisi, KayitciHost, KayitciViewer)> YoneticiAsync(bool teknisyen)
    {
        // Each manager gets its own folder, so the two managers in one test share neither the
        // device file nor the password file.
        var klasor = Directory.CreateTempSubdirectory("zalrarix-baglanti").FullName;
        var ayar = new BellekAyarDeposu();
        var a = ayar.AyarlariYukle();
        a.SunucuAdresi = _f.Ayar.Taban;
        ayar.AyarlariKaydet(a);
        var gunluk = new DosyaGunlugu(klasor, "test");
        var sunucu = new GercekSunucuIstemcisi(() => new SunucuIstemcisi(new SunucuAyari(ayar.AyarlariYukle().SunucuAdresi)),
            gunluk, TimeSpan.Zero);
        // Only the connecting side logs in; the host side stays anonymous.
        if (teknisyen) Assert.True((await sunucu.GirisYapAsync("demo", "teknisyen", "Demo-Teknisyen-1")).Basarili);
        var host = new KayitciHost();
        var viewer = new KayitciViewer();
        var y = new GercekBaglantiYoneticisi(sunucu, ayar, host, viewer, gunluk,
            new CihazDeposu(Path.Combine(klasor, "cihaz.json")), new KaliciParolaDeposu(Path.Combine(klasor, "kalici.json")));
        // A 160×120 synthetic screen; the viewer's canvas is later expected to have exactly this
        // size.
        y.HostAyarlari.EkranKaynagi = () => new SentetikEkranKaynagi(160, 120);
        y.HostAyarlari.GirisUygulayici = new KayitciGirisUygulayici();
        y.HostAyarlari.Pano = new SahtePano();
        // No window protection, so every input event reaches the recorder.
        y.HostAyarlari.PencereKorumasi = null;
        return (y, host, viewer);
    }

    /// <summary>Connects once the host is on /host; until then the server answers "offline".</summary>
    private static async Task<BaglantiSonucu> BaglanAsync(GercekBaglantiYoneticisi y, string id, string parola)
    {
        var son = DateTime.UtcNow + Sure;
        while (true)
        {
            var s = await y.BaglanAsync(id, parola, BaglantiModu.Bakim).WaitAsync(Sure);
            // Only the "offline" answer is retried, and only until Sure has passed. Any other
            // result is returned at once.
            if (s.Mesaj != SunucuHatalari.Metin("cihaz-cevrimdisi", 404) || DateTime.UtcNow > son) return s;
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task Host_kimligini_gosterir_ikincisi_gecici_parolayla_baglanir_kare_cozulur()
    {
        var (h, host, _) = await YoneticiAsync(false);
        var (t, _, viewer) = await YoneticiAsync(true);
        await using var _h = h;
        await using var _t = t;
        var degisti = 0;
        h.BeklemeDegisti += (_, _) => degisti++;
        GelenBaglantiOlayi? gelen = null;
        h.GelenBaglanti += (_, e) => gelen = e;
        Assert.Null(h.Bekleme);

        await h.BaslatAsync();
        var bekleme = h.Bekleme!;
        // The id has 9 digits and the temporary password 6.
        Assert.Matches("^[0-9]{9}$", bekleme.Id);
        Assert.Matches("^[0-9]{6}$", bekleme.GeciciParola);
        // Starting raises BeklemeDegisti exactly once.
        Assert.Equal(1, degisti);

        var sonuc = await BaglanAsync(t, bekleme.Id, bekleme.GeciciParola);
        Assert.True(sonuc.Basarili, sonuc.Mesaj);
        // Both host entries arrive asynchronously, so the test waits for the count rather than
        // asserting at once.
        await Bekle.Kosul(() => host.Kayit.Count == 2 && gelen is not null);
        Assert.Equal(["izin Deniz Teknisyen demo", "gosterge Deniz Teknisyen"], host.Kayit.ToArray());
        Assert.Equal("Deniz Teknisyen", gelen?.Teknisyen);
        Assert.Equal((bekleme.Id, "Deniz Teknisyen", false), (viewer.Bilgi!.UzakKimlik, viewer.Bilgi.TeknisyenAdi, viewer.Bilgi.Izleyici));
        var v = viewer.Oturum!;
        await Bekle.Kosul(() => v.AlinanKare > 0);
        Assert.Equal((160, 120), (v.Cozucu.Tuval.Genislik, v.Cozucu.Tuval.Yukseklik));
        // One non-zero pixel shows that a frame was decoded, not merely allocated.
        Assert.Contains(v.Cozucu.Tuval.Piksel, p => p != 0);

        // The indicator's Kes cuts the session: the indicator and the viewer's window close.
        await host.Kes!();
        await host.Kapandi.Task.WaitAsync(Sure);
        await viewer.Kapatildi.Task.WaitAsync(Sure);
    }

    [Fact]
    public async Task Ret_yanlis_ve_eski_parola_basarisiz_sonuc_yeni_parola_baglanir()
    {
        var (h, host, _) = await YoneticiAsync(false);
        var (t, _, viewer) = await YoneticiAsync(true);
        await using var _h = h;
        await using var _t = t;
        await h.BaslatAsync();
        var eski = h.Bekleme!;

        // A 5-digit id is refused with the client's own text.
        Assert.Equal(Metinler.Al("HataIdGecersiz"), (await t.BaglanAsync("12345", "x", BaglantiModu.Bakim)).Mesaj);
        // A manager cannot connect to its own id.
        Assert.Equal(Metinler.Al("HataKendiCihaz"), (await h.BaglanAsync(eski.Id, "x", BaglantiModu.Bakim)).Mesaj);

        host.Izin = false;
        // A denial comes back as the server's 403 "host-reddetti" text.
        var ret = await BaglanAsync(t, eski.Id, eski.GeciciParola);
        Assert.Equal((false, SunucuHatalari.Metin("host-reddetti", 403)), (ret.Basarili, ret.Mesaj));
        host.Izin = true;

        // The first try uses the given password; the retry is asked and cancelled.
        Assert.False((await BaglanAsync(t, eski.Id, "000000")).Basarili);
        // Only one prompt, numbered 2, because the first try used the password that was passed in.
        Assert.Equal(["parola 2"], viewer.Kayit.ToArray());

        var degisti = false;
        h.BeklemeDegisti += (_, _) => degisti = true;
        var yeni = await h.GeciciParolaYenileAsync();
        Assert.True(degisti);
        Assert.Equal(yeni, h.Bekleme!.GeciciParola);
        // After renewal the old temporary password no longer connects.
        Assert.False((await BaglanAsync(t, eski.Id, eski.GeciciParola)).Basarili);
        Assert.True((await BaglanAsync(t, eski.Id, yeni)).Basarili);

        // Closing the viewer's window ends the session, and the host's indicator closes.
        viewer.PencereKapandi();
        await host.Kapandi.Task.WaitAsync(Sure);
    }

    /// <summary>A viewer session over memory channels against a host with the engine's stand-ins.</summary>
    private static async Task<(ViewerOturumu, HostOturumu, KayitciGirisUygulayici, string)> OturumAsync()
    {
        // The two ends talk over in-memory channels, with no server between them.
        var (a, b) = BellekKanali.Cift();
        var giris = new KayitciGirisUygulayici();
        var kok = Directory.CreateTempSubdirectory("zalrarix-uyarlayici").FullName;
        var ayar = Bekle.HostAyari(giris);
        ayar.DosyaOkumaIzni = true;
        // File access is limited to the one temporary root.
        ayar.DosyaKurali = new DosyaYolKurali([kok]);
        var hostGorev = HostOturumu.BaslatAsync(a, ayar, new BaglantiBilgisi("o1", "Teknisyen", "Firma", DateTime.UtcNow));
        var v = await ViewerOturumu.BaglanAsync(b, _ => Task.FromResult<string?>("gizli-parola"));
        return (v, (await hostGorev)!, giris, kok);
    }

    [Fact]
    public async Task Uyarlayicilar_ekrani_doseme_olarak_kopyalar_girisi_ve_dosyayi_esler()
    {
        var (v, host, giris, kok) = await OturumAsync();
        await using var _v = v;
        await using var _host = host;
        var ekran = new ViewerEkranKaynagi(v);
        var ekranlarDegisti = false;
        ekran.EkranlarDegisti += (_, _) => ekranlarDegisti = true;
        long alan = 0;
        var farkli = 0;
        ekran.DosemeGeldi += (_, d) =>
        {
            // Compared while the canvas still holds this frame (the event runs on the read loop).
            var t = v.Cozucu.Tuval;
            // The comparison goes row by row because the canvas stride can exceed width × 4.
            for (var s = 0; s < d.Yukseklik; s++)
                if (!d.Bgra.AsSpan(s * d.Genislik * 4, d.Genislik * 4).SequenceEqual(t.Piksel.AsSpan((d.Y + s) * t.Stride + d.X * 4, d.Genislik * 4)))
                    farkli++;
            // Interlocked, because the event runs on the read loop while the test polls.
            Interlocked.Add(ref alan, d.Genislik * d.Yukseklik);
        };
        host.Calistir();
        v.Calistir();
        // The tiles' total area must cover at least one full 160×120 frame.
        await Bekle.Kosul(() => Interlocked.Read(ref alan) >= 160 * 120);
        Assert.Equal(0, farkli);
        Assert.True(ekranlarDegisti);
        Assert.Equal([new EkranBilgisi(0, "Sentetik 1", 160, 120, true)], ekran.Ekranlar);

        // Watching only sends nothing; after Dispose nothing is sent either.
        var izleyici = new ViewerGirisGondericisi(v, true);
        izleyici.FareGonder(new FareOlayi(0.5, 0.5, FareDugmesi.Sol, FareEylemi.Asagi, 0, Modifiye.Yok));
        izleyici.TusGonder(new TusOlayi(0x41, false, true, Modifiye.Yok));
        using var gonderici = new ViewerGirisGondericisi(v, false);
        gonderici.FareGonder(new FareOlayi(1.0, 0.5, FareDugmesi.Sag, FareEylemi.Asagi, 0, Modifiye.Ctrl | Modifiye.Shift));
        gonderici.FareGonder(new FareOlayi(0, 0, FareDugmesi.Yok, FareEylemi.Yukari, 120, Modifiye.Win));
        gonderici.TusGonder(new TusOlayi(0x41, true, false, Modifiye.Alt));
        gonderici.OzelTusGonder(OzelTus.WinTusu);   // no engine value: not sent
        gonderici.OzelTusGonder(OzelTus.CtrlAltDel);
        gonderici.MetinGonder("ş");
        await Bekle.Kosul(() => giris.Olaylar.Count == 5);
        // On the 160×120 screen, 1.0 maps to x 159 and 0.5 maps to y 60. Asagi becomes Basma and
        // Yukari becomes Birakma. The watcher's events and WinTusu are absent, which leaves five
        // entries.
        Assert.Equal(new object[]
        {
            new MG.FareOlayi(0, MG.FareEylemi.Basma, MG.FareDugmesi.Sag, MG.Modifiye.Ctrl | MG.Modifiye.Shift, 159, 60, 0),
            new MG.FareOlayi(0, MG.FareEylemi.Birakma, MG.FareDugmesi.Yok, MG.Modifiye.Win, 0, 0, 120),
            new MG.KlavyeOlayi(MG.KlavyeEylemi.Birakma, 0x41, true, MG.Modifiye.Alt),
            MG.OzelTus.CtrlAltDel,
            new MG.KlavyeOlayi(MG.KlavyeEylemi.Karakter, 0, false, MG.Modifiye.Yok, 'ş'),
        }, giris.Olaylar.ToArray());

        // Files: host paths are Windows paths, so here only the roots list; a refused download
        // ends as an error, with the engine's direction and listing mapped by name.
        var dosya = new ViewerDosyaAktarici(v.Dosya);
        var ilerleme = new ConcurrentQueue<AktarimIlerlemesi>();
        dosya.IlerlemeDegisti += (_, e) => ilerleme.Enqueue(e);
        // Roots are listed with a trailing backslash.
        Assert.Equal([new DosyaOgesi(kok + "\\", true, 0, null)], await dosya.ListeleAsync(Taraf.Uzak, "", CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => dosya.ListeleAsync(Taraf.Uzak, "/yok", CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => dosya.AlAsync([@"C:\yok\a.txt"], kok, CancellationToken.None).WaitAsync(Sure));
        // The last progress event reports the refused download as finished, with an error.
        var son = ilerleme.Last();
        Assert.Equal((AktarimYonu.Al, "a.txt", true), (son.Yon, son.GecerliDosya, son.Bitti));
        Assert.NotEmpty(son.Hata);
    }
}
