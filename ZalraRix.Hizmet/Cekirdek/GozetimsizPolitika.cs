namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Gözetimsiz erişim politikası; varsayılan olarak her şey kapalıdır.</summary>
public sealed record GozetimsizPolitika(
    bool HizmetModuAcik = false,
    bool KalicParolaAyarli = false,
    bool SistemYardimcisiIzni = false,
    bool SasIzni = false)
{
    /// <summary>Tüm izinleri kapalı politika.</summary>
    public static readonly GozetimsizPolitika Kapali = new(false, false, false, false);
}
