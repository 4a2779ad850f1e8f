/*
 * Reads little-endian fields one after another from a frame body by advancing a cursor. Every read
 * goes through Al, which throws ProtokolHatasi when fewer bytes remain than requested, so a
 * truncated body fails instead of reading past its end.
 */
using System.Buffers.Binary;
using System.Text;

namespace ZalraRix.Motor.Protokol;

/// <summary>Çerçeve gövdelerini okuyan güvenli okuyucu — taşma/eksik bayt ProtokolHatasi.</summary>
public sealed class VeriOkuyucu
{
    private readonly byte[] _d;
    private int _p;

    public VeriOkuyucu(byte[] d) => _d = d;

    public int Kalan => _d.Length - _p;

    private ReadOnlySpan<byte> Al(int n)
    {
        // A negative count is also rejected, for example Bayt(-1).
        if (n < 0 || n > Kalan)
            throw new ProtokolHatasi("Çerçeve verisi eksik.");
        var s = _d.AsSpan(_p, n);
        _p += n;
        return s;
    }

    /// <summary>Kalan baytların tamamı.</summary>
    public byte[] Kalani() => Al(Kalan).ToArray();

    public byte B() => Al(1)[0];
    public int U16() => BinaryPrimitives.ReadUInt16LittleEndian(Al(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Al(4));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Al(4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Al(8));
    public byte[] Bayt(int n) => Al(n).ToArray();
    public string Metin()
    {
        // A text field is a U16 byte count followed by that many UTF-8 bytes; a count of 0 yields
        // "".
        var n = U16();
        return Encoding.UTF8.GetString(Al(n));
    }
}
