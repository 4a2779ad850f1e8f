/*
 * Asks the technician, in a modal dialog, for the session code shown on the customer's screen.
 * KodIste returns the model's Kod only when Tamam closed the dialog with a valid code, and null
 * otherwise. Typed input is limited to digits, spaces and hyphens.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ZalraRix.Oturum;

/// Teknisyen, müşterinin ekranında gösterilen oturum kodunu girer.
public partial class OturumKoduGirisPenceresi : Window
{
    public OturumKoduGirisModeli Model { get; }
    public string Sonuc { get; private set; }

    public OturumKoduGirisPenceresi(int deneme = 1, string oncekiHata = null)
    {
        InitializeComponent();
        Model = new OturumKoduGirisModeli(deneme, oncekiHata);
        DataContext = Model;
        Loaded += (_, _) => KodKutusu.Focus();
    }

    /// Teknisyene kodu sorar. İptal ederse null döner.
    public static string KodIste(Window sahip = null, int deneme = 1, string oncekiHata = null)
    {
        var pencere = new OturumKoduGirisPenceresi(
            deneme, deneme <= 1 ? oncekiHata : oncekiHata ?? Metinler.KodYanlis);
        if (sahip is not null)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        return pencere.ShowDialog() == true ? pencere.Sonuc : null;
    }

    private void Kod_PreviewTextInput(object s, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c is ' ' or '-');

    private void Tamam_Click(object s, RoutedEventArgs e)
    {
        if (!Model.Gecerli) return;
        Sonuc = Model.Kod;
        DialogResult = true;
    }

    private void Iptal_Click(object s, RoutedEventArgs e)
    {
        Sonuc = null;
        DialogResult = false;
    }
}
