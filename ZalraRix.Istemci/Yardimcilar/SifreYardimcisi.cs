/*
 * Attached `Parola` property that keeps a `PasswordBox` and a bound string in step in both
 * directions. A binding change runs `ParolaDegisti`, which writes the box. Typing runs
 * `KutuDegisti`, which writes the property back.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalraRix.Istemci.Yardimcilar;

/// <summary>
/// WPF'in PasswordBox'ı veri bağlanabilir değildir; PasswordChar="•" maskelemesi korunarak bu
/// eklenti özelliği VM'deki parolaya bağlar.
/// </summary>
public static class SifreYardimcisi
{
    public static readonly DependencyProperty ParolaProperty = DependencyProperty.RegisterAttached(
        "Parola", typeof(string), typeof(SifreYardimcisi),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ParolaDegisti));

    /// <summary>
    /// Set while `KutuDegisti` writes the property, so `ParolaDegisti` does not write the same text
    /// back into the box. It is shared by all boxes, and it is set and reset within one synchronous
    /// call.
    /// </summary>
    private static bool _guncelleniyor;

    public static string GetParola(DependencyObject o) => (string)o.GetValue(ParolaProperty);
    public static void SetParola(DependencyObject o, string v) => o.SetValue(ParolaProperty, v);

    private static void ParolaDegisti(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not PasswordBox kutu) { return; }
        // Detaching before attaching keeps exactly one handler, however often the property
        // changes. The first property change is what attaches it.
        kutu.PasswordChanged -= KutuDegisti;
        if (!_guncelleniyor && kutu.Password != (string)e.NewValue)
        {
            kutu.Password = (string)e.NewValue ?? "";
        }
        kutu.PasswordChanged += KutuDegisti;
    }

    private static void KutuDegisti(object sender, RoutedEventArgs e)
    {
        var kutu = (PasswordBox)sender;
        _guncelleniyor = true;
        SetParola(kutu, kutu.Password);
        _guncelleniyor = false;
    }
}
