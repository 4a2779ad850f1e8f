using System.Windows;
using System.Windows.Controls;

namespace ZalraRix.Istemci.Gorunumler;

/// <summary>Bağlanırken parolayı soran küçük pencere; Tamam <c>DialogResult</c>'ı true yapar.</summary>
public sealed class ParolaIstemPenceresi : Window
{
    private readonly PasswordBox _kutu;

    /// <summary>Girilen parola; pencere Tamam ile kapanmadıysa okunmaz.</summary>
    public string? Parola => _kutu.Password;

    public ParolaIstemPenceresi(string baslik)
    {
        // Styles are applied only if the application resources define them, as in CihazSecPenceresi.
        if (Application.Current?.TryFindResource("PencereStili") is Style ps) Style = ps;
        // Without the resource the window keeps its default background.
        if (Application.Current?.TryFindResource("AcikBrush") is System.Windows.Media.Brush arka) Background = arka;
        Title = Kaynaklar.Metinler.Al("UygulamaAdi");
        // Only the height follows the content, so a long wrapped title grows the window downwards
        // at a fixed 340 width.
        Width = 340; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // Centring on the owner relies on the caller setting Owner before showing the window.
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;

        _kutu = new PasswordBox { PasswordChar = '•', Margin = new Thickness(0, 8, 0, 12) };
        // IsDefault lets Enter trigger Tamam.
        var tamam = new Button { Content = Kaynaklar.Metinler.Al("Tamam"), IsDefault = true, MinWidth = 80,
            Style = Application.Current?.TryFindResource("BirincilDugme") as Style, Margin = new Thickness(0, 0, 8, 0) };
        // IsCancel lets Esc close the window with a false result without a handler.
        var iptal = new Button { Content = Kaynaklar.Metinler.Al("Iptal"), IsCancel = true, MinWidth = 80 };
        // Setting DialogResult also closes the window; this works only when it was opened with
        // ShowDialog.
        tamam.Click += (_, _) => DialogResult = true;

        var alt = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        alt.Children.Add(tamam); alt.Children.Add(iptal);
        var kok = new StackPanel { Margin = new Thickness(16) };
        kok.Children.Add(new TextBlock { Text = baslik, TextWrapping = TextWrapping.Wrap });
        kok.Children.Add(_kutu);
        kok.Children.Add(alt);
        Content = kok;
        // Focus is set after Loaded because the box cannot take focus before it is in the visual
        // tree.
        Loaded += (_, _) => _kutu.Focus();
    }
}
