/*
 * Opens the app's WPF windows and message boxes, taking view models and services from the DI
 * container. Modal dialogs go through Diyalog, which reports true only for a true dialog result.
 * The main form is kept single: a loaded one is restored and activated instead of creating
 * another. Clipboard helpers absorb COM errors, and AdresAc ignores anything but absolute http or
 * https addresses.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ZalraRix.Istemci.Gorunumler;
using ZalraRix.Istemci.Kaynaklar;
using Sozlesme = ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>IPencereHizmeti'nin WPF gerçekleme; pencereleri DI servis sağlayıcıdan kurar.</summary>
public sealed class PencereHizmeti : IPencereHizmeti
{
    private readonly IServiceProvider _servisler;
    private AnaFormPenceresi? _anaForm;

    public PencereHizmeti(IServiceProvider servisler) => _servisler = servisler;

    /// <summary>
    /// Prefers the currently active window and falls back to the main window. It is null when no
    /// Application is running.
    /// </summary>
    private static Window? Sahip => Application.Current?.Windows.OfType<Window>()
        .FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;

    private bool Diyalog(Window w)
    {
        // Sahip yalnızca gerçekten yüklenmişse Owner olarak bağlanır; aksi halde
        // pencere sahipsiz açılır.
        Window? sahip = Sahip;
        // WPF rejects a window as its own owner, hence the check. A closed or cancelled dialog,
        // with a false or null result, counts as false.
        if (sahip is not null && sahip != w && sahip.IsLoaded) w.Owner = sahip;
        return w.ShowDialog() == true;
    }

    public bool GirisGoster() =>
        Diyalog(new GirisPenceresi(_servisler.GetRequiredService<GirisViewModel>()));

    public void AnaFormGoster()
    {
        // Only a loaded instance counts, so a form that has already closed is never reused.
        AnaFormPenceresi? mevcut = Application.Current.Windows.OfType<AnaFormPenceresi>()
            .FirstOrDefault(w => w.IsLoaded);
        if (mevcut is not null)
        {
            if (mevcut.WindowState == WindowState.Minimized) mevcut.WindowState = WindowState.Normal;
            mevcut.Activate();
            return;
        }
        // _anaForm holds the latest created form, but the reuse check above searches the
        // application's window list, not this field.
        _anaForm = new AnaFormPenceresi(_servisler.GetRequiredService<AnaFormViewModel>())
        {
            Owner = Application.Current.MainWindow
        };
        _anaForm.Show();
    }

    public bool CihazDuzenleGoster(CihazDuzenleViewModel vm) => Diyalog(new CihazDuzenlePenceresi(vm));

    public void AyarlarGoster()
    {
        var depo = _servisler.GetRequiredService<Sozlesmeler.IAyarDeposu>();
        // The address is read before the dialog so a change can be detected afterwards. Renewal
        // needs a true result, a different address and the real client type.
        string onceki = depo.AyarlariYukle().SunucuAdresi;
        // A saved new server address renews the REST client, so its requests go to the new server.
        if (Diyalog(new AyarlarPenceresi(_servisler.GetRequiredService<AyarlarViewModel>())) &&
            depo.AyarlariYukle().SunucuAdresi != onceki &&
            _servisler.GetRequiredService<Sozlesmeler.ISunucuIstemcisi>() is Gercek.GercekSunucuIstemcisi gercek)
            gercek.AdresiYenile();
    }

    public void Mesaj(string metin) =>
        MessageBox.Show(Sahip, metin, Metinler.Al("UygulamaAdi"),
            MessageBoxButton.OK, MessageBoxImage.Information);

    public bool Onayla(string metin) =>
        MessageBox.Show(Sahip, metin, Metinler.Al("UygulamaAdi"),
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public string? ParolaIste(string baslik)
    {
        var p = new ParolaIstemPenceresi(baslik);
        return Diyalog(p) ? p.Parola : null;
    }

    public Sozlesme.LisansCihazi? CihazSec(IReadOnlyList<Sozlesme.LisansCihazi> cihazlar)
    {
        var p = new CihazSecPenceresi(cihazlar);
        return Diyalog(p) ? p.Secilen : null;
    }

    public void PanoyaKopyala(string metin)
    {
        try { Clipboard.SetText(metin); }
        catch (COMException) { /* pano meşgul */ }
    }

    public string? PanodanOku()
    {
        // Returns null both when the clipboard has no text and when it cannot be read.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (COMException) { return null; }
    }

    public const string WebDestekAdresi = "https://uzak-destek.example/destek";

    public void WebDestekAc() =>
        AdresAc(_servisler.GetRequiredService<Sozlesmeler.IAyarDeposu>()
            .AyarlariYukle().DestekAdresi);

    public void AdresAc(string adres)
    {
        // Anything that is not an absolute http or https URI returns silently, so a relative path
        // or a file URI never starts a process.
        if (!Uri.TryCreate(adres, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return;
        // UseShellExecute hands the URL to the system's default handler.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
