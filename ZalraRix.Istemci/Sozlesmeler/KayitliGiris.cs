namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>
/// Kaydedilmiş giriş bilgileri: ana/alt kullanıcı, parola, hatırlama ve otomatik giriş tercihleri.
/// </summary>
public sealed record KayitliGiris(string AnaKullanici, string AltKullanici, string Parola, bool Hatirla, bool OtoGiris);
