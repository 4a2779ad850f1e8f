/*
 * Gives the viewer session its WPF user interface: password and code prompts, error boxes, and the
 * remote screen or file-transfer window. Every call goes through the application dispatcher, so it
 * can come from any thread. The prompts return the dispatcher operation as a Task, Hata posts
 * without waiting, and Ac blocks until the window is shown. Ac returns a wrapper that reports
 * closing through Kapandi and closes its window on request.
 */
using System.Windows;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Istemci.Gorunumler;
using ZalraRix.Motor.Oturum;
using ZalraRix.Oturum;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>
/// Viewer'ın ihtiyaç duyduğu WPF arayüzü: uzak ekran penceresi kurmak + parola sormak.
/// </summary>
public sealed class WpfViewerArayuzu : IViewerArayuzu
{
    public Task<string?> ParolaIsteAsync(string musteriAdi, int deneme) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // A deneme above 1 means an earlier attempt failed, so deneme 2 shows the retry
            // wording.
            var p = new ParolaIstemPenceresi(deneme > 1
                ? $"Parola yanlış. {musteriAdi} için tekrar girin" : $"{musteriAdi} için parola");
            // The owner is set only to a loaded main window. A cancelled dialog yields null.
            if (Application.Current.MainWindow is { IsLoaded: true } m) p.Owner = m;
            return p.ShowDialog() == true ? p.Parola : null;
        }).Task;

    public Task<string?> KodIsteAsync(string musteriAdi, int deneme) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
            OturumKoduGirisPenceresi.KodIste(Application.Current.MainWindow is { IsLoaded: true } m ? m : null,
                deneme)).Task;

    public void Hata(string metin) =>
        Application.Current.Dispatcher.BeginInvoke(() =>
            MessageBox.Show(Application.Current.MainWindow, metin, "ZalraRix"));

    public IViewerPenceresi Ac(ViewerOturumu v, ViewerBilgisi b, bool yalnizDosya) =>
        Application.Current.Dispatcher.Invoke<IViewerPenceresi>(() =>
        {
            // The file-transfer wrapper is made in both modes. With yalnizDosya, no screen, input
            // or info objects are created.
            var dosya = new ViewerDosyaAktarici(v.Dosya);
            if (yalnizDosya)
            {
                // Yalnızca o müşterinin dosya aktarım penceresi.
                var w = new DosyaAktarimPenceresi(dosya, b.MusteriAdi);
                w.Show();
                return new Pencere(w);
            }

            var ekran = new ViewerEkranKaynagi(v);
            var giris = new ViewerGirisGondericisi(v, b.Izleyici);
            var bilgi = new ViewerOturumBilgisi(v, b);
            var pen = new UzakOturumPenceresi(ekran, giris, bilgi, dosya);
            // Eylemler: sohbet = o müşterinin sohbet penceresi; pano otomatik —
            // bilgi notu; kapat = o bağlantıyı sonlandır.
            SohbetPenceresi? sohbet = null;
            pen.SohbetIstendi += (_, _) =>
            {
                // The chat window is kept single while it is loaded. A closed one is replaced by a
                // new window owned by the remote screen window.
                if (sohbet is { IsLoaded: true }) { sohbet.Activate(); return; }
                sohbet = new SohbetPenceresi(v, b.MusteriAdi) { Owner = pen };
                sohbet.Show();
            };
            pen.PanoEsitleIstendi += (_, _) => MessageBox.Show(pen,
                "Pano iki yönde otomatik eşitlenir (metin ve dosya listesi).", "ZalraRix");
            // The disconnect task is discarded, so its outcome is not observed here.
            pen.BaglantiKesildi += (_, _) => _ = v.BaglantiyiHemenKesAsync("Teknisyen bağlantıyı kesti");
            // Input sender and session info are disposed once the remote window closes.
            pen.Closed += (_, _) => { giris.Dispose(); bilgi.Dispose(); };
            pen.Show();
            return new Pencere(pen);
        });

    private sealed class Pencere : IViewerPenceresi
    {
        private readonly Window _w;
        /// <summary>
        /// Subscribing in the constructor makes Kapandi fire however the window closes, whether by
        /// the user or through Kapat.
        /// </summary>
        public Pencere(Window w) { _w = w; w.Closed += (_, _) => Kapandi?.Invoke(); }
        public event Action? Kapandi;
        /// <summary>
        /// Kapat returns before the window has closed; Kapandi signals when it actually does.
        /// </summary>
        public void Kapat() => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            try { _w.Close(); } catch (Exception) { /* zaten kapanmış olabilir */ }
        });
    }
}
