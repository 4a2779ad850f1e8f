using System.Windows;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Motor.Oturum;
using ZalraRix.Ortak;
using SurecBaslatici = ZalraRix.Hizmet.Windows.SurecBaslatici;
using YardimciIletisi = ZalraRix.Hizmet.Windows.YardimciIletisi;

namespace ZalraRix.Yardimci;

/// <summary>
/// Hizmetin kullanıcı oturumunda başlattığı yardımcı (<c>--hizmet-yardimci --kip=kullanici|sistem</c>):
/// boru adını ve belirteci ortamdan okur, boru döngüsünü WPF uygulamasının yanında çalıştırır.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var arguman = YardimciArgumanlari.Ayristir(args);
        if (!arguman.Gecerli) return 2;
        var gunluk = new DosyaGunlugu(Yollar.GunlukKlasoru, "yardimci");
        Gunluk.Varsayilan = gunluk;
        var boru = Environment.GetEnvironmentVariable(SurecBaslatici.BoruOrtamAdi);
        var belirtec = Environment.GetEnvironmentVariable(SurecBaslatici.BelirtecOrtamAdi);
        if (string.IsNullOrEmpty(boru) || string.IsNullOrEmpty(belirtec))
        {
            gunluk.Hata("Boru adı ya da belirteç ortamda yok.");
            return 2;
        }
        gunluk.Bilgi("Yardımcı başladı: kip=" + (arguman.SistemKipi ? "sistem" : "kullanici"));

        // İzin penceresi ve gösterge UI iş parçacığı ister; pencereler kapansa da uygulama boru
        // döngüsü bitene dek açık kalır.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, x) =>
        {
            gunluk.Hata("Beklenmeyen hata", x.Exception);
            x.Handled = true;
        };
        var istemci = new BoruIstemcisi(boru, belirtec, new WpfHostArayuzu(), () => new HostAyarlari(), gunluk);
        app.Startup += (_, _) => Task.Run(async () =>
        {
            try { await istemci.CalistirAsync(CancellationToken.None); }
            catch (Exception ex) { gunluk.Hata("Boru döngüsü durdu", ex); }
            // Döngü bitince (belirteç reddi, hizmet yok) yardımcı kapanır; hizmet gerekirse yenisini başlatır.
            await app.Dispatcher.InvokeAsync(() => app.Shutdown());
        });
        var durum = app.Run();
        gunluk.Bilgi("Yardımcı kapandı.");
        return durum;
    }

    /// <summary><c>&lt;id&gt; &lt;ad&gt;</c> biçimini ilk boşlukta böler; id hiçbir zaman null değildir.</summary>
    public static (string id, string? ad) Ayir(string? arguman)
    {
        var (id, ad) = YardimciIletisi.Ayir(arguman ?? "");
        return (id, ad.Length == 0 ? null : ad);
    }
}
