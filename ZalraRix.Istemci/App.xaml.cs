using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Kaynaklar;
using ZalraRix.Istemci.Hizmetler;
using ZalraRix.Istemci.Gorunumler;
using ZalraRix.Ortak;
using ZalraRix.Istemci.Sahte;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci;

public partial class App : Application
{
    /// <summary>
    /// Null when the parameterless constructor is used; then no forwarded commands are listened
    /// for.
    /// </summary>
    private readonly TekOrnek? _tek;
    /// <summary>
    /// Connection id waiting for the customer list; every consumer copies and clears it first, so
    /// each id is connected at most once.
    /// </summary>
    private string? _bekleyenId;
    /// <summary>
    /// Set only by ListeAc; once non-null, later ListeAc calls just bring the current main window
    /// forward.
    /// </summary>
    private MusteriListesiViewModel? _liste;

    public App() { }

    public App(TekOrnek tek, string? baslangicId)
    {
        _tek = tek;
        _bekleyenId = baslangicId;
    }

    /// <summary>
    /// Assigned in OnStartup; it holds null until then, despite the non-null type.
    /// </summary>
    public IServiceProvider Servisler { get; private set; } = null!;

    /// <summary>
    /// Read on every access; only the exact value "1" enables fake mode, so "true" or " 1" do not.
    /// </summary>
    public static bool SahteMod => Environment.GetEnvironmentVariable("ZALRARIX_SAHTE") == "1";

    /// <summary>
    /// Servis sağlayıcıyı kurar.
    /// </summary>
    public static ServiceProvider ServisleriKur()
    {
        var hizmetler = new ServiceCollection();
        var gunluk = Gunluk.Varsayilan;
        hizmetler.AddSingleton<IAyarDeposu, DosyaAyarDeposu>();
        hizmetler.AddSingleton(gunluk);
        hizmetler.AddSingleton<IPencereHizmeti, PencereHizmeti>();

        // In the fake branch IViewerArayuzu, IHostArayuzu, IHizmetYonetimi and the HizmetIstegi
        // factory are not registered, so resolving them in fake mode fails.
        if (SahteMod)
        {
            hizmetler.AddSingleton<ISunucuIstemcisi>(_ => new SahteSunucuIstemcisi(true, 150));
            hizmetler.AddSingleton<IBaglantiYoneticisi>(_ => new SahteBaglantiYoneticisi(300));
            hizmetler.AddSingleton<ISurekliDestekSunucusu, SahteSurekliDestekSunucusu>();
        }
        else
        {
            // Anonim cihaz kaydı ve oturum bu depoyu okuyup yazar; sahte modda gerekmez.
            var cihaz = new CihazDeposu(Yollar.CihazDosyasi);
            // Kalıcı parola bu depoyu okuyup yazar.
            var kalici = new KaliciParolaDeposu(Yollar.KaliciParolaDosyasi);
            // The same two store instances are shared by the container, the connection manager,
            // the support server and the HizmetIstegi factory below.
            hizmetler.AddSingleton(cihaz);
            hizmetler.AddSingleton(kalici);
            // HTTP istemcisi ayardaki sunucu adresinden kurulur; sabit adres tutulmaz.
            hizmetler.AddSingleton<ISunucuIstemcisi>(sp =>
                new GercekSunucuIstemcisi(() => new Motor.Tasima.SunucuIstemcisi(
                    new Motor.Tasima.SunucuAyari(
                        sp.GetRequiredService<IAyarDeposu>().AyarlariYukle().SunucuAdresi)), gunluk));
            hizmetler.AddSingleton<IViewerArayuzu, WpfViewerArayuzu>();
            hizmetler.AddSingleton<ISurekliDestekSunucusu>(sp => new GercekSurekliDestekSunucusu(
                cihaz,
                sp.GetRequiredService<IAyarDeposu>(),
                gunluk));
            hizmetler.AddSingleton<IHostArayuzu>(_ => new WpfHostArayuzu());
            hizmetler.AddSingleton<IBaglantiYoneticisi>(sp => new GercekBaglantiYoneticisi(
                sp.GetRequiredService<ISunucuIstemcisi>(),
                sp.GetRequiredService<IAyarDeposu>(),
                sp.GetRequiredService<IHostArayuzu>(),
                sp.GetRequiredService<IViewerArayuzu>(),
                gunluk,
                cihaz,
                kalici));
            hizmetler.AddSingleton<IHizmetYonetimi>(_ =>
                new HizmetYonetimi(AppContext.BaseDirectory, gunluk));
            // The delegate passes its two flags straight into HizmetIstegi and reloads the device
            // record and permanent password from their files on each call.
            hizmetler.AddSingleton<Func<bool, bool, HizmetIstegi>>(_ => (ac, goz) =>
                new HizmetIstegi(ac, cihaz.Yukle(), kalici.Yukle(), goz));
        }
        hizmetler.AddSingleton<IYardimHizmetleri, YardimHizmetleri>();
        hizmetler.AddSingleton<SurekliDestekHizmeti>();

        // Singleton, so ListeAc always gets the same list; the three view models below are
        // transient and come new on each resolve.
        hizmetler.AddSingleton<MusteriListesiViewModel>();
        hizmetler.AddTransient<AnaFormViewModel>();
        hizmetler.AddTransient<GirisViewModel>();
        hizmetler.AddTransient<AyarlarViewModel>();

        return hizmetler.BuildServiceProvider();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered before any other startup work, so exceptions reaching the dispatcher are
        // logged and marked handled and the application keeps running.
        DispatcherUnhandledException += (_, x) =>
        {
            Gunluk.Varsayilan.Hata("Beklenmeyen hata", x.Exception);
            x.Handled = true;
        };
        Servisler = ServisleriKur();
        // Runs before any window is created, replacing brushes loaded from App.xaml.
        YuksekKontrastUygula();

        var ayarlar = Servisler.GetRequiredService<IAyarDeposu>().AyarlariYukle();
        try
        {
            // An unknown name such as "xx-YY" throws CultureNotFoundException and leaves the
            // current culture unchanged.
            Metinler.Kultur = CultureInfo.GetCultureInfo(ayarlar.Dil);
        }
        catch (CultureNotFoundException)
        {
            // Bilinmeyen dil: varsayılan kültür kalır.
        }

        try
        {
            // A failure is only logged; startup continues and a window is still shown.
            await Servisler.GetRequiredService<IBaglantiYoneticisi>().BaslatAsync();
        }
        catch (Exception ex)
        {
            Gunluk.Varsayilan.Hata("Host başlatılamadı", ex);
        }

        if (_tek != null)
        {
            // BeginInvoke queues KomutIsle on the UI dispatcher whatever thread raises the event;
            // the handler is attached before Dinle so no command arrives unhandled.
            _tek.KomutAlindi += k => Dispatcher.BeginInvoke(new Action(() => KomutIsle(k)));
            _tek.Dinle();
        }

        // Skip(1) drops the executable path that GetCommandLineArgs returns first; a
        // case-insensitive "--musteri" skips automatic login and shows the form.
        var musteriModu = Environment.GetCommandLineArgs().Skip(1)
            .Any(a => a.Equals("--musteri", StringComparison.OrdinalIgnoreCase));
        var girisYapildi = false;
        if (!musteriModu)
        {
            try
            {
                girisYapildi = await Servisler.GetRequiredService<GirisViewModel>().OtoGirisDeneAsync();
            }
            catch (Exception)
            {
                // Otomatik giriş olmadı; form penceresi gösterilir.
            }
        }

        // Closing whichever window is MainWindow ends the application; ListeAc later makes the
        // list window MainWindow, so closing the form after that no longer shuts down.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (girisYapildi)
        {
            ListeAc(true);
        }
        else
        {
            var form = new AnaFormPenceresi(Servisler.GetRequiredService<AnaFormViewModel>());
            MainWindow = form;
            form.Show();
        }

        // When the form was shown _liste is still null, so the id stays pending until ListeAc
        // consumes it.
        if (_bekleyenId != null && _liste != null)
        {
            var id = _bekleyenId;
            _bekleyenId = null;
            await IdyeBaglan(id);
        }
    }

    /// <summary>
    /// Müşteri listesini açar; giriş yapılmamışsa önce giriş penceresini gösterir.
    /// Liste açıksa ya da açıldıysa true döner.
    /// </summary>
    public bool ListeAc(bool girisYapildi = false)
    {
        if (_liste != null)
        {
            // Zaten açık: yeni pencere açma, mevcut pencereyi öne getir.
            var acik = MainWindow;
            if (acik != null)
            {
                if (acik.WindowState == WindowState.Minimized) acik.WindowState = WindowState.Normal;
                acik.Activate();
            }
            return true;
        }
        // Without a prior login the login dialog decides; a false result leaves _liste null and
        // returns false, so a later call can try again.
        if (!girisYapildi && !Servisler.GetRequiredService<IPencereHizmeti>().GirisGoster())
            return false;

        _liste = Servisler.GetRequiredService<MusteriListesiViewModel>();
        var pencere = new AnaPencere(_liste);
        // The old main window is kept so its Owner can be cleared once the new list window has
        // been shown and made MainWindow.
        var eski = MainWindow;
        pencere.Show();
        MainWindow = pencere;
        // Eski pencerenin sahiplik bağı kaldırılır.
        if (eski != null && eski.IsLoaded) eski.Owner = null;

        if (_bekleyenId != null)
        {
            var id = _bekleyenId;
            _bekleyenId = null;
            // Not awaited; IdyeBaglan logs its own failures.
            _ = IdyeBaglan(id);
        }
        return true;
    }

    private void KomutIsle(string komut)
    {
        var pencere = MainWindow;
        if (pencere != null)
        {
            if (pencere.WindowState == WindowState.Minimized) pencere.WindowState = WindowState.Normal;
            pencere.Activate();
        }
        if (komut.StartsWith("baglan ", StringComparison.Ordinal))
        {
            // zalrarix:// adresinden gelen gibi doğrula
            var id = OrbitUri.IdCikar("zalrarix://baglan/" + komut[7..].Trim());
            if (id == null) { Gunluk.Varsayilan.Uyari("Geçersiz bağlan komutu yok sayıldı."); return; }
            // Until the list opens the id is stored, and a later command replaces an earlier
            // pending id.
            if (_liste == null) { _bekleyenId = id; return; }
            _ = IdyeBaglan(id);
        }
    }

    private async Task IdyeBaglan(string id)
    {
        Gunluk.Varsayilan.Bilgi("Adres şemasından bağlantı isteği: " + id);
        try
        {
            // Every caller checks or assigns _liste first, so it is non-null here.
            await _liste!.IdyeBaglanAsync(id);
        }
        catch (Exception ex)
        {
            Gunluk.Varsayilan.Hata("Adres şemasıyla bağlanılamadı", ex);
        }
    }

    /// <summary>
    /// Yüksek karşıtlık modunda renk kaynaklarını sistem renklerine bağlar.
    /// </summary>
    private void YuksekKontrastUygula()
    {
        // High contrast is checked only here at startup; without it the App.xaml brushes stay
        // unchanged.
        if (!SystemParameters.HighContrast) return;
        Resources["LaciBrush"] = SystemColors.WindowBrush;
        Resources["Acik2Brush"] = SystemColors.ControlBrush;
        Resources["Metin2Brush"] = SystemColors.WindowTextBrush;
        Resources["Metin3Brush"] = SystemColors.GrayTextBrush;
        Resources["BilgiBrush"] = SystemColors.HighlightBrush;
        Resources["SurumBrush"] = SystemColors.WindowTextBrush;
        Resources["Zemin2Brush"] = SystemColors.WindowBrush;
        Resources["Cizgi1Brush"] = SystemColors.ControlTextBrush;
        Resources["VurguBrush"] = SystemColors.HighlightBrush;
        Resources["AcikBrush"] = SystemColors.ControlBrush;
        Resources["TuruncuBrush"] = SystemColors.HotTrackBrush;
        Resources["YesilBrush"] = SystemColors.HighlightBrush;
        Resources["GriBrush"] = SystemColors.GrayTextBrush;
        Resources["MetinBrush"] = SystemColors.WindowTextBrush;
        Resources["ZeminBrush"] = SystemColors.WindowBrush;
        Resources["CizgiBrush"] = SystemColors.ControlTextBrush;
        Resources["UstMetinBrush"] = SystemColors.WindowTextBrush;
        Resources["HataBrush"] = SystemColors.WindowTextBrush;
    }

}

public static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var gunluk = Gunluk.Varsayilan;
        try
        {
            // Kurulum ve hizmet komutları; normal başlangıçta bu dallara düşülmez.
            if (args.Length >= 1)
                switch (args[0].ToLowerInvariant())
                {
                    // The first argument is lowercased before matching; an unrecognised one falls
                    // through to normal startup.
                    case "--kurulum-kayit":
                        // Exit code 2 means a required argument is missing or unreadable.
                        if (args.Length < 2) return 2;
                        // Blocks synchronously on the async registration and returns its result as
                        // the process exit code.
                        return CihazKayitci.KurulumKayitAsync(args[1], new DosyaAyarDeposu().AyarlariYukle().SunucuAdresi, new CihazDeposu(Yollar.CihazDosyasi), gunluk).GetAwaiter().GetResult();
                    case "--hizmet-uygula":
                    {
                        // İstek dosyayla gelir; gizli olduğu için komut satırına düşmez
                        var istek = args.Length > 1
                            ? HizmetYonetimi.IstekOku(args[1])
                            : null;
                        // A missing path or a null result from IstekOku gives exit code 2.
                        return istek == null
                            ? 2
                            : new HizmetYonetimi(AppContext.BaseDirectory, gunluk).Uygula(istek, null, true);
                    }
                    case "--hizmet-kur":
                    case "--hizmet-kaldir":
                        if (!ZalraRix.Hizmet.Windows.HizmetKurulum.YoneticiMi())
                        {
                            gunluk.Hata("Yönetici hakkı gerekir.");
                            // Exit code 5 reports missing administrator rights.
                            return 5;
                        }
                        // True for install, false for removal, and passed as the request's first
                        // flag.
                        var hedef = args[0].Equals("--hizmet-kur", StringComparison.OrdinalIgnoreCase);
                        var ayar = new DosyaAyarDeposu().AyarlariYukle();
                        var istek2 = new HizmetIstegi(
                            hedef,
                            new CihazDeposu(Yollar.CihazDosyasi).Yukle(),
                            new KaliciParolaDeposu(Yollar.KaliciParolaDosyasi).Yukle(),
                            ayar.GozetimsizErisim);
                        return new HizmetYonetimi(AppContext.BaseDirectory, gunluk).Uygula(istek2, null, true);
                }

            // Tarayıcıda zalrarix:// adresine tıklandığında uygulama bu adresle başlatılır.
            string? bekleyenId = null;
            foreach (var arg in args)
                if (OrbitUri.UriArgumaniMi(arg))
                {
                    bekleyenId = OrbitUri.IdCikar(arg);
                    if (bekleyenId == null) Gunluk.Varsayilan.Uyari("Geçersiz zalrarix:// adresi yok sayıldı.");
                }
            var tek = new TekOrnek(null);
            // A second instance forwards "baglan <id>" or "goster" to the first one, which
            // KomutIsle parses, and exits with 0.
            if (!tek.Ilk)
            {
                tek.Gonder(bekleyenId != null ? "baglan " + bekleyenId : "goster");
                return 0;
            }
            // Adres şeması kaydı.
            try { OrbitUri.Kaydet(Environment.ProcessPath); }
            catch (Exception e) { Gunluk.Varsayilan.Uyari("Adres şeması kaydedilemedi: " + e.Message); }
            var app = new App(tek, bekleyenId);
            // Loads the App.xaml resources before Run; Run blocks until shutdown and returns the
            // exit code.
            app.InitializeComponent();
            var durum = app.Run();
            tek.Dispose();
            return durum;
        }
        catch (Exception ex)
        {
            // Any exception escaping startup or the message loop is logged and gives exit code 1.
            gunluk.Hata("Uygulama beklenmedik şekilde kapandı", ex);
            return 1;
        }
    }
}
