namespace ZalraRix.Motor.Dosya;

/// <summary>
/// Listedeki bir dosya ya da klasör girdisi.
/// </summary>
public sealed record DosyaOgesi(string Ad, bool Klasor, long Boyut, DateTime Zaman);
