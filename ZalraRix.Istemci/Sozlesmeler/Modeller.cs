namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>
/// Listelenen / eklenen / düzenlenen cihaz için taşınan kayıt.
/// </summary>
public sealed record CihazKaydi
{
   public required string Id { get; init; }
   public required string Ad { get; init; }
   public GrupTuru Tur { get; init; } = GrupTuru.Musteriler;
   /// <summary>
   /// Optional text fields default to empty strings rather than null, so bindings and comparisons
   /// need no null checks.
   /// </summary>
   public string Grup { get; init; } = "";
   public bool Cevrimici { get; init; }
   public string Surum { get; init; } = "";
   public string Yetkili { get; init; } = "";
   public string Telefon { get; init; } = "";
   public string Not { get; init; } = "";
   public bool BaglanirkenParolaSorma { get; init; }
   public bool KaliciParolaVar { get; init; }
}

/// <summary>
/// Giriş sonrası taşınan oturum bilgisi (ana kullanıcı, alt kullanıcı, ad soyad).
/// </summary>
public sealed record OturumBilgisi(string AnaKullanici, string AltKullanici, string AdSoyad);

/// <summary>
/// Giriş akışının sonucu — başarısız girişte Hata alanı doldurulur,
/// başarılı girişte Oturum.
/// </summary>
public sealed record GirisSonucu(bool Basarili, string? Hata = null, OturumBilgisi? Oturum = null);

/// <summary>
/// Lisans durumu.
/// </summary>
public sealed record LisansBilgisi(
   string Paket,
   bool Aktif,
   DateTime? Bitis,
   int CihazLimiti,
   int KullanilanCihaz,
   int TeknisyenLimiti);

/// <summary>
/// Bağlantı testi sonucu.
/// </summary>
public sealed record BaglantiSonucu(bool Basarili, string? Mesaj = null);
