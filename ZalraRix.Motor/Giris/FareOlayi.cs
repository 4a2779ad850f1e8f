/*
 * Carries one mouse event as a fixed 16-byte frame: four single bytes for screen, action, button
 * and modifiers, then X, Y and wheel as 32-bit values. Coz reads the fields back in the same order
 * that Serilestir writes them.
 */
using ZalraRix.Motor.Protokol;

namespace ZalraRix.Motor.Giris;

/// <summary>Taşınan fare olayı.</summary>
public readonly record struct FareOlayi(
    int EkranNo,
    FareEylemi Eylem,
    FareDugmesi Dugme,
    Modifiye Mod,
    int X,
    int Y,
    int Tekerlek)
{
    /// <summary>Protokol formatı: ekran(1) eylem(1) düğme(1) mod(1) x(4) y(4) tekerlek(4)</summary>
    public byte[] Serilestir() => new VeriYazici()
        .B((byte)EkranNo).B((byte)Eylem).B((byte)Dugme).B((byte)Mod)
        .I32(X).I32(Y).I32(Tekerlek).Al();

    public static FareOlayi Coz(byte[] v)
    {
        var r = new VeriOkuyucu(v);
        var o = new FareOlayi(r.B(), (FareEylemi)r.B(), (FareDugmesi)r.B(), (Modifiye)r.B(),
            r.I32(), r.I32(), r.I32());
        // A frame with leftover bytes, or with an action or button above the last accepted enum
        // member, is rejected rather than accepted in part.
        if (r.Kalan != 0 || o.Eylem > FareEylemi.YatayTekerlek
            || o.Dugme > FareDugmesi.X2)
            throw new ProtokolHatasi("Fare çerçevesi geçersiz.");
        return o;
    }
}
