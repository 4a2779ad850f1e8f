/*
 * Shows a modal prompt that asks the customer to allow a technician's connection. A one-second
 * timer ticks the model's countdown. When the model raises Tamamlandi, the timer stops and, unless
 * the window is already closing, DialogResult takes Model.Izinli. Closing without a decision calls
 * Reddet, and IzinIste returns true only for a true dialog result with Izinli set.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ZalraRix.Oturum;

public partial class BaglantiIzniPenceresi : Window
{
    public BaglantiIzniModeli Model { get; }
    private readonly DispatcherTimer _sayac = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _kapaniyor;

    public BaglantiIzniPenceresi(string teknisyenAdi, int saniye = 30, string oturumKodu = null)
    {
        InitializeComponent();
        Model = new BaglantiIzniModeli(teknisyenAdi, saniye, oturumKodu);
        DataContext = Model;
        if (Model.KodVar) Height += 120;
        Model.Tamamlandi += (_, _) =>
        {
            _sayac.Stop();
            if (!_kapaniyor) DialogResult = Model.Izinli;
        };
        _sayac.Tick += (_, _) => Model.Tik();
        KorunanPencereKaydi.Kaydet(this);
        IDisposable koruma = GirisKorumasi.Koru(this,
            d => ReferenceEquals(d, IzinDugme));
        Closed += (_, _) => koruma.Dispose();
        Loaded += (_, _) =>
        {
            _sayac.Start();
            ReddetDugme.Focus();
        };
        Closing += (_, _) =>
        {
            // Set before Reddet so that the Tamamlandi this may raise does not set DialogResult on
            // a window that is already closing.
            _kapaniyor = true;
            if (!Model.Bitti) Model.Reddet();
        };
    }

    /// Teknisyenin bağlantı isteğini müşteriye sorar. Onaysız her yol reddedilir.
    public static bool IzinIste(string teknisyenAdi, int saniye = 30,
        Window sahip = null, string oturumKodu = null)
    {
        var pencere = new BaglantiIzniPenceresi(teknisyenAdi, saniye, oturumKodu);
        if (sahip is not null)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        return pencere.ShowDialog() == true && pencere.Model.Izinli;
    }

    private void Izin_Click(object s, RoutedEventArgs e) => Model.IzinVer();
    private void Reddet_Click(object s, RoutedEventArgs e) => Model.Reddet();
}
