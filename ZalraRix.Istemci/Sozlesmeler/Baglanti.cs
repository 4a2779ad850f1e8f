namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>Çekilmiş oturum isteği.</summary>
public sealed record OturumIstegiSonucu(string OturumId, string Belirtec, string? KayitliParola = null);

/// <summary>Teknisyen bağlandığında istemciye teslim edilen olay.</summary>
public sealed record GelenBaglantiOlayi(string Teknisyen, string TeknisyenKimligi, DateTime Zaman, BaglantiModu Mod);
