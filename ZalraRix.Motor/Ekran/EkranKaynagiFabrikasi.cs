namespace ZalraRix.Motor.Ekran;

/// <summary>Host ayarlarının varsayılan ekran kaynağı.</summary>
public static class EkranKaynagiFabrikasi
{
    /// <summary>Windows'ta GDI yakalama; ekranı olmayan diğer sistemlerde sentetik kaynak.</summary>
    public static IEkranKaynagi Olustur() =>
        OperatingSystem.IsWindows() ? new GdiEkranKaynagi() : new SentetikEkranKaynagi();
}
