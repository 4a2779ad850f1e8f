using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalraRix.Motor.Oturum;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Basit sohbet: oturum tabanından gelen mesajlar + gönder (Enter).</summary>
public sealed class SohbetPenceresi : Window
{
    public SohbetPenceresi(ViewerOturumu v, string ad)
    {
        Title = "Sohbet · " + ad; Width = 360; Height = 420;
        var liste = new ListBox { Margin = new Thickness(6) };
        var kutu = new TextBox { Margin = new Thickness(6, 0, 6, 6), MaxLength = 2000 };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(kutu, 1);
        grid.Children.Add(liste); grid.Children.Add(kutu);
        Content = grid;

        // The handler is raised off the UI thread, so the list is touched only through the
        // dispatcher; each new line is scrolled into view.
        Action<string> alindi = m => Dispatcher.BeginInvoke(() => { liste.Items.Add($"{ad}: {m}"); liste.ScrollIntoView(liste.Items[^1]); });
        v.SohbetAlindi += alindi;
        // Unsubscribing on close stops the session from holding the closed window alive and
        // posting into it.
        Closed += (_, _) => v.SohbetAlindi -= alindi;

        kutu.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(kutu.Text))
            {
                // The box is cleared before the await so a second Enter during sending cannot
                // resend the same text.
                var m = kutu.Text; kutu.Clear();
                liste.Items.Add("Ben: " + m);
                // A failed send shows a line in the list instead of letting the exception escape
                // the async void handler.
                try { await v.SohbetGonderAsync(m); } catch (Exception) { liste.Items.Add("(gönderilemedi)"); }
            }
        };
    }
}
