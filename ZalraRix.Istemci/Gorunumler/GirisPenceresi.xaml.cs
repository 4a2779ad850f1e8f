using System.Windows;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci.Gorunumler;

/// <summary>Oturum açma penceresi; sonucu diyalog sonucu olarak döner.</summary>
public partial class GirisPenceresi : Window
{
    public GirisPenceresi(GirisViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Setting DialogResult on a window not opened with ShowDialog throws
        // InvalidOperationException; closing covers that case.
        vm.KapatIstendi += sonuc =>
        {
            try { DialogResult = sonuc; }
            catch (System.InvalidOperationException) { Close(); }
        };
        Loaded += (_, _) => AnaKutusu.Focus();
    }
}
