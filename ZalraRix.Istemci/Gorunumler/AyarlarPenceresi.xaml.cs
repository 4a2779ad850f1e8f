using System.Windows;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci.Gorunumler;

public partial class AyarlarPenceresi : Window
{
    public AyarlarPenceresi(AyarlarViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Setting DialogResult on a window not opened with ShowDialog throws
        // InvalidOperationException; closing covers that case.
        vm.KapatIstendi += sonuc =>
        {
            // DialogResult set edilemezse (diyalog olarak açılmadıysa) pencereyi yine de kapat
            try { DialogResult = sonuc; }
            catch (System.InvalidOperationException) { Close(); }
        };
        Loaded += (_, _) => AdresKutusu.Focus();
    }
}
