using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ZalraRix.Motor.Sifreleme;

/// <summary>
/// İnsanın telefondan okuyup yazarak girdiği tek kullanımlık, kısa süreli rakam kodu.
/// Süresiz host parolasına (<see cref="ParolaDogrulama.HostDogrulaAsync"/>) ek bir yoldur.
/// </summary>
public sealed class OturumKodu
{
    public const int VarsayilanHane = 8;
    public static readonly TimeSpan VarsayilanOmur = TimeSpan.FromMinutes(2);

    private readonly Func<DateTimeOffset> _saat;
    private int _tuketildi;

    public string Kod { get; }
    public DateTimeOffset Uretim { get; }
    public DateTimeOffset Bitis { get; }

    private OturumKodu(string kod, DateTimeOffset uretim, TimeSpan omur, Func<DateTimeOffset> saat)
    {
        Kod = kod;
        Uretim = uretim;
        Bitis = uretim + omur;
        _saat = saat;
    }

    /// <param name="omur">Null → <see cref="VarsayilanOmur"/> (2 dk).</param>
    /// <param name="hane">Desteklenen aralık 4..10.</param>
    public static OturumKodu Uret(TimeSpan? omur = null, int hane = VarsayilanHane, Func<DateTimeOffset>? saat = null)
    {
        if (hane is < 4 or > 10)
            throw new ArgumentOutOfRangeException(nameof(hane));
        // The same clock supplies the creation time and is kept for every later expiry check, so a
        // test clock controls both.
        var simdi = saat ?? (static () => DateTimeOffset.UtcNow);
        var tamponu = new char[hane];
        for (var i = 0; i < hane; i++)
            tamponu[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        var kod = new string(tamponu);
        return new OturumKodu(kod, simdi(), omur ?? VarsayilanOmur, simdi);
    }

    /// <summary>"4829 6137" — dört haneli gruplar halinde, sesli/metinli iletimi kolaylaştırır.</summary>
    public string Bicimli => Kod.Length > 4 ? string.Join(' ', Enumerable.Range(0, (Kod.Length + 3) / 4)
        .Select(i => Kod.Substring(i * 4, Math.Min(4, Kod.Length - i * 4)))) : Kod;

    /// <summary>Kalan yaşam süresi; süresi dolmuşsa <see cref="TimeSpan.Zero"/>.</summary>
    public TimeSpan Kalan
    {
        get
        {
            // Read once so the comparison and the returned value use the same instant.
            var kalan = Bitis - _saat();
            return kalan < TimeSpan.Zero ? TimeSpan.Zero : kalan;
        }
    }

    public bool SuresiDoldu => Kalan == TimeSpan.Zero;
    public bool Tuketildi => Volatile.Read(in _tuketildi) != 0;

    /// <summary>Tek kez geçerli: süresi dolmamış ve henüz tüketilmemiş.</summary>
    public bool Gecerli => !Tuketildi && !SuresiDoldu;

    /// <summary>Kodu tüketir; yalnız ilk çağrı true döner.</summary>
    public bool Tuket() => Interlocked.Exchange(ref _tuketildi, 1) == 0;

    /// <summary>"4829 6137" veya "4829-6137" → "48296137". Rakam dışı her şey atılır.</summary>
    public static string Normallestir(string? girilen) =>
        new((girilen ?? "").Where(char.IsAsciiDigit).ToArray());
}
