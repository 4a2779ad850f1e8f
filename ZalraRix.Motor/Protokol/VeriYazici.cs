using System.Buffers.Binary;
using System.Text;

namespace ZalraRix.Motor.Protokol;

/// <summary>Çerçeve gövdesini alan alan yazan basit akıcı yazıcı (LE).</summary>
public sealed class VeriYazici
{
    private readonly MemoryStream _ms = new();

    public VeriYazici B(byte v) { _ms.WriteByte(v); return this; }
    /// <summary>Dizgeyi UTF-8 olarak, önünde U16 bayt boyu başlığıyla yazar.</summary>
    public VeriYazici Metin(string v)
    {
        var bayt = Encoding.UTF8.GetBytes(v);
        // The prefix counts UTF-8 bytes, not characters; a longer text would wrap it, so it is
        // refused.
        if (bayt.Length > ushort.MaxValue) throw new ProtokolHatasi("Metin 65535 baytı aşıyor.");
        U16(bayt.Length);
        _ms.Write(bayt);
        return this;
    }
    public VeriYazici U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _ms.Write(s); return this; }
    public VeriYazici I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _ms.Write(s); return this; }
    public VeriYazici U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); _ms.Write(s); return this; }
    public VeriYazici I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _ms.Write(s); return this; }
    public VeriYazici Bayt(ReadOnlySpan<byte> v) { _ms.Write(v); return this; }

    /// <summary>
    /// Returns a copy; the writer may keep being appended to afterwards.
    /// </summary>
    public byte[] Al() => _ms.ToArray();
}
