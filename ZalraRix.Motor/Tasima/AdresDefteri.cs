namespace ZalraRix.Motor.Tasima;

/// <summary>Lisans sahibine bağlanma yetkisi veren bir YÖNETİCİ.</summary>
public sealed record AdresYetkilisi(long Id, string AltKullanici, string AdSoyad, bool Kapali);

/// <summary>Kota kullanımı: KullanılanAdet / AboneAdet.</summary>
public sealed record AdresLimiti(int Kullanilan, int Limit);

/// <summary>Bulut "Adres Kaydı" defterinin tamamı.</summary>
public sealed record AdresDefteri(List<AdresGrubu> Gruplar, AdresLimiti Limit, List<AdresYetkilisi> Yetkililer);

/// <summary>Yeni bir Adres Kaydı eklerken gönderilen alanlar.</summary>
public sealed record AdresKaydiGirdisi(string Ad, string CihazId, long? GrupId = null, string? Not = null,
    string? Yetkili = null, string? Telefon = null, string? KayitliParola = null, bool BaglanirkenParolaSorma = true);
