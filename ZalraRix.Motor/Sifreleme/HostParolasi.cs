/*
 * Holds a password record of salt, round count and derived key, plus the two computations both
 * ends share. Turet runs PBKDF2-SHA256 to produce a 32-byte key. Yanit binds that key with
 * HMAC-SHA256 to a nonce and to the channel's HostAcik and ViewerAcik values. Olustur draws a
 * fresh 16-byte salt on each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalraRix.Motor.Sifreleme;

/// <summary>Host parola kaydı: 16 baytlık tuz, tur sayısı ve PBKDF2-SHA256 ile türetilmiş 32 baytlık anahtar.</summary>
public sealed class HostParolasi
{
    public const int VarsayilanTur = 100_000;

    public byte[] Tuz { get; }
    public int Tur { get; }
    public byte[] Anahtar { get; }

    /// <summary>Etkin anahtarın yanında kabul edilen ek anahtarlar.</summary>
    public List<byte[]> EkAnahtarlar { get; } = new();

    public HostParolasi(byte[] tuz, int tur, byte[] anahtar)
    {
        Tuz = tuz;
        Tur = tur;
        Anahtar = anahtar;
    }

    public static HostParolasi Olustur(string parola, int tur = VarsayilanTur)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        return new HostParolasi(tuz, tur, Turet(parola, tuz, tur));
    }

    public static byte[] Turet(string parola, byte[] tuz, int tur) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(parola), tuz, tur, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The HMAC input is the nonce, then HostAcik, then ViewerAcik, so both ends must concatenate
    /// in this same order for their answers to match.
    /// </summary>
    public static byte[] Yanit(byte[] anahtar, byte[] nonce, GuvenliKanal k) =>
        HMACSHA256.HashData(anahtar, nonce.Concat(k.HostAcik).Concat(k.ViewerAcik).ToArray());
}
