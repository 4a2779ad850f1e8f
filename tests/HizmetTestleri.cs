using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Hizmet.Windows;

namespace ZalraRix.Testler;

/// <summary>Test double for the policy store, session, indicator and health log at once.</summary>
internal sealed class Ortam : IPolitikaDeposu, IOturumSaglayici, IGostergeSaglayici, ISaglikGunlugu
{
    public GozetimsizPolitika Politika = GozetimsizPolitika.Kapali;
    public OturumBilgisi? Oturum;
    public bool GostergeCikar = true;
    public int GostergeSayisi;
    public readonly List<string> Kayit = [];
    public GozetimsizPolitika Oku() => Politika;
    public OturumBilgisi? EtkinOturum() => Oturum;
    public bool Goster(BaglantiIstegi istek, OturumBilgisi? oturum) { GostergeSayisi++; return GostergeCikar; }
    /// <summary>
    /// Writes are locked so calls from several threads cannot corrupt the list. The level prefix
    /// lets assertions match with StartsWith.
    /// </summary>
    public void Bilgi(string m) { lock (Kayit) Kayit.Add("BILGI " + m); }
    public void Uyari(string m) { lock (Kayit) Kayit.Add("UYARI " + m); }
    public void Hata(string m, Exception? ex = null) { lock (Kayit) Kayit.Add("HATA " + m); }
}

/// <summary>Stands in for the Windows process launch: records starts and stops; Canli decides liveness.</summary>
internal sealed class KayitciBaslatici : ISurecBaslatici
{
    public readonly List<(int Oturum, YardimciKipi Kip, string Boru, string Belirtec)> Baslatilan = [];
    public readonly List<int> Durdurulan = [];
    public readonly HashSet<int> Canli = [];
    /// <summary>
    /// Pids start at 101. A launched helper stays alive until a test clears Canli or Durdur removes
    /// it.
    /// </summary>
    private int _pid = 100;
    public int Baslat(int oturumId, YardimciKipi kip, string boruAdi, string belirtec)
    {
        Baslatilan.Add((oturumId, kip, boruAdi, belirtec));
        Canli.Add(++_pid);
        return _pid;
    }
    public void Durdur(int surecId) { Durdurulan.Add(surecId); Canli.Remove(surecId); }
    public bool CalisiyorMu(int surecId) => Canli.Contains(surecId);
}

/// <summary>
/// ZalraRix.Hizmet: the service's core, its policy file and the helper line protocol, through
/// the service's own classes; Windows-only parts (SCM, WTS, pipes with ACLs) are not run.
/// </summary>
public class HizmetTestleri
{
    /// <summary>
    /// Both switches a connection needs are on, and the other permissions keep their defaults.
    /// </summary>
    internal static readonly GozetimsizPolitika Acik = new(HizmetModuAcik: true, KalicParolaAyarli: true);

    /// <summary>
    /// Commands are trimmed and case-insensitive, and Turkish letters are accepted. "--" and "/"
    /// prefixes work, but sas-durum only works with "--". Any extra argument makes the command
    /// invalid.
    /// </summary>
    [Theory]
    [InlineData(new string[0], KomutTuru.Calistir)]
    [InlineData(new[] { "yardim" }, KomutTuru.Yardim)]
    [InlineData(new[] { " KUR " }, KomutTuru.Kur)]
    [InlineData(new[] { "kaldır" }, KomutTuru.Kaldir)]
    [InlineData(new[] { "--Başlat" }, KomutTuru.Baslat)]
    [InlineData(new[] { "/durdur" }, KomutTuru.Durdur)]
    [InlineData(new[] { "--sas-durum" }, KomutTuru.SasDurum)]
    [InlineData(new[] { "/sas-durum" }, KomutTuru.Gecersiz)]
    [InlineData(new[] { "kur", "fazla" }, KomutTuru.Gecersiz)]
    public void KomutAyristirici_komutu_cozer(string[] args, KomutTuru beklenen)
    {
        var komut = KomutAyristirici.Ayristir(args);
        Assert.Equal(beklenen, komut.Tur);
        // A message is present exactly when the command is invalid.
        Assert.Equal(beklenen == KomutTuru.Gecersiz, komut.Mesaj is not null);
    }

    [Theory]
    [InlineData(false, true, true, true, "hizmet modu")]
    [InlineData(true, false, true, true, "Kalıcı parola ayarlı değil")]
    [InlineData(true, true, false, true, "Kalıcı parola doğrulanmadı")]
    [InlineData(true, true, true, false, "göstergesi gösterilemedi")]
    [InlineData(true, true, true, true, null)]
    public async Task BaglantiKarariVerici_politikayi_ve_gostergeyi_uygular(
        bool mod, bool parolaAyarli, bool dogrulandi, bool gostergeCikar, string? redNedeni)
    {
        var o = new Ortam
        {
            Politika = new GozetimsizPolitika(mod, parolaAyarli),
            Oturum = new OturumBilgisi(1, OturumDurumu.Etkin, "S-1-5-21-1"),
            GostergeCikar = gostergeCikar,
        };
        var karar = await new BaglantiKarariVerici(o, o, o, o)
            .KararVerAsync(new BaglantiIstegi("s1", "Ali", "Firma", dogrulandi), CancellationToken.None);

        Assert.Equal(redNedeni is null ? KararSonucu.Kabul : KararSonucu.Reddet, karar.Sonuc);
        if (redNedeni is not null) Assert.Contains(redNedeni, karar.Gerekce);
        // The indicator is asked only once the policy has accepted; every decision is logged.
        Assert.Equal(mod && parolaAyarli && dogrulandi ? 1 : 0, o.GostergeSayisi);
        // Every decision is logged with its result and the technician name.
        Assert.Contains(o.Kayit, k => k.StartsWith("BILGI Bağlantı kararı: " + karar.Sonuc) && k.Contains("teknisyen=Ali"));
    }

    [Fact]
    public void OturumYoneticisi_yardimciyi_baslatir_sinirla_yeniden_baslatir_ve_durdurur()
    {
        var o = new Ortam { Politika = Acik };
        var b = new KayitciBaslatici();
        // At most two back-to-back restarts are allowed per session and mode.
        var y = new OturumYoneticisi(b, o, o, BoruYetkisi.BelirtecUret, azamiArdisikYeniden: 2);
        var etkin = new OturumBilgisi(3, OturumDurumu.Etkin, "S-1-5-21-1");

        y.Isle(etkin);
        var ilk = Assert.Single(b.Baslatilan);
        Assert.Equal((3, YardimciKipi.KullaniciOturumu), (ilk.Oturum, ilk.Kip));
        // The pipe name begins with the session id, followed by a per-launch part.
        Assert.StartsWith("ZalraRix.Yardimci.3.", ilk.Boru);
        Assert.Equal((ilk.Boru, ilk.Belirtec), (y.AktifBoruAdi, y.AktifBelirtec));
        // Processing the same live session again starts nothing.
        y.Isle(etkin);
        Assert.Single(b.Baslatilan);

        // The helper keeps dying: two restarts, then no more for this session and mode.
        for (var i = 0; i < 4; i++) { b.Canli.Clear(); y.Isle(etkin); }
        // There are three launches in all, the first start plus two restarts. The third and fourth
        // deaths start nothing.
        Assert.Equal(3, b.Baslatilan.Count);
        // Every restart gets a fresh token.
        Assert.NotEqual(b.Baslatilan[1].Belirtec, b.Baslatilan[2].Belirtec);
        Assert.Contains(o.Kayit, k => k.StartsWith("HATA Yardımcı 2 kez üst üste düştü"));

        // Locked: without the system-helper permission no helper; with it, a SYSTEM helper.
        var kilitli = etkin with { Durum = OturumDurumu.Kilitli };
        y.Isle(kilitli);
        Assert.Null(y.AktifSurec);
        o.Politika = Acik with { SistemYardimcisiIzni = true };
        y.Isle(kilitli);
        Assert.Equal(YardimciKipi.Sistem, b.Baslatilan[^1].Kip);
        var pid = y.AktifSurec!.Value;

        o.Politika = GozetimsizPolitika.Kapali;
        y.Isle(kilitli);
        // Turning the policy off stops the SYSTEM helper and clears the active pipe.
        Assert.Equal(pid, b.Durdurulan[^1]);
        Assert.Null(y.AktifBoruAdi);
    }

    [Fact]
    public void DosyaPolitikaDeposu_imzali_dosyayi_okur_degismis_ya_da_anahtarsizi_kapali_sayar()
    {
        // Each run gets its own temporary folder, removed in finally even when an assertion fails.
        var klasor = Directory.CreateTempSubdirectory("zalrarix-politika-").FullName;
        try
        {
            var yol = Path.Combine(klasor, "politika.json");
            var anahtar = RandomNumberGenerator.GetBytes(32);
            var o = new Ortam();
            var politika = new GozetimsizPolitika(true, true, false, false);
            // A missing file reads as Kapali.
            Assert.Equal(GozetimsizPolitika.Kapali, new DosyaPolitikaDeposu(yol, () => anahtar, o).Oku());

            new DosyaPolitikaDeposu(yol, () => anahtar, o).Yaz(politika);
            Assert.Equal(politika, new DosyaPolitikaDeposu(yol, () => anahtar, o).Oku());
            // With no key or a different key, a signed file reads as Kapali. Writing without a key
            // throws rather than leaving an unsigned file.
            Assert.Equal(GozetimsizPolitika.Kapali, new DosyaPolitikaDeposu(yol, () => null, o).Oku());
            Assert.Equal(GozetimsizPolitika.Kapali, new DosyaPolitikaDeposu(yol, () => RandomNumberGenerator.GetBytes(32), o).Oku());
            Assert.Throws<InvalidOperationException>(() => new DosyaPolitikaDeposu(yol, () => null, o).Yaz(politika));

            // Flipping one field without re-signing must read as Kapali. This only tests anything
            // if Yaz writes compact JSON containing "SasIzni":false. Otherwise Replace changes
            // nothing and the assertion passes on an untouched file.
            File.WriteAllText(yol, File.ReadAllText(yol).Replace("\"SasIzni\":false", "\"SasIzni\":true"));
            Assert.Equal(GozetimsizPolitika.Kapali, new DosyaPolitikaDeposu(yol, () => anahtar, o).Oku());
            // Unparsable JSON also reads as Kapali instead of throwing.
            File.WriteAllText(yol, "{bozuk");
            Assert.Equal(GozetimsizPolitika.Kapali, new DosyaPolitikaDeposu(yol, () => anahtar, o).Oku());
        }
        finally { Directory.Delete(klasor, true); }
    }

    [Fact]
    public async Task SinirliSatirOkuyucu_satirlari_verir_sonda_null_uzun_satirda_hata()
    {
        var uzun = new string('a', 5000);
        // The 6000 limit lets the 5000-character line through. Both \r\n and \n end a line, and a
        // final line without a newline is still returned. Null follows at the end of the stream.
        var okuyucu = new SinirliSatirOkuyucu(new MemoryStream(Encoding.UTF8.GetBytes($"TAMAM\r\nçğ x\n{uzun}\nson")), 6000);
        foreach (var beklenen in new[] { "TAMAM", "çğ x", uzun, "son" })
            Assert.Equal(beklenen, await okuyucu.OkuAsync(CancellationToken.None));
        Assert.Null(await okuyucu.OkuAsync(CancellationToken.None));

        // A line exactly at the limit of 8 passes, and one character over throws
        // InvalidDataException.
        var sinirli = new SinirliSatirOkuyucu(new MemoryStream(Encoding.UTF8.GetBytes("12345678\n123456789\n")), 8);
        Assert.Equal("12345678", await sinirli.OkuAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => sinirli.OkuAsync(CancellationToken.None));
    }

    [Fact]
    public void YardimciGuvenligi_yol_sahip_hak_ozet_ve_karar_kurallari()
    {
        // Roots are matched as whole path segments: "pf" admits "pf\ZalraRix\..." but not
        // "pfX\...". A ".." that leaves the root is rejected too.
        var kok = Path.Combine(Path.GetTempPath(), "pf");
        Assert.True(YardimciGuvenligi.YoluDogrula(Path.Combine(kok, "ZalraRix", "ZalraRix.Yardimci.exe"), [kok]).Izinli);
        Assert.False(YardimciGuvenligi.YoluDogrula(Path.Combine(kok + "X", "ZalraRix.Yardimci.exe"), [kok]).Izinli);
        var (izinli, neden) = YardimciGuvenligi.YoluDogrula(Path.Combine(kok, "..", "ZalraRix.Yardimci.exe"), [kok]);
        Assert.False(izinli);
        Assert.Contains("izinli bir kökte değil", neden);

        Assert.True(YardimciGuvenligi.GuvenilirSahipMi("S-1-5-32-544"));
        Assert.False(YardimciGuvenligi.GuvenilirSahipMi("S-1-5-21-1-2-3-1001"));
        // Only write-type rights for Users are dangerous here. Full file access for LocalSystem
        // (S-1-5-18) and GENERIC_ALL for CREATOR OWNER are not.
        Assert.True(YardimciGuvenligi.TehlikeliHakMi("S-1-5-32-545", 0x2));              // Users: WriteData
        Assert.False(YardimciGuvenligi.TehlikeliHakMi("S-1-5-32-545", unchecked((int)0xA0000000))); // read+execute
        Assert.False(YardimciGuvenligi.TehlikeliHakMi("S-1-5-18", 0x1F01FF));
        Assert.False(YardimciGuvenligi.TehlikeliHakMi("S-1-3-0", 0x10000000));           // CREATOR OWNER
        // The data folder is recreated when it exists and its owner is a user SID or unknown. A
        // LocalSystem owner keeps it.
        Assert.True(YardimciGuvenligi.VeriKlasoruYenidenOlusturulmali(true, "S-1-5-21-1-2-3-1001"));
        Assert.True(YardimciGuvenligi.VeriKlasoruYenidenOlusturulmali(true, null));
        Assert.False(YardimciGuvenligi.VeriKlasoruYenidenOlusturulmali(true, "S-1-5-18"));

        var ozet = YardimciGuvenligi.OzetHesapla(new MemoryStream("abc"u8.ToArray()));
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", ozet);
        // The comparison ignores letter case and a trailing line break, so a digest read from a
        // text file still matches. A shifted digest of the same length does not.
        Assert.True(YardimciGuvenligi.OzetEsit(ozet.ToLowerInvariant() + "\r\n", ozet));
        Assert.False(YardimciGuvenligi.OzetEsit(ozet[1..] + "0", ozet));

        YardimciGuvenligi.KararVer(true, "", true, true, true);
        // When the path check fails, its own reason text becomes the exception message.
        Assert.Equal("yol", Assert.Throws<YardimciDenetimHatasi>(() => YardimciGuvenligi.KararVer(false, "yol", true, true, true)).Message);
        Assert.Contains("sahibi", Assert.Throws<YardimciDenetimHatasi>(() => YardimciGuvenligi.KararVer(true, "", false, true, true)).Message);
        Assert.Contains("yazabiliyor", Assert.Throws<YardimciDenetimHatasi>(() => YardimciGuvenligi.KararVer(true, "", true, false, true)).Message);
        Assert.Contains("özeti", Assert.Throws<YardimciDenetimHatasi>(() => YardimciGuvenligi.KararVer(true, "", true, true, false)).Message);
    }

    [Fact]
    public void Yardimci_satir_protokolu_GOSTERGE_KES_BITTI()
    {
        var o = new Ortam { Politika = Acik };
        var b = new KayitciBaslatici();
        var yonetici = new OturumYoneticisi(b, o, o, BoruYetkisi.BelirtecUret);
        yonetici.Isle(new OturumBilgisi(3, OturumDurumu.Etkin, "S-1-5-21-1"));
        var kopru = new YardimciKoprusu(yonetici, o, o, () => null);
        // The pipe as the helper answers it: GOSTERGE <id> <ad> → GOSTERGE-TAMAM <id> while Cevapla holds.
        var gonderilen = new List<string>();
        var cevapla = true;
        // The fake pipe answers GOSTERGE synchronously by feeding GOSTERGE-TAMAM back, so
        // GonderVeBekle is satisfied before its wait ends. Once cevapla is false, the 200 ms wait
        // runs out and Goster returns false.
        kopru.GonderBagla(satir =>
        {
            gonderilen.Add(satir);
            var (komut, arg) = YardimciIletisi.Ayir(satir);
            // Ayir splits off the first word, so "7 Ali Usta" gives the id "7".
            if (komut == "GOSTERGE" && cevapla) kopru.SatirIsle("GOSTERGE-TAMAM " + YardimciIletisi.Ayir(arg).Komut);
            return Task.CompletedTask;
        });
        // Joined as Program.cs joins them.
        var karar = new GostergeOnayKopru(kopru.GonderVeBekle, TimeSpan.FromMilliseconds(200));
        var saglayici = new GostergeSaglayici(o, karar.Bildir, kopru.BaglantiyiKes);
        kopru.OturumBitti += saglayici.BaglantiBitti;
        var etkin = new OturumBilgisi(3, OturumDurumu.Etkin, "S-1-5-21-1");

        Assert.True(saglayici.Goster(new BaglantiIstegi("7", "Ali Usta", "F", true), etkin));
        Assert.Equal("GOSTERGE 7 Ali Usta", gonderilen[^1]);
        cevapla = false;
        Assert.False(saglayici.Goster(new BaglantiIstegi("8", "Ali", "F", true), etkin));

        // No session: the request waits; BITTI drops it.
        Assert.True(saglayici.Goster(new BaglantiIstegi("10", "Ali", "F", true), null));
        Assert.Equal(1, saglayici.BekleyenSayisi);
        kopru.SatirIsle("BITTI 10");
        Assert.Equal(0, saglayici.BekleyenSayisi);

        // A waiting request whose indicator does not come up once the user logs on is cut: KES, helper stopped.
        saglayici.Goster(new BaglantiIstegi("9", "Ali", "F", true), null);
        var pid = yonetici.AktifSurec!.Value;
        // When the session appears, the queued request is sent. No answer comes because cevapla is
        // false, so the connection is cut with KES and the helper is stopped.
        saglayici.OturumDegisti(etkin);
        Assert.Equal(["GOSTERGE 9 Ali", "KES 9"], gonderilen[^2..]);
        Assert.Equal(pid, Assert.Single(b.Durdurulan));
        Assert.Equal(0, saglayici.BekleyenSayisi);
    }

    [Theory]
    [InlineData("yardim", 0, "Kullanım:")]
    [InlineData("gecersiz", 2, "Bilinmeyen komut: gecersiz")]
    public async Task Hizmet_programi_yardim_ve_gecersiz_komut(string komut, int kod, string cikti)
    {
        // The test's own runtimeconfig and deps carry the hosting libraries (from the ASP.NET framework).
        var klasor = Path.GetDirectoryName(typeof(KomutAyristirici).Assembly.Location)!;
        // Uses the dotnet host running the tests when the variable is set, otherwise dotnet from
        // PATH.
        var bilgi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in new[] { "exec", "--runtimeconfig", Path.Combine(klasor, "ZalraRix.Testler.runtimeconfig.json"),
                     "--depsfile", Path.Combine(klasor, "ZalraRix.Testler.deps.json"), Path.Combine(klasor, "ZalraRix.Hizmet.dll") })
            bilgi.ArgumentList.Add(a);
        bilgi.ArgumentList.Add(komut);
        using var surec = Process.Start(bilgi)!;
        // Standard output is read concurrently with standard error, so neither pipe can fill up
        // and block the child.
        var cikis = surec.StandardOutput.ReadToEndAsync();
        var hata = await surec.StandardError.ReadToEndAsync();
        // The 60-second limit makes a hung process fail the test instead of hanging the run.
        await surec.WaitForExitAsync(new CancellationTokenSource(60_000).Token);
        Assert.Equal(kod, surec.ExitCode);
        // Text is searched in both streams together, so it may come from either one.
        Assert.Contains(cikti, await cikis + hata);
    }
}
