using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalraRix.Oturum;

/// Keeps input that was not physical away from the local controls. Mouse
/// presses, and Enter or Space key presses, that land inside hedef are marked
/// handled in the preview tunnel while the last recorded input was injected.
public static class GirisKorumasi
{
    public static IDisposable Koru(UIElement kok,
        Func<DependencyObject, bool> hedef)
    {
        // Subscribing before the handlers are added keeps the low-level hooks installed for as
        // long as this guard can read the record.
        var abone = FizikselGirisKaydi.Abone();
        MouseButtonEventHandler fare = (_, e) =>
        {
            // Handling in the preview tunnel stops the bubbling MouseDown, so injected clicks
            // never reach buttons inside the target.
            if (Hedefte(e.OriginalSource) && !FizikselGirisKaydi.SonGirisFizikselMi)
                e.Handled = true;
        };
        KeyEventHandler tus = (_, e) =>
        {
            // Only Enter and Space are blocked because they are the keys that activate a focused
            // button; other keys pass through.
            if ((e.Key == Key.Enter || e.Key == Key.Space)
                && Hedefte(e.OriginalSource) && !FizikselGirisKaydi.SonGirisFizikselMi)
                e.Handled = true;
        };
        kok.AddHandler(UIElement.PreviewMouseDownEvent, fare);
        kok.AddHandler(UIElement.PreviewKeyDownEvent, tus);

        // Disposal removes both handlers first and then drops the hook subscription, the reverse
        // of setup order.
        return new Kapat(() =>
        {
            kok.RemoveHandler(UIElement.PreviewMouseDownEvent, fare);
            kok.RemoveHandler(UIElement.PreviewKeyDownEvent, tus);
            abone.Dispose();
        });

        bool Hedefte(object? kaynak)
        {
            // Content elements such as Run are not Visuals, so the walk falls back to the logical
            // parent for them.
            for (DependencyObject? d = kaynak as DependencyObject; d != null;
                 d = d is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d))
            {
                if (hedef(d)) return true;
            }
            return false;
        }
    }

    private sealed class Kapat(Action a) : IDisposable
    {
        public void Dispose() => a();
    }
}
