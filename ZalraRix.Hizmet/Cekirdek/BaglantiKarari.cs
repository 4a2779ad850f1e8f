namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>
/// Politika değerlendirmesinin bağlantı kararı: sonuç, gerekçe ve bağlantı göstergesinin zorunlu olup olmadığı.
/// </summary>
public sealed record BaglantiKarari(KararSonucu Sonuc, string Gerekce, bool GostergeZorunlu = true);
