namespace ZalraRix.Motor.Oturum;

/// <summary>Bir bağlantının meta verisi.</summary>
public sealed record BaglantiBilgisi(string OturumId, string TeknisyenAdi, string Firma, DateTime Baslangic);

/// <summary>Oturum kapanırken toplanan özet kayıt.</summary>
public sealed record OturumOzeti(TimeSpan Sure, long DosyaSayisi, long GonderilenDosyaBayt, long AlinanDosyaBayt, string Neden);

/// <summary>
/// Exception type for session-level failures, carrying only a message.
/// </summary>
public sealed class OturumHatasi : Exception
{
    public OturumHatasi(string mesaj) : base(mesaj) { }
}
