using System.Windows;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci.Gorunumler;

public partial class CihazDuzenlePenceresi : Window
{
    public CihazDuzenlePenceresi(CihazDuzenleViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Setting DialogResult on a window not opened with ShowDialog throws
        // InvalidOperationException; closing covers that case.
        vm.KapatIstendi += sonuc =>
        {
            // Diyalog olarak açılmamışsa DialogResult patlamasın; pencereyi kapat
            try { DialogResult = sonuc; }
            catch (System.InvalidOperationException) { Close(); }
        };
        Loaded += (_, _) => AdKutusu.Focus();
    }
}
