using ZalraRix.Motor.Protokol;

namespace ZalraRix.Motor.Giris;

/// <summary>Taşınan klavye olayı: sanal tuş basma/bırakma ya da yazılan tek karakter.</summary>
public readonly record struct KlavyeOlayi(
    KlavyeEylemi Eylem,
    int SanalTus,
    bool Genisletilmis,
    Modifiye Mod,
    char Karakter = '\0')
{
    /// <summary>Protokol formatı: eylem(1) sanal tuş(2) genişletilmiş(1) mod(1) karakter(2)</summary>
    public byte[] Serilestir() => new VeriYazici()
        .B((byte)Eylem).U16(SanalTus).B(Genisletilmis ? (byte)1 : (byte)0).B((byte)Mod)
        .U16(Karakter).Al();

    public static KlavyeOlayi Coz(byte[] v)
    {
        var r = new VeriOkuyucu(v);
        var eylem = r.B();
        var tus = r.U16();
        var genis = r.B();
        var o = new KlavyeOlayi((KlavyeEylemi)eylem, tus, genis == 1, (Modifiye)r.B(), (char)r.U16());
        // Exactly 7 bytes; action 0 to 2 and the extended flag 0 or 1, anything else is rejected.
        if (r.Kalan != 0 || eylem > 2 || genis > 1)
            throw new ProtokolHatasi("Klavye çerçevesi geçersiz.");
        return o;
    }
}
