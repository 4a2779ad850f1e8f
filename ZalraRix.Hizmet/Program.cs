/*
 * Reads the command line and either answers it directly or runs the Windows service. An invalid
 * command prints its message and the usage and returns 2. Help prints the usage. The install,
 * remove, start and stop commands go to HizmetKurulum. SasDurum reads the policy and prints the
 * Sas check result. Any other command prepares the data folder and picks the helper executable. It
 * then registers the shared singletons and runs Worker until the host stops.
 */
using ZalraRix.Hizmet;
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Hizmet.Windows;
using ZalraRix.Ortak;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Yollar = ZalraRix.Hizmet.Windows.Yollar;

return Calistir(args);

static int Calistir(string[] args)
{
    var komut = KomutAyristirici.Ayristir(args);
    switch (komut.Tur)
    {
        case KomutTuru.Gecersiz:
            Console.Error.WriteLine(komut.Mesaj);
            Console.Error.WriteLine(KomutAyristirici.Kullanim);
            return 2;
        case KomutTuru.Yardim:
            Console.WriteLine(KomutAyristirici.Kullanim);
            return 0;
        case KomutTuru.Kur:
        case KomutTuru.Kaldir:
        case KomutTuru.Baslat:
        case KomutTuru.Durdur:
            return HizmetKurulum.Calistir(komut.Tur);
        case KomutTuru.SasDurum:
            {
                // The policy is read with the same key loader the service registers below. The key
                // is null when the key file does not exist.
                var politika = new DosyaPolitikaDeposu(
                    Yollar.Politika, () => File.Exists(Yollar.PolitikaAnahtari) ? File.ReadAllBytes(Yollar.PolitikaAnahtari) : null,
                    new SaglikGunlugu()).Oku();
                Console.WriteLine(Sas.Denetle(politika.SasIzni, null).Aciklama);
                return 0;
            }
    }

    // Only the service path reaches this line, so the data folder's ACL is set before any
    // component uses the folder.
    Yollar.VeriKlasoruHazirla();
    var cekirdekYardimciYolu = Path.Combine(AppContext.BaseDirectory, "ZalraRix.Yardimci.exe");
    // The first path that exists wins: the base directory, then its "yardimci" subfolder. If
    // neither exists, the base-directory path is used anyway.
    var yardimciYolu = new[]
    {
        cekirdekYardimciYolu,
        Path.Combine(AppContext.BaseDirectory, "yardimci", "ZalraRix.Yardimci.exe")
    }.FirstOrDefault(File.Exists) ?? cekirdekYardimciYolu;
    // Each call reloads the host settings file, so the bridge and the agent read it when they call
    // this delegate rather than once at startup.
    Func<HizmetHostYapilandirmasi?> hostYapilandirmasi = () => HizmetHostYapilandirmasi.Yukle(Yollar.HizmetHost);
    var builder = Host.CreateApplicationBuilder(args);

    builder.Services.AddWindowsService(o => o.ServiceName = KomutAyristirici.HizmetAdi);
    builder.Services.AddSingleton<ISaglikGunlugu, SaglikGunlugu>();
    builder.Services.AddSingleton<IOturumSaglayici, WtsOturumSaglayici>();
    builder.Services.AddSingleton<IYardimciDenetcisi>(new WindowsYardimciDenetcisi(null, null));
    builder.Services.AddSingleton<ISurecBaslatici>(sp => new SurecBaslatici(yardimciYolu, sp.GetRequiredService<IYardimciDenetcisi>()));
    builder.Services.AddSingleton<IPolitikaDeposu>(sp => new DosyaPolitikaDeposu(
        Yollar.Politika, () => File.Exists(Yollar.PolitikaAnahtari) ? File.ReadAllBytes(Yollar.PolitikaAnahtari) : null,
        sp.GetRequiredService<ISaglikGunlugu>()));
    builder.Services.AddSingleton(sp => new YardimciKoprusu(
        sp.GetRequiredService<OturumYoneticisi>(),
        sp.GetRequiredService<IOturumSaglayici>(),
        sp.GetRequiredService<ISaglikGunlugu>(),
        hostYapilandirmasi));
    // A factory builds the provider so its decisions go out through the bridge's send-and-wait. It
    // also subscribes the provider to the bridge's OturumBitti event.
    builder.Services.AddSingleton(sp =>
    {
        var kopru = sp.GetRequiredService<YardimciKoprusu>();
        var karar = new GostergeOnayKopru(kopru.GonderVeBekle, null);
        var saglayici = new GostergeSaglayici(sp.GetRequiredService<ISaglikGunlugu>(), karar.Bildir, kopru.BaglantiyiKes);
        kopru.OturumBitti += saglayici.BaglantiBitti;
        return saglayici;
    });
    // This line and the next resolve to the same GostergeSaglayici instance, so both interfaces
    // share one state.
    builder.Services.AddSingleton<IGostergeSaglayici>(sp => sp.GetRequiredService<GostergeSaglayici>());
    builder.Services.AddSingleton<IBekleyenGostergeIsleyici>(sp => sp.GetRequiredService<GostergeSaglayici>());
    builder.Services.AddSingleton<IHostAgent>(sp => new GercekHostAgent(sp.GetRequiredService<YardimciKoprusu>(), sp.GetRequiredService<ISaglikGunlugu>(), hostYapilandirmasi));
    builder.Services.AddSingleton<IBaglantiKarari, BaglantiKarariVerici>();
    builder.Services.AddSingleton<OturumYoneticisi>(sp => new OturumYoneticisi(
        sp.GetRequiredService<ISurecBaslatici>(),
        sp.GetRequiredService<IPolitikaDeposu>(),
        sp.GetRequiredService<ISaglikGunlugu>(),
        BoruYetkisi.BelirtecUret,
        5));
    builder.Services.AddHostedService<Worker>();

    builder.Build().Run();
    return 0;
}
