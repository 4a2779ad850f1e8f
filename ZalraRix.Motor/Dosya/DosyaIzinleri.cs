namespace ZalraRix.Motor.Dosya;

/// <summary>
/// Uzak dosya erişim izinleri.
/// Sağlayıcı atanmışsa ondan okunur; aksi halde son atanan değer.
/// </summary>
public sealed class DosyaIzinleri
{
    private bool _okuma;
    private bool _yazma;

    public Func<bool>? OkumaSaglayici { get; set; }
    public Func<bool>? YazmaSaglayici { get; set; }

    public bool UzaktanOkuma
    {
        // While a provider is assigned, every read invokes it and ignores the stored value, so
        // this setter only changes the fallback.
        get => OkumaSaglayici?.Invoke() ?? _okuma;
        set => _okuma = value;
    }

    public bool UzaktanYazma
    {
        // Same rule as UzaktanOkuma.
        get => YazmaSaglayici?.Invoke() ?? _yazma;
        set => _yazma = value;
    }
}
