using System.Windows;
using ZalraRix.Motor.Oturum;
using ZalraRix.Ortak;
using ZalraRix.Oturum;
using Metinler = ZalraRix.Istemci.Kaynaklar.Metinler;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>
/// Host tarafının WPF arayüzü: bağlantı izni penceresi, bildirim ve bağlantı göstergesi. İstemci
/// ve yardımcı (ZalraRix.Yardimci) aynı sınıfı kullanır; her çağrı UI iş parçacığına aktarılır.
/// </summary>
public sealed class WpfHostArayuzu : IHostArayuzu
{
    /// <summary>Açık izin penceresi; yalnız UI iş parçacığında okunup yazılır.</summary>
    private BaglantiIzniPenceresi? _izin;
    private int _bildirimAcik;

    public Task<bool> IzinIsteAsync(string teknisyen, string firma) => IzinIste(teknisyen, firma, null);

    public Task<bool> KodluIzinIsteAsync(string teknisyen, string firma, string kod) => IzinIste(teknisyen, firma, kod);

    /// <summary>Kapatılan ya da süresi dolan pencere reddedilmiş sayılır.</summary>
    private Task<bool> IzinIste(string teknisyen, string firma, string? kod) =>
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var p = new BaglantiIzniPenceresi(string.IsNullOrWhiteSpace(firma) ? teknisyen : $"{teknisyen} ({firma})",
                oturumKodu: kod!);
            _izin = p;
            try { return p.ShowDialog() == true && p.Model.Izinli; }
            finally { _izin = null; }
        }).Task;

    public void IzinIsteginiIptalEt() =>
        Application.Current.Dispatcher.BeginInvoke(() => _izin?.Model.Reddet());

    /// <summary>
    /// The host connection reports every failed reconnect, so a notice is shown only while no other
    /// is open.
    /// </summary>
    public void Bildir(string mesaj)
    {
        if (Interlocked.Exchange(ref _bildirimAcik, 1) == 1) return;
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            MessageBox.Show(mesaj, Metinler.Al("UygulamaAdi"), MessageBoxButton.OK, MessageBoxImage.Information);
            _bildirimAcik = 0;
        });
    }

    /// <summary>
    /// Göstergedeki pano ve dosya kutuları oturumun ayarına yazılır; Kes <paramref name="hemenKes"/>'i çağırır.
    /// </summary>
    public IHostGostergesi GostergeAc(string teknisyen, HostAyarlari ayar, Func<Task> hemenKes) =>
        Application.Current.Dispatcher.Invoke(() =>
        {
            var p = new BaglantiGostergesiPenceresi(teknisyen);
            p.Model.PanoIzni = ayar.PanoIzni;
            p.Model.DosyaIzni = ayar.DosyaOkumaIzni || ayar.DosyaYazmaIzni;
            p.Model.PropertyChanged += (_, _) =>
            {
                ayar.PanoIzni = p.Model.PanoIzni;
                ayar.DosyaOkumaIzni = ayar.DosyaYazmaIzni = p.Model.DosyaIzni;
            };
            p.BaglantiKesildi += (_, _) => _ = hemenKes();
            p.Show();
            return new Gosterge(p);
        });

    private sealed class Gosterge(BaglantiGostergesiPenceresi p) : IHostGostergesi
    {
        public void Kapat() => p.Dispatcher.BeginInvoke(() =>
        {
            // Bitir on an already closed window may throw, which is harmless here.
            try { p.Bitir(); } catch (InvalidOperationException) { /* zaten kapanmış */ }
        });
    }
}
