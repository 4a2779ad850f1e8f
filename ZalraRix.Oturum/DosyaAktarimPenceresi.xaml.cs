/*
 * Hosts the two-pane file transfer window over a DosyaAktarimModeli. Dropping items on a pane, or
 * clicking Gonder or Al, starts a transfer in the matching direction. Loading starts the model,
 * and closing the window or clicking Iptal cancels it.
 */
using System;
using System.Windows;

namespace ZalraRix.Oturum;

/// <summary>
/// İki paneli olan dosya aktarım penceresi.
/// </summary>
public partial class DosyaAktarimPenceresi : Window
{
    private readonly DosyaAktarimModeli _model;

    public DosyaAktarimPenceresi(IDosyaAktarici aktarici, string musteriAdi)
    {
        InitializeComponent();
        _model = new DosyaAktarimModeli(aktarici);
        DataContext = _model;

        YerelPanel.Baslik = Metinler.BenimBilgisayarim;
        UzakPanel.Baslik = Metinler.MusteriBilgisayari + " · " + musteriAdi;

        // A drop counts only when it comes from the other pane, so remote items dropped on the
        // local pane are fetched. A drop from the same side is ignored.
        YerelPanel.Birakildi += async (_, e) =>
        { if (e.Kaynak == Taraf.Uzak) await _model.AlYollarAsync(e.Yollar); };
        UzakPanel.Birakildi += async (_, e) =>
        { if (e.Kaynak == Taraf.Yerel) await _model.GonderYollarAsync(e.Yollar); };

        Loaded += async (_, _) => await _model.BaslatAsync();
        Closing += (_, _) => _model.Iptal();
    }

    private async void Gonder_Click(object s, RoutedEventArgs e) =>
        await _model.GonderAsync(YerelPanel.SeciliOgeler);

    private async void Al_Click(object s, RoutedEventArgs e) =>
        await _model.AlAsync(UzakPanel.SeciliOgeler);

    private void Iptal_Click(object s, RoutedEventArgs e) => _model.Iptal();
}
