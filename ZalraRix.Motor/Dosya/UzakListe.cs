namespace ZalraRix.Motor.Dosya;

/// <summary>
/// Uzak klasör listesi: yol, varsa hata ve öğeler.
/// </summary>
public sealed record UzakListe(string Yol, string? Hata, IReadOnlyList<DosyaOgesi> Ogeler);
