namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Hizmet/sihirbaz komut satırı isteği.</summary>
public sealed record Komut(KomutTuru Tur, string? Mesaj = null);
