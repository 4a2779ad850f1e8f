using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci.Gorunumler;

public partial class AnaPencere : Window
{
    public AnaPencere(MusteriListesiViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        Loaded += async (_, _) =>
        {
            // A load failure leaves the list empty instead of crashing the window.
            try { await vm.YukleAsync(); }
            catch { /* çevrimdışı: boş başla */ }
            Liste.Focus();
        };

        // Ctrl+F → arama kutusuna odaklan
        InputBindings.Add(new KeyBinding(ApplicationCommands.Find, Key.F, ModifierKeys.Control));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, _) =>
        {
            AramaKutusu.Focus();
            AramaKutusu.SelectAll();
        }));
    }

    /// <summary>
    /// Assumes DataContext is still the view model given to the constructor; otherwise the cast
    /// throws.
    /// </summary>
    private MusteriListesiViewModel Vm => (MusteriListesiViewModel)DataContext;

    private void Liste_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Each handled key sets Handled so the list box does not also apply its own behavior to
        // it.
        switch (e.Key)
        {
            // Boşluk: grubu aç/kapat
            case Key.Space:
                if (Vm.Secilen is GrupSatiri bg) { Vm.GrupAcKapat(bg); e.Handled = true; }
                break;
            // Delete: cihazı sil
            case Key.Delete: if (Vm.Secilen is CihazSatiri) { Vm.SilKomutu.Execute(null); e.Handled = true; } break;
            // Ctrl+C: cihaz ID'sini kopyala
            case Key.C when Keyboard.Modifiers == ModifierKeys.Control && Vm.Secilen is CihazSatiri:
                Vm.IdKopyalaKomutu.Execute(null); e.Handled = true; break;
            // Enter: grup ise aç/kapat, cihaz ise bağlan
            case Key.Enter:
                if (Vm.Secilen is GrupSatiri eg) { Vm.GrupAcKapat(eg); e.Handled = true; }
                else if (Vm.Secilen is CihazSatiri) { Vm.BaglanKomutu.Execute(null); e.Handled = true; }
                break;
            // F2: adı düzenle
            case Key.F2: if (Vm.Secilen is CihazSatiri) { Vm.DuzenleKomutu.Execute(null); e.Handled = true; } break;
        }
    }

    /// <summary>
    /// Right-click does not select by itself, so the row under the pointer is found by walking up
    /// the visual tree and selected before the menu reads the selection.
    /// </summary>
    private void Liste_SagTik(object sender, MouseButtonEventArgs e)
    {
        // Sağ tıklanan satırı seç
        DependencyObject? kaynak = e.OriginalSource as DependencyObject;
        while (kaynak is not null && kaynak is not ListBoxItem)
            kaynak = VisualTreeHelper.GetParent(kaynak);
        if (kaynak is ListBoxItem item) item.IsSelected = true;
    }

    /// <summary>
    /// Runs after the right-click selection, so the check sees the clicked row.
    /// </summary>
    private void Liste_MenuAciliyor(object sender, ContextMenuEventArgs e)
    {
        // Cihaz satırı değilse sağ tık menüsü açılmaz
        if (Vm.Secilen is not CihazSatiri) e.Handled = true;
    }
}
