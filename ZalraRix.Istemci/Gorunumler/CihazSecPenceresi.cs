using System.Windows;
using System.Windows.Controls;
using ZalraRix.Istemci.Sozlesmeler;

namespace ZalraRix.Istemci.Gorunumler;

/// <summary>Lisansa bağlı birden fazla makine (cihaz) varsa hangisiyle bağlanılacağı seçilir.</summary>
public sealed class CihazSecPenceresi : Window
{
    private readonly ListBox _liste;
    /// <summary>
    /// Null when nothing is selected; the device is read from the item's Tag.
    /// </summary>
    public LisansCihazi? Secilen => (_liste.SelectedItem as ListBoxItem)?.Tag as LisansCihazi;

    public CihazSecPenceresi(IReadOnlyList<LisansCihazi> cihazlar)
    {
        // Styles are applied only if the application resources define them, so the window still
        // opens without them.
        if (Application.Current?.TryFindResource("PencereStili") is Style ps) Style = ps;
        if (Application.Current?.TryFindResource("AcikBrush") is System.Windows.Media.Brush arka) Background = arka;
        Title = Kaynaklar.Metinler.Al("UygulamaAdi");
        // Fixed width with height from content; the list's height limits keep the dialog between
        // fixed bounds.
        Width = 380; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;

        _liste = new ListBox { MinHeight = 120, MaxHeight = 260, Margin = new Thickness(0, 8, 0, 12) };
        foreach (var c in cihazlar)
        {
            // Each item carries its device in Tag so Secilen can return it without index lookup.
            _liste.Items.Add(new ListBoxItem { Content = $"{c.MakineAdi}  ·  ID {Yardimcilar.IdBicimi.Bicimle(c.Id)}", Tag = c });
        }
        // With an empty list index 0 selects nothing, so Secilen stays null and the accept paths
        // do nothing.
        _liste.SelectedIndex = 0; // ilk seçim kolaylık; yine de kullanıcı değiştirebilir
        // Double click and the OK button both close with true only when an item is selected.
        _liste.MouseDoubleClick += (_, _) => { if (_liste.SelectedItem is not null) DialogResult = true; };

        var tamam = new Button { Content = Kaynaklar.Metinler.Al("LisansCihazBaglan"), IsDefault = true, MinWidth = 80,
            Style = Application.Current?.TryFindResource("BirincilDugme") as Style, Margin = new Thickness(0, 0, 8, 0) };
        // IsCancel closes the dialog with a false result on Escape or click.
        var iptal = new Button { Content = Kaynaklar.Metinler.Al("Iptal"), IsCancel = true, MinWidth = 80 };
        tamam.Click += (_, _) => { if (_liste.SelectedItem is not null) DialogResult = true; };

        var alt = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        alt.Children.Add(tamam); alt.Children.Add(iptal);

        var kok = new StackPanel { Margin = new Thickness(16) };
        kok.Children.Add(new TextBlock { Text = Kaynaklar.Metinler.Al("LisansCihazSec"), TextWrapping = TextWrapping.Wrap });
        kok.Children.Add(_liste);
        kok.Children.Add(alt);
        Content = kok;
        Loaded += (_, _) => _liste.Focus();
    }
}
