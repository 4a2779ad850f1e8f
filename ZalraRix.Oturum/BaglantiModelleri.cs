/*
 * Holds bindable view-model state for a remote-connection consent prompt and for the indicator
 * shown while a technician is connected. Both models derive from a base that raises
 * PropertyChanged only when a stored value actually changes, and they re-announce their computed
 * properties by hand. A periodic caller drives each model through Tik. The consent model settles
 * on a single result, and the indicator's disconnect request fires only once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZalraRix.Oturum;

/// <summary>
/// WPF bağlamaları için değişiklik bildiren ortak taban.
/// </summary>
public abstract class ModelTabani : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Compares the values with the type's default equality. On a match, nothing is stored or
    /// raised and false is returned, so callers can chain dependent notifications only on a real
    /// change. The name defaults to the calling property.
    /// </summary>
    protected bool Ayarla<T>(ref T alan, T deger, [CallerMemberName] string ad = null)
    {
        if (EqualityComparer<T>.Default.Equals(alan, deger)) return false;
        alan = deger;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
        return true;
    }

    protected void Bildir([CallerMemberName] string ad = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
}

/// <summary>Geri sayım ve yanıtın tek doğruluk noktası.</summary>
public sealed class BaglantiIzniModeli : ModelTabani
{
    private int _kalan;
    private IzinSonucu _sonuc;

    public BaglantiIzniModeli(string teknisyen, int saniye = 30, string oturumKodu = null)
    {
        Teknisyen = teknisyen;
        ToplamSaniye = saniye;
        _kalan = saniye;
        // Blank or whitespace codes are stored as null, so KodVar and KodMetni treat them as
        // absent.
        OturumKodu = string.IsNullOrWhiteSpace(oturumKodu) ? null : oturumKodu;
    }

    /// <summary>Oturum kodu; verilmediyse null. Gösterimde okunaklılık için 4’lüler hâlinde gruplanır.</summary>
    public string OturumKodu { get; }
    public bool KodVar => OturumKodu is not null;
    /// <summary>Kodun 4’lü gruplar hâlinde boşlukla ayrılmış gösterimi.</summary>
    public string KodMetni => OturumKodu is null ? ""
        : string.Join(' ', Enumerable.Range(0, (OturumKodu.Length + 3) / 4)
            .Select(i => OturumKodu.Substring(i * 4, Math.Min(4, OturumKodu.Length - i * 4))));
    public string KodEtiketi => "Teknisyen bu kodu girmelidir";
    public string KodUyarisi => "Kodu yalnız bağlanan teknisyenle, telefonla ya da yüz yüze paylaşın. Kod 2 dakika geçerlidir ve bir kez kullanılır.";
    public string Teknisyen { get; }
    public int ToplamSaniye { get; }
    public int KalanSaniye
    {
        get => _kalan;
        // Oran and KalanMetni are computed from the countdown, so they are re-announced whenever
        // it changes. For example, 12 of 30 seconds left gives Oran 0.4.
        private set { if (Ayarla(ref _kalan, value)) { Bildir(nameof(KalanMetni)); Bildir(nameof(Oran)); } }
    }
    public IzinSonucu Sonuc
    {
        get => _sonuc;
        private set { if (Ayarla(ref _sonuc, value)) { Bildir(nameof(Bitti)); Bildir(nameof(Izinli)); } }
    }
    public bool Bitti => Sonuc != IzinSonucu.Bekliyor;
    public bool Izinli => Sonuc == IzinSonucu.IzinVerildi;
    public double Oran => ToplamSaniye > 0 ? (double)KalanSaniye / ToplamSaniye : 0;
    public string KalanMetni => $"{KalanSaniye} sn içinde yanıt verilmezse istek reddedilir";
    public string Baslik => $"ValroZa · {Teknisyen} bilgisayarınıza bağlanmak istiyor";

    public event EventHandler Tamamlandi;

    /// <summary>
    /// Each call removes one second and never goes below zero. Reaching zero ends the request as
    /// timed out. Once a result exists, further ticks do nothing.
    /// </summary>
    public void Tik()
    {
        if (Bitti) return;
        KalanSaniye = Math.Max(0, KalanSaniye - 1);
        if (KalanSaniye == 0) Bitir(IzinSonucu.ZamanAsimi);
    }

    public void IzinVer() => Bitir(IzinSonucu.IzinVerildi);
    public void Reddet() => Bitir(IzinSonucu.Reddedildi);

    /// <summary>
    /// The first result wins: after Bitti turns true, later answers or timeouts are ignored, so
    /// Tamamlandi is raised at most once.
    /// </summary>
    private void Bitir(IzinSonucu s)
    {
        if (Bitti) return;
        Sonuc = s;
        Tamamlandi?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Bağlantı göstergesi: süre gerçek başlangıç zamanına göre hesaplanır.</summary>
public sealed class BaglantiGostergesiModeli : ModelTabani
{
    private readonly DateTime _baslangic;
    private TimeSpan _sure;
    private bool _dosya, _pano, _aktif = true;

    public BaglantiGostergesiModeli(string teknisyen, DateTime baslangic)
    {
        TeknisyenAdi = teknisyen;
        _baslangic = baslangic;
    }

    public string TeknisyenAdi { get; }
    public string Baslik => $"ValroZa · {TeknisyenAdi} şu anda bilgisayarınıza bağlı.";
    public TimeSpan Sure
    {
        get => _sure;
        private set { if (Ayarla(ref _sure, value)) Bildir(nameof(SureMetni)); }
    }
    public string SureMetni => Bicim.OturumSuresi(Sure);
    public bool DosyaIzni { get => _dosya; set => Ayarla(ref _dosya, value); }
    public bool PanoIzni { get => _pano; set => Ayarla(ref _pano, value); }
    /// <summary>“Bağlantıyı kes” yalnız aktif bağlantıda etki eder; kesilince tekrarsız.</summary>
    public bool BaglantiAktif { get => _aktif; private set => Ayarla(ref _aktif, value); }

    public event EventHandler KesIstendi;

    /// <summary>
    /// Elapsed time is recomputed from the fixed start rather than accumulated, so missed or
    /// irregular ticks cause no drift. SureMetni is re-announced only when the span actually
    /// changes.
    /// </summary>
    public void Tik(DateTime simdi) => Sure = simdi - _baslangic;

    /// <summary>
    /// Only the first call on an active connection clears BaglantiAktif and raises KesIstendi.
    /// Later calls return immediately.
    /// </summary>
    public void Kes()
    {
        if (!BaglantiAktif) return;
        BaglantiAktif = false;
        KesIstendi?.Invoke(this, EventArgs.Empty);
    }
}
