using System.Windows;

namespace ZalraRix.Istemci.Gorunumler;

public partial class AnaFormPenceresi : Window
{
    public AnaFormPenceresi(ZalraRix.Istemci.ViewModels.AnaFormViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // İstemci ekranı büyükse üst formu kırpmasın: çalışma alanı yüksekliğine sığdır, üstü ekranda kalsın.
        var alan = SystemParameters.WorkArea;
        // Capping the height to the work area keeps a tall form from running off screen.
        MaxHeight = alan.Height;
        // Starts at the top right corner of the work area.
        Left = alan.Right - Width; Top = alan.Top;
        // When the height grows past the bottom, the window moves up, but never above the work
        // area's top.
        SizeChanged += (_, _) => { if (Top + ActualHeight > alan.Bottom) Top = System.Math.Max(alan.Top, alan.Bottom - ActualHeight); };
    }

    private void FirmaListesi_Click(object sender, RoutedEventArgs e)
        => (Application.Current as App)?.ListeAc(false);
}
