namespace ZalraRix.Motor.Tasima;

/// <summary>
/// Sunucunun hata cevabı — durum koduyla.
/// </summary>
public sealed class SunucuHatasi : Exception
{
    /// <summary>
    /// The host handshake uses 401 when the server rejects the host identity.
    /// </summary>
    public SunucuHatasi(int durum, string mesaj) : base(mesaj) => Durum = durum;
    public int Durum { get; }
}
