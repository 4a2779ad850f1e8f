namespace ZalraRix.Motor.Pano;

/// <summary>Testler için bellek içi pano; <see cref="Kullanici"/> kullanıcının panoyu değiştirmesini taklit eder.</summary>
public sealed class SahtePano : IPanoErisimi
{
    private long _sira;
    private string[]? _dosyalar;

    public string? Metin { get; private set; }
    public string[]? Dosyalar { get => _dosyalar; set { _dosyalar = value; Interlocked.Increment(ref _sira); } }

    /// <summary>
    /// Read through Interlocked so 64-bit reads are not torn on 32-bit runtimes.
    /// </summary>
    public long Sira => Interlocked.Read(ref _sira);

    public string? MetniOku() => Metin;

    public void MetniYaz(string metin)
    {
        Metin = metin;
        // Bumping the counter as a real clipboard does lets tests see that a change happened.
        Interlocked.Increment(ref _sira);
    }

    public string[]? DosyaListesiOku() => Dosyalar;

    /// <summary>Kullanıcı panoya yeni metin koydu.</summary>
    public void Kullanici(string metin)
    {
        // Behaves the same as MetniYaz; the separate name marks a change made by the user rather
        // than by the code.
        Metin = metin;
        Interlocked.Increment(ref _sira);
    }
}
