/*
 * Shows one side's file list, keeps its path box, error text and wait cursor in step with the
 * DosyaPaneliModeli set as DataContext, and turns clicks and keys into that model's async
 * navigation calls. Dragging selected rows packs this side's Taraf name followed by each item's
 * full path into a custom data format. Dropping parses that format or a shell file drop, and
 * raises Birakildi only when the data came from the other side.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalraRix.Oturum;

/// File list for one side of a transfer. Drags selected entries out as full
/// paths and reports drops coming from the other side.
/// DataContext is the DosyaPaneliModeli.
public partial class DosyaPaneli : UserControl
{
    // Drag data: [0] = source side, [1..n] = full paths
    private const string VeriBicimi = "ZalraRix.Dosyalar";

    public DosyaPaneli()
    {
        InitializeComponent();
        // Unsubscribing the old model stops a replaced model from still refreshing this panel; the
        // immediate Guncelle makes the panel show the new model without waiting for a change.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is DosyaPaneliModeli eski) eski.PropertyChanged -= ModelDegisti;
            if (e.NewValue is DosyaPaneliModeli m)
            {
                m.PropertyChanged += ModelDegisti;
                Guncelle(m);
            }
        };
    }

    public event EventHandler<BirakmaOlayi>? Birakildi;

    public string Baslik
    {
        get => BaslikMetni.Text;
        set => BaslikMetni.Text = value;
    }

    private DosyaPaneliModeli? Model => DataContext as DosyaPaneliModeli;

    public IReadOnlyList<DosyaOgesi> SeciliOgeler =>
        Liste.SelectedItems.OfType<DosyaOgesi>().ToList();

    /// <summary>
    /// BeginInvoke queues the refresh on the UI thread, whatever thread raised the event; any
    /// property change redraws all four fields.
    /// </summary>
    private void ModelDegisti(object? s, PropertyChangedEventArgs e) =>
        Dispatcher.BeginInvoke(() => Guncelle((DosyaPaneliModeli)s!));

    private void Guncelle(DosyaPaneliModeli m)
    {
        YolKutusu.Text = m.YolMetni;
        HataMetni.Text = m.Hata;
        HataMetni.Visibility = string.IsNullOrEmpty(m.Hata)
            ? Visibility.Collapsed : Visibility.Visible;
        Liste.Cursor = m.Yukleniyor ? Cursors.Wait : null;
    }

    private async void Yukari_Click(object s, RoutedEventArgs e)
    {
        if (Model is { } m) await m.YukariAsync();
    }

    private async void Yenile_Click(object s, RoutedEventArgs e)
    {
        if (Model is { } m) await m.YenileAsync();
    }

    private async void YolKutusu_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Model is not { } m) return;
        var t = YolKutusu.Text.Trim();
        // Handled is set before the await, while the key is still being routed.
        e.Handled = true;
        // Typing the root-list label navigates to an empty path, which is the same thing the model
        // is sent for that label.
        await m.GitAsync(t == Metinler.KokListesi ? "" : t);
    }

    private async void Liste_DoubleClick(object s, MouseButtonEventArgs e)
    {
        if (Model is { } m && Liste.SelectedItem is DosyaOgesi o)
            await m.AcAsync(o);
    }

    private async void Liste_KeyDown(object s, KeyEventArgs e)
    {
        if (Model is not { } m) return;
        // Enter opens the selected item, Backspace goes up and F5 reloads; only these keys are
        // marked handled, so all others keep routing.
        if (e.Key == Key.Enter && Liste.SelectedItem is DosyaOgesi o)
        {
            e.Handled = true; await m.AcAsync(o);
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true; await m.YukariAsync();
        }
        else if (e.Key == Key.F5)
        {
            e.Handled = true; await m.YenileAsync();
        }
    }

    // --- Start drag -------------------------------------------------------
    private Point _basma;

    /// <summary>
    /// Stored in coordinates relative to the root, so Liste_FareHareket can measure movement in the
    /// same space.
    /// </summary>
    private void Liste_FareAsagi(object s, MouseButtonEventArgs e) =>
        _basma = e.GetPosition(null);

    private void Liste_FareHareket(object s, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || Model is null) return;
        var d = e.GetPosition(null) - _basma;
        // A drag starts only after the pointer passes the system threshold on at least one axis;
        // with a threshold of 4, a move of (3,2) is ignored and a move of (5,0) starts a drag.
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Only start from a row, not from the empty area.
        if (e.OriginalSource is DependencyObject z
            && ItemsControl.ContainerFromElement(Liste, z) is null) return;
        var sec = SeciliOgeler;
        // An empty Yol means there is no folder to build full paths from, so nothing is dragged.
        if (sec.Count == 0 || Model.Yol.Length == 0) return;

        // With side Yerel and two selected files the array is ["Yerel", pathA, pathB]; Cozumle
        // reads element 0 back with Enum.TryParse.
        var veri = new DataObject(VeriBicimi,
            new[] { Model.Taraf.ToString() }.Concat(sec.Select(Model.TamYol)).ToArray());
        DragDrop.DoDragDrop(Liste, veri, DragDropEffects.Copy);
    }

    private void Liste_DragOver(object s, DragEventArgs e)
    {
        // Drags from this same side show None, so a panel never accepts its own items; with no
        // model every parsed source counts as foreign.
        e.Effects = Cozumle(e, out var kaynak, out _) && kaynak != Model?.Taraf
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Liste_Drop(object s, DragEventArgs e)
    {
        if (Cozumle(e, out var kaynak, out var yollar) && kaynak != Model?.Taraf)
            Birakildi?.Invoke(this, new BirakmaOlayi(kaynak, yollar));
        e.Handled = true;
    }

    /// Accepts the panel's own format (source side plus paths) or a shell
    /// file drop, which counts as coming from the local side.
    private static bool Cozumle(DragEventArgs e, out Taraf? kaynak,
        out IReadOnlyList<string> yollar)
    {
        kaynak = null;
        yollar = Array.Empty<string>();
        // The custom format needs a known side name plus at least one path; otherwise the shell
        // FileDrop branch is tried next.
        if (e.Data.GetDataPresent(VeriBicimi)
            && e.Data.GetData(VeriBicimi) is string[] d && d.Length > 1
            && Enum.TryParse(d[0], out Taraf k))
        {
            kaynak = k;
            yollar = d.Skip(1).ToList();
            return true;
        }
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0)
        {
            kaynak = Taraf.Yerel;
            yollar = f;
            return true;
        }
        return false;
    }
}
