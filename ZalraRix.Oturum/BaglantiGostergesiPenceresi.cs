/*
 * Shows a small always-on-top window in the bottom-right corner of the work area for the length of
 * a session, with the technician's name and an elapsed time that the model advances once a second.
 * While `_kapanabilir` is false, each window event handler undoes the user's attempt to close,
 * minimise, hide, move off-screen or bury the window. The model's disconnect request is passed on
 * as `BaglantiKesildi`. Only `Bitir` sets the flag, so every guard must check it to let the final
 * `Close` through.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalraRix.Oturum;

/// <summary>
/// Uzak kullanıcıya bağlantıyı gösteren, her zaman üstte duran ve kullanıcı tarafından
/// kapatılamayan, küçültülemeyen ve gizlenemeyen pencere; yalnızca <see cref="Bitir"/> kapatır.
/// </summary>
public partial class BaglantiGostergesiPenceresi : Window
{
    public BaglantiGostergesiModeli Model { get; }
    private readonly DispatcherTimer _sayac = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Starts false and is set once by `Bitir`; every guard handler checks it before restoring the
    /// window.
    /// </summary>
    private bool _kapanabilir;

    public BaglantiGostergesiPenceresi(string teknisyenAdi, DateTime? baslangic = null)
    {
        InitializeComponent();
        Model = new BaglantiGostergesiModeli(teknisyenAdi, baslangic ?? DateTime.Now);
        DataContext = Model;
        Model.KesIstendi += (_, _) => BaglantiKesildi?.Invoke(this, EventArgs.Empty);
        // Besides ticking the clock, this pulls the window back on-screen and re-asserts `Topmost`
        // every second in case something else cleared it.
        _sayac.Tick += (_, _) => { Model.Tik(DateTime.Now); KonumuDuzelt(); if (!_kapanabilir && !Topmost) Topmost = true; };
        _sayac.Start();
        Loaded += (_, _) =>
        {
            // This runs in `Loaded` because `ActualWidth` and `ActualHeight` are still zero before
            // the first layout pass; the window sits 16 units in from the work area's bottom-right
            // corner.
            var alan = SystemParameters.WorkArea;
            Left = alan.Right - ActualWidth - 16;
            Top = alan.Bottom - ActualHeight - 16;
            Model.Tik(DateTime.Now);
        };
        Closing += Kapanirken;
        KorunanPencereKaydi.Kaydet(this);
        var koruma = GirisKorumasi.Koru(this, d => d is CheckBox);
        Closed += (_, _) => koruma.Dispose();
        StateChanged += (_, _) => { if (!_kapanabilir && WindowState != WindowState.Normal) WindowState = WindowState.Normal; };
        LocationChanged += (_, _) => KonumuDuzelt();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible && !_kapanabilir)
                Dispatcher.BeginInvoke(() => { if (!_kapanabilir) Show(); });
        };
        Deactivated += (_, _) =>
        {
            // Turning `Topmost` off and on again brings the window back above other topmost
            // windows after it loses activation.
            if (!_kapanabilir) { Topmost = false; Topmost = true; }
        };
    }

    public event EventHandler? BaglantiKesildi;

    public void Bitir()
    {
        _kapanabilir = true;
        _sayac.Stop();
        Close();
    }

    private void Kapanirken(object? s, CancelEventArgs e)
    {
        if (_kapanabilir) return;
        // The refused close is signalled by recolouring the hint text with the `Hata` brush.
        e.Cancel = true;
        IpucuMetni.Foreground = (Brush)FindResource("Hata");
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
    }

    private void Kes_Click(object s, RoutedEventArgs e) => Model.Kes();

    private void KonumuDuzelt()
    {
        if (_kapanabilir || !IsLoaded || WindowState != WindowState.Normal) return;
        var alan = SystemParameters.WorkArea;
        var (x, y) = PencereKonumKurali.IcerideTut(
            new PencereKonumKurali.Dikdortgen(Left, Top, ActualWidth, ActualHeight),
            new PencereKonumKurali.Dikdortgen(alan.Left, alan.Top, alan.Width, alan.Height));
        // A half-unit tolerance keeps rounding differences from setting `Left`/`Top` again, which
        // would raise `LocationChanged` and call back in.
        if (Math.Abs(x - Left) > .5 || Math.Abs(y - Top) > .5)
        {
            Left = x;
            Top = y;
        }
    }
}
