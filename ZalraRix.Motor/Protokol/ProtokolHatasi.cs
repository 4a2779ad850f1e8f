namespace ZalraRix.Motor.Protokol;

/// <summary>Tel protokolü ihlallerinde fırlatılır.</summary>
public sealed class ProtokolHatasi : Exception
{
    /// <summary>
    /// Only the message is carried; there is no inner exception.
    /// </summary>
    public ProtokolHatasi(string mesaj) : base(mesaj) { }
}
