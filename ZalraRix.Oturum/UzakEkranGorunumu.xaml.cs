/*
 * Hosts a remote screen view: tile updates from an `IEkranKaynagi` are drawn on `Yuzey` for the
 * selected display, and local mouse, keyboard and IME text are forwarded through an
 * `IGirisGondericisi`. `Baglan` attaches a source, an input sender and session info; `Ayril`
 * detaches them, after which input is dropped. Tiles are queued on the thread that raises the
 * event and drained on the dispatcher, with at most one drain scheduled at a time. A one-second
 * timer refreshes the status line. The toolbar either changes local view settings or raises events
 * for the host to act on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalraRix.Oturum;

public partial class UzakEkranGorunumu : UserControl
{
    /// <summary>
    /// Written by `DosemeGeldi` from any thread; read only by `Bosalt` on the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<DosemeGuncellemesi> _kuyruk = new();
    private readonly DispatcherTimer _sayac = new() { Interval = TimeSpan.FromSeconds(1) };
    private IEkranKaynagi? _kaynak;
    private IGirisGondericisi? _giris;
    private IOturumBilgisi? _bilgi;
    /// <summary>
    /// Holds 1 while a `Bosalt` is scheduled but not yet started, and 0 otherwise.
    /// </summary>
    private int _planlandi;
    private KlavyeKancasi? _kanca;
    /// <summary>
    /// Set by an `ImeProcessed` key-down; it lets exactly one following text input reach
    /// `MetinGonder`.
    /// </summary>
    private bool _imeIslendi;
    private bool _tamEkran;
    private bool _sistemTuslari = true;
    /// <summary>
    /// A value of -1 means no display is chosen; `Bosalt` drops tiles whose display id differs from
    /// this.
    /// </summary>
    private int _seciliEkran = -1;

    public event EventHandler? TamEkranIstendi;
    public event EventHandler? PanoEsitleIstendi;
    public event EventHandler? DosyaAktarIstendi;
    public event EventHandler? SohbetIstendi;
    public event EventHandler? BaglantiKesIstendi;

    public UzakEkranGorunumu()
    {
        InitializeComponent();
        OlcekMetinGuncelle();
        SistemTusMetinGuncelle();
        Yuzey.MouseDown += Yuzey_MouseDown;
        Yuzey.MouseUp += Yuzey_MouseUp;
        Yuzey.MouseMove += Yuzey_MouseMove;
        Yuzey.MouseWheel += Yuzey_MouseWheel;
        Yuzey.PreviewKeyDown += (_, e) => TusIsle(e, true);
        Yuzey.PreviewKeyUp += (_, e) => TusIsle(e, false);
        Yuzey.PreviewTextInput += Yuzey_TextInput;
        _sayac.Tick += (_, _) => DurumGuncelle();
        // The hook needs the host window, which `GetWindow` can only find once the control is in a
        // window's tree.
        Loaded += (_, _) =>
        {
            _sayac.Start();
            KancaKur();
        };
        Unloaded += (_, _) =>
        {
            _sayac.Stop();
            _kanca?.Dispose();
            _kanca = null;
        };
    }

    public OlcekModu OlcekModu
    {
        get => Yuzey.Mod;
        set
        {
            Yuzey.Mod = value;
            // Scrollbars are enabled only at 100%, where the image can exceed the viewport.
            Kaydirici.HorizontalScrollBarVisibility = Kaydirici.VerticalScrollBarVisibility =
                value == OlcekModu.Yuzde100 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            OlcekMetinGuncelle();
        }
    }

    public bool SistemTuslariUzaga
    {
        get => _sistemTuslari;
        set
        {
            _sistemTuslari = value;
            SistemTusMetinGuncelle();
        }
    }

    public bool TamEkranMi
    {
        get => _tamEkran;
        set
        {
            _tamEkran = value;
            TamEkranMetin.Text = value ? "Tam ekrandan çık" : "Tam ekran";
        }
    }

    public void Baglan(IEkranKaynagi kaynak, IGirisGondericisi giris, IOturumBilgisi bilgi)
    {
        // Detaching first means a repeated `Baglan` does not leave the previous source's handlers
        // subscribed.
        Ayril();
        _kaynak = kaynak;
        _giris = giris;
        _bilgi = bilgi;
        kaynak.DosemeGeldi += DosemeGeldi;
        kaynak.EkranlarDegisti += EkranlarDegisti;
        bilgi.Degisti += BilgiDegisti;
        // The current displays and status are loaded immediately rather than waiting for the first
        // change events.
        EkranlariYukle();
        DurumGuncelle();
    }

    public void Ayril()
    {
        if (_kaynak != null)
        {
            _kaynak.DosemeGeldi -= DosemeGeldi;
            _kaynak.EkranlarDegisti -= EkranlarDegisti;
        }
        if (_bilgi != null)
            _bilgi.Degisti -= BilgiDegisti;
        _kaynak = null;
        // Clearing `_giris` also stops the mouse and key handlers and the hook predicate from
        // sending anything.
        _giris = null;
        _bilgi = null;
    }

    public void AracCubugunaOdaklan()
    {
        Cubuk.Visibility = Visibility.Visible;
        Cubuk.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    private void DosemeGeldi(object? s, DosemeGuncellemesi d)
    {
        _kuyruk.Enqueue(d);
        // `Exchange` returns the previous value, so only the caller that flips 0 to 1 schedules a
        // drain; for example, three tiles arriving before it runs produce one `BeginInvoke`, and
        // all three are dequeued.
        if (Interlocked.Exchange(ref _planlandi, 1) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Bosalt));
    }

    private void Bosalt()
    {
        // The flag is reset before draining, so a tile enqueued after the loop's last dequeue
        // schedules a fresh drain instead of waiting indefinitely.
        Interlocked.Exchange(ref _planlandi, 0);
        while (_kuyruk.TryDequeue(out var d))
        {
            if (d.EkranKimlik != _seciliEkran) continue;
            Yuzey.Uygula(d);
            // The waiting overlay is hidden once the first tile for the current display has been
            // drawn.
            if (Bekleme.Visibility == Visibility.Visible)
                Bekleme.Visibility = Visibility.Collapsed;
        }
    }

    private void EkranlarDegisti(object? s, EventArgs e) => Dispatcher.BeginInvoke(new Action(EkranlariYukle));

    private void BilgiDegisti(object? s, EventArgs e) => Dispatcher.BeginInvoke(new Action(DurumGuncelle));

    private void EkranlariYukle()
    {
        if (_kaynak == null) return;
        var ekranlar = _kaynak.Ekranlar;
        // Selection order: the source's selected id, then the primary display, then the first one.
        var secili = ekranlar.FirstOrDefault(x => x.Kimlik == _kaynak.SeciliEkran)
                     ?? ekranlar.FirstOrDefault(x => x.Birincil)
                     ?? ekranlar.FirstOrDefault();
        if (secili == null)
        {
            _seciliEkran = -1;
            Yuzey.Hazirla(0, 0);
            Bekleme.Visibility = Visibility.Visible;
            return;
        }
        // `Hazirla` runs only when the display id or resolution changes, so rebuilding the menu on
        // other changes keeps the current image; the same display going from 1920×1080 to
        // 2560×1440 is re-prepared and waits again.
        if (secili.Kimlik != _seciliEkran || secili.Genislik != Yuzey.EkranGenislik || secili.Yukseklik != Yuzey.EkranYukseklik)
        {
            _seciliEkran = secili.Kimlik;
            Yuzey.Hazirla(secili.Genislik, secili.Yukseklik);
            Bekleme.Visibility = Visibility.Visible;
        }
        EkranDugme.Visibility = ekranlar.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        EkranMenusu.Items.Clear();
        foreach (var ekran in ekranlar)
        {
            // A per-iteration copy, so each menu item's handler selects its own display.
            var kimlik = ekran.Kimlik;
            var oge = new MenuItem
            {
                Header = $"{ekran.Ad} ({ekran.Genislik}×{ekran.Yukseklik})",
                IsCheckable = true,
                IsChecked = kimlik == _seciliEkran
            };
            oge.Click += (_, _) =>
            {
                _kaynak?.EkranSec(kimlik);
                // The view reloads immediately instead of waiting for `EkranlarDegisti`; if that
                // event follows, the reload finds nothing changed and keeps the image.
                EkranlariYukle();
            };
            EkranMenusu.Items.Add(oge);
        }
    }

    private void DurumGuncelle()
    {
        if (_bilgi == null) return;
        var sifreli = _bilgi.Sifreli;
        DurumMetni.Foreground = (Brush)new BrushConverter().ConvertFromString(sifreli ? "#7BE0A1" : "#FFB4AB")!;
        KalkanSimge.Stroke = DurumMetni.Foreground;
        // The duration is computed from `Baslangic` on each refresh, so the timer advances it even
        // when `Degisti` never fires.
        DurumMetni.Text = $"{(sifreli ? "Şifreli bağlantı" : "Şifresiz bağlantı")} · {Bicim.OturumSuresi(DateTime.Now - _bilgi.Baslangic)} · {_bilgi.GecikmeMs} ms";
    }

    private void OlcekMetinGuncelle() =>
        OlcekMetin.Text = "Ölçek: " + (OlcekModu == OlcekModu.Sigdir ? "Sığdır" : "%100");

    private void SistemTusMetinGuncelle() =>
        SistemTusMetin.Text = SistemTuslariUzaga ? "Win/Alt+Tab: uzak" : "Win/Alt+Tab: yerel";

    private void TamEkran_Click(object s, RoutedEventArgs e) => TamEkranIstendi?.Invoke(this, EventArgs.Empty);

    private void Olcek_Click(object s, RoutedEventArgs e) =>
        OlcekModu = OlcekModu == OlcekModu.Sigdir ? OlcekModu.Yuzde100 : OlcekModu.Sigdir;

    private void Ekran_Click(object s, RoutedEventArgs e)
    {
        EkranMenusu.PlacementTarget = EkranDugme;
        EkranMenusu.IsOpen = true;
    }

    private void SistemTus_Click(object s, RoutedEventArgs e) => SistemTuslariUzaga = !SistemTuslariUzaga;

    private void Pano_Click(object s, RoutedEventArgs e) => PanoEsitleIstendi?.Invoke(this, EventArgs.Empty);

    private void Dosya_Click(object s, RoutedEventArgs e) => DosyaAktarIstendi?.Invoke(this, EventArgs.Empty);

    private void Sohbet_Click(object s, RoutedEventArgs e) => SohbetIstendi?.Invoke(this, EventArgs.Empty);

    private void CtrlAltDel_Click(object s, RoutedEventArgs e)
    {
        _giris?.OzelTusGonder(OzelTus.CtrlAltDel);
        // Focus goes back to `Yuzey` so typing continues to go to the remote side after clicking
        // the toolbar.
        Yuzey.Focus();
    }

    private void Kes_Click(object s, RoutedEventArgs e) => BaglantiKesIstendi?.Invoke(this, EventArgs.Empty);

    private void Tutamac_Click(object s, RoutedEventArgs e)
    {
        var gizli = Cubuk.Visibility != Visibility.Visible;
        Cubuk.Visibility = gizli ? Visibility.Visible : Visibility.Collapsed;
        TutamacOk.Data = (Geometry)FindResource(gizli ? "IkYukariOk" : "IkAsagi");
    }

    private void FareGonder(MouseEventArgs e, FareEylemi eylem, FareDugmesi dugme, int tekerlek = 0)
    {
        if (_giris == null) return;
        var nokta = e.GetPosition(Yuzey);
        // The point is converted using `Yuzey.Yerlesim`, so the current scale mode and layout are
        // taken into account before sending.
        OlcekMatematigi.Normalize(Yuzey.Yerlesim, nokta.X, nokta.Y, out var x, out var y);
        _giris.FareGonder(new FareOlayi(x, y, dugme, eylem, tekerlek, TusCevirici.Modifiyeler(Keyboard.Modifiers)));
    }

    private static FareDugmesi Dugme(MouseButton b) => b switch
    {
        MouseButton.Left => FareDugmesi.Sol,
        MouseButton.Right => FareDugmesi.Sag,
        MouseButton.Middle => FareDugmesi.Orta,
        MouseButton.XButton1 => FareDugmesi.X1,
        MouseButton.XButton2 => FareDugmesi.X2,
        _ => FareDugmesi.Yok
    };

    private void Yuzey_MouseDown(object s, MouseButtonEventArgs e)
    {
        Yuzey.Focus();
        // Capturing the mouse keeps move and release events arriving when a drag leaves `Yuzey`.
        Yuzey.CaptureMouse();
        FareGonder(e, FareEylemi.Asagi, Dugme(e.ChangedButton));
        e.Handled = true;
    }

    private void Yuzey_MouseUp(object s, MouseButtonEventArgs e)
    {
        FareGonder(e, FareEylemi.Yukari, Dugme(e.ChangedButton));
        // Capture is released only when both the left and right buttons are up; the middle and X
        // buttons are not checked here.
        if (e.ButtonState == MouseButtonState.Released
            && Mouse.LeftButton == MouseButtonState.Released
            && Mouse.RightButton == MouseButtonState.Released)
            Yuzey.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void Yuzey_MouseMove(object s, MouseEventArgs e) => FareGonder(e, FareEylemi.Hareket, FareDugmesi.Yok);

    private void Yuzey_MouseWheel(object s, MouseWheelEventArgs e)
    {
        // The raw WPF delta is sent, typically 120 per wheel notch.
        FareGonder(e, FareEylemi.Tekerlek, FareDugmesi.Yok, e.Delta);
        e.Handled = true;
    }

    private void TusIsle(KeyEventArgs e, bool basili)
    {
        // Alt combinations arrive as `Key.System`, with the real key in `SystemKey`.
        var tus = e.Key == Key.System ? e.SystemKey : e.Key;
        // Ctrl+Shift+F12 stays local: it focuses the toolbar on key-down and is swallowed on both
        // down and up.
        if (tus == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (basili) AracCubugunaOdaklan();
            e.Handled = true;
            return;
        }
        // IME keystrokes are not forwarded; the composed text arrives later through
        // `PreviewTextInput`.
        if (tus == Key.ImeProcessed)
        {
            _imeIslendi = basili;
            return;
        }
        // Keys that `TusCevirici` cannot map, or any key while disconnected, stay unhandled and go
        // to local controls.
        if (TusCevirici.Cevir(e.Key, e.SystemKey, basili, Keyboard.Modifiers) is { } olay && _giris != null)
        {
            _giris.TusGonder(olay);
            e.Handled = true;
        }
    }

    private void Yuzey_TextInput(object s, TextCompositionEventArgs e)
    {
        // Plain typing has already gone out as key events, so only text following an IME-processed
        // key is sent here.
        if (!_imeIslendi || string.IsNullOrEmpty(e.Text)) return;
        _giris?.MetinGonder(e.Text);
        e.Handled = true;
        _imeIslendi = false;
    }

    private void KancaKur()
    {
        // `Loaded` can fire more than once, so any earlier hook is disposed first.
        _kanca?.Dispose();
        var pencere = Window.GetWindow(this);
        _kanca = new KlavyeKancasi(
            () => SistemTuslariUzaga && _giris != null && Yuzey.IsKeyboardFocused && (pencere?.IsActive ?? false),
            () => true,
            t => _giris?.TusGonder(t));
    }
}
