namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>
/// Bağlantı kipi: bakım (tam denetim), sunumu izleme, sunum yapma. Bakim ilk üyedir, görünüm
/// modelleri varsayılan değerden başlar.
/// </summary>
public enum BaglantiModu { Bakim, SunumIzle, SunumYap }
