/*
 * Holds the technician-side session code entry model and a transfer progress calculator. The
 * calculator derives percentage, smoothed speed and remaining time from reported byte counts and
 * timestamps.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZalraRix.Oturum;

/// <summary>
/// Oturum kodu girişi: 6-10 hane, yalnız rakamlar alınır; boşluk ya da ayırıcı gerekmez.
/// </summary>
public sealed class OturumKoduGirisModeli : ModelTabani
{
    public const int AzamiHane = 10;
    public const int AsgariHane = 6;

    private string _girdi = "";

    public OturumKoduGirisModeli(int deneme = 1, string oncekiHata = null)
    {
        Deneme = deneme;
        Hata = oncekiHata;
    }

    public int Deneme { get; }
    public string Hata { get; }

    public string Girdi
    {
        get => _girdi;
        set
        {
            // Null input is stored as empty text. Kod and Gecerli are re-announced because both
            // derive from it.
            if (Ayarla(ref _girdi, value ?? ""))
            {
                Bildir(nameof(Kod));
                Bildir(nameof(Gecerli));
            }
        }
    }

    /// <summary>
    /// Non-digit characters are dropped and only the first ten digits are kept. For example, "12-34
    /// 56 78" yields "12345678", which meets the six-digit minimum.
    /// </summary>
    public string Kod => new(Girdi.Where(char.IsAsciiDigit).Take(AzamiHane).ToArray());
    public bool Gecerli => Kod.Length >= AsgariHane;
    public string Baslik => "Müşterinin ekranındaki oturum kodunu girin";
    public string Aciklama => "Müşteri bilgisayarında bağlantı izni penceresinde gösterilen rakamlar. Kod 2 dakika geçerlidir.";
    public string DenemeMetni => $"Deneme {Deneme} / 5";
}

/// <summary>
/// Meşgul göstergesi: gerçek baytlardan üstel yumuşatılmış bir aktarım hızı hesaplanır;
/// kalan süre `(toplam - aktarılan) / hız` olarak türetilir. Hız henüz ölçülemediyse süre bilgisi verilmez.
/// </summary>
public sealed class IlerlemeHesaplayici
{
    public long ToplamBayt { get; }
    public long AktarilanBayt { get; private set; }
    public double BaytHizi { get; private set; } // bayt/sn, 0 = henüz bilinmiyor

    private readonly double _yumusatma;
    private long _oncekiBayt;
    private TimeSpan? _oncekiZaman;

    public IlerlemeHesaplayici(long toplamBayt, double yumusatma = 0.3)
    {
        ToplamBayt = Math.Max(0, toplamBayt);
        _yumusatma = yumusatma;
    }

    public double Yuzde => ToplamBayt > 0 ? Math.Clamp(100.0 * AktarilanBayt / ToplamBayt, 0, 100) : 0;

    /// <summary>
    /// Stays null until a speed above one byte per second is known. For example, 5,000,000 bytes
    /// left at 1,000,000 B/s gives 5 seconds.
    /// </summary>
    public TimeSpan? Kalan => BaytHizi > 1 ? TimeSpan.FromSeconds((ToplamBayt - AktarilanBayt) / BaytHizi) : null;

    public void Ekle(long aktarilan, TimeSpan zaman)
    {
        // The reported count is clamped into 0..ToplamBayt before any rate is derived.
        AktarilanBayt = Math.Clamp(aktarilan, 0, ToplamBayt);
        // The first sample only sets the baseline. Later samples blend the instantaneous rate into
        // the average: with smoothing 0.3, a previous 1000 B/s and a new 2000 B/s give 1300 B/s.
        if (_oncekiZaman is { } onceki)
        {
            var gecen = (zaman - onceki).TotalSeconds;
            // A zero or backward time step leaves the rate and baseline unchanged, which avoids
            // dividing by zero.
            if (gecen <= 0) return;
            var anlik = (AktarilanBayt - _oncekiBayt) / gecen;
            BaytHizi = BaytHizi <= 0 ? anlik : _yumusatma * anlik + (1 - _yumusatma) * BaytHizi;
        }
        _oncekiBayt = AktarilanBayt;
        _oncekiZaman = zaman;
    }
}
