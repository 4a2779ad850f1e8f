/*
 * Frames a typed message as 1 type byte, then a 4-byte little-endian payload length, then the
 * payload. Serilestir builds that layout. Coz parses a buffer whose full length the caller already
 * knows and rejects any buffer that does not match the header exactly.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZalraRix.Motor.Protokol;

/// <summary>Çerçeve zarfı: [tip u8][boy u32 LE ≤16 MiB][veri].</summary>
public readonly record struct Cerceve(CerceveTipi Tip, byte[] Veri)
{
    public const int BaslikBoyu = 5;
    public const int AzamiVeri = 16 * 1024 * 1024; // 16 MiB

    public byte[] Serilestir()
    {
        var ham = new byte[BaslikBoyu + Veri.Length];
        ham[0] = (byte)Tip;
        // For a 10-byte payload, bytes 1 to 4 become 0A 00 00 00.
        BinaryPrimitives.WriteUInt32LittleEndian(ham.AsSpan(1), (uint)Veri.Length);
        Veri.CopyTo(ham, BaslikBoyu);
        return ham;
    }

    /// <summary>Tam bir çerçeveyi (uzunluğu dışarıdan bilinen ham bayt) çözer; eksik/artık baytı reddeder.</summary>
    public static Cerceve Coz(ReadOnlySpan<byte> ham)
    {
        if (ham.Length < BaslikBoyu)
            throw new ProtokolHatasi("Çerçeve başlığı eksik.");
        var boy = BinaryPrimitives.ReadUInt32LittleEndian(ham[1..]);
        if (boy > AzamiVeri)
            throw new ProtokolHatasi("Çerçeve boyu sınırı aşıyor.");
        // The long cast keeps 5 + boy from wrapping; a 3-byte payload needs exactly 8 bytes in
        // total.
        if (ham.Length != BaslikBoyu + (long)boy)
            throw new ProtokolHatasi("Çerçeve uzunluğu veriyle uyuşmuyor.");
        return new Cerceve((CerceveTipi)ham[0], ham.Slice(BaslikBoyu).ToArray());
    }
}
