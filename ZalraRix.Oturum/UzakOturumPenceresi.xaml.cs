/*
 * Hosts the remote screen control and its status bar. The constructor binds the Ekran control to
 * the screen source, input sender and session info. It forwards the control's chat, clipboard and
 * disconnect requests as this window's events and handles full screen and file transfer itself. A
 * timer rewrites the status text every second, and so does any change reported by the session
 * info. Closing stops the timer, detaches the control and closes any open file window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalraRix.Oturum;

/// <summary>
/// Uzak ekran penceresi; çerçeve, giriş ve durum bilgisi tek yerden yönetilir.
/// </summary>
public partial class UzakOturumPenceresi
{
    private readonly IOturumBilgisi _bilgi;
    private readonly IDosyaAktarici _aktarici;
    private readonly DispatcherTimer _sayac = new() { Interval = TimeSpan.FromSeconds(1) };
    private DosyaAktarimPenceresi _dosyaPenceresi;
    /// <summary>
    /// Holds the window state, style and resize mode saved on entering full screen, which are
    /// restored on leaving it.
    /// </summary>
    private WindowState _oncekiDurum;
    private WindowStyle _oncekiStil;
    private ResizeMode _oncekiBoyut;

    public event EventHandler SohbetIstendi;
    public event EventHandler PanoEsitleIstendi;
    public event EventHandler BaglantiKesildi;

    public UzakOturumPenceresi(IEkranKaynagi ekran, IGirisGondericisi giris,
        IOturumBilgisi bilgi, IDosyaAktarici aktarici = null)
    {
        InitializeComponent();
        _bilgi = bilgi;
        _aktarici = aktarici;

        Ekran.Baglan(ekran, giris, bilgi);
        Ekran.TamEkranIstendi += (_, _) => TamEkranDegistir();
        Ekran.PanoEsitleIstendi += (_, _) => PanoEsitleIstendi?.Invoke(this, EventArgs.Empty);
        Ekran.SohbetIstendi += (_, _) => SohbetIstendi?.Invoke(this, EventArgs.Empty);
        Ekran.DosyaAktarIstendi += (_, _) => DosyaPenceresiniAc();
        Ekran.BaglantiKesIstendi += (_, _) =>
        {
            // Listeners hear BaglantiKesildi before the window closes, and the Closed handler then
            // detaches the control.
            BaglantiKesildi?.Invoke(this, EventArgs.Empty);
            Close();
        };
        // Degisti can arrive from any thread, so DurumYaz is queued on the window's Dispatcher
        // instead of touching the text blocks directly.
        bilgi.Degisti += (_, _) => Dispatcher.BeginInvoke(DurumYaz);
        _sayac.Tick += (_, _) => DurumYaz();
        _sayac.Start();

        PreviewKeyDown += (_, e) =>
        {
            // Odak uzak ekranda değilken F11 tam ekranı değiştirir.
            if (e.Key == Key.F11 && !Ekran.IsKeyboardFocusWithin)
            {
                TamEkranDegistir();
                e.Handled = true;
            }
        };
        Closed += (_, _) =>
        {
            _sayac.Stop();
            Ekran.Ayril();
            _dosyaPenceresi?.Close();
        };
        // Fills the status text once here so it is not empty until the first timer tick.
        DurumYaz();
    }

    private void DurumYaz()
    {
        Title = Metinler.OturumBaslik + " · " + _bilgi.MusteriAdi;
        MusteriMetni.Text = _bilgi.MusteriAdi;
        KimlikMetni.Text = "ID " + _bilgi.UzakKimlik;
        GecikmeMetni.Text = Metinler.Gecikme + " " + _bilgi.GecikmeMs + " ms";
        CozunurlukMetni.Text = _bilgi.Cozunurluk;
        BaglananMetni.Text = Metinler.Baglanan + ": " + _bilgi.TeknisyenAdi;
    }

    private void TamEkranDegistir()
    {
        var ekranda = Ekran.TamEkranMi;
        if (!ekranda)
        {
            _oncekiDurum = WindowState;
            _oncekiStil = WindowStyle;
            _oncekiBoyut = ResizeMode;
            // Returns the window to Normal first, so that the Maximized set after the style change
            // applies to the borderless window and covers the whole screen, including the taskbar.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            DurumSatiri.Visibility = Visibility.Collapsed;
            Ekran.TamEkranMi = true;
        }
        else
        {
            // Style and resize mode are restored before the state, so a window that was maximized
            // comes back maximized with its own frame.
            WindowStyle = _oncekiStil;
            ResizeMode = _oncekiBoyut;
            WindowState = _oncekiDurum;
            DurumSatiri.Visibility = Visibility.Visible;
            Ekran.TamEkranMi = false;
        }
    }

    private void DosyaPenceresiniAc()
    {
        if (_aktarici is null) return;
        if (_dosyaPenceresi is null)
        {
            _dosyaPenceresi = new DosyaAktarimPenceresi(_aktarici, _bilgi.MusteriAdi) { Owner = this };
            // Clearing the field on close lets the next request create a new window. While one is
            // open, later requests only activate it.
            _dosyaPenceresi.Closed += (_, _) => _dosyaPenceresi = null;
            _dosyaPenceresi.Show();
        }
        else _dosyaPenceresi.Activate();
    }
}
