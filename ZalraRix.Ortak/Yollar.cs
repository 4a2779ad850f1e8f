namespace ZalraRix.Ortak;

/// <summary>
/// Kullanıcıya özgü dosya yolları: yerel uygulama verisi altındaki ZalraRix klasörü. Buradaki
/// depolar CurrentUser DPAPI kullanır; hizmetin makine geneli yolları ayrıdır.
/// </summary>
public static class Yollar
{
    public static string KullaniciVeri => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalraRix");
    public static string GunlukKlasoru => Path.Combine(KullaniciVeri, "gunluk");
    public static string CihazDosyasi => Path.Combine(KullaniciVeri, "cihaz.json");
    public static string KaliciParolaDosyasi => Path.Combine(KullaniciVeri, "kalici-parola.json");
}
