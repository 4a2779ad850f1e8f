using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Gözetimsiz politikayı <c>politika.json</c>'dan okur ve yazar. Politika, <c>politika.anahtar</c>'daki
/// anahtarla HMAC-SHA256 imzalıdır: dosya yoksa, anahtar yoksa, imza tutmuyorsa ya da dosya
/// okunamıyorsa politika <see cref="GozetimsizPolitika.Kapali"/> sayılır.
/// </summary>
public sealed class DosyaPolitikaDeposu : IPolitikaDeposu
{
    /// <summary>Dosyanın biçimi: politika ve onun JSON'unun (UTF-8) Base64 HMAC-SHA256 imzası.</summary>
    private sealed record Dosya(GozetimsizPolitika Politika, string Imza);

    private readonly string _yol;
    private readonly Func<byte[]?> _anahtarOku;
    private readonly ISaglikGunlugu _gunluk;

    public DosyaPolitikaDeposu(string yol, Func<byte[]?> anahtarOku, ISaglikGunlugu gunluk)
    {
        _yol = yol;
        _anahtarOku = anahtarOku;
        _gunluk = gunluk;
    }

    public GozetimsizPolitika Oku()
    {
        try
        {
            // A missing file is the ordinary "off" state, so it returns before the key is read and
            // logs nothing.
            if (!File.Exists(_yol)) return GozetimsizPolitika.Kapali;
            var anahtar = _anahtarOku();
            // A null key and an empty key both count as absent. The policy is then off even if the
            // file itself is intact.
            if (anahtar is null || anahtar.Length == 0)
            {
                _gunluk.Uyari("Politika anahtarı yok; gözetimsiz erişim kapalı sayılıyor.");
                return GozetimsizPolitika.Kapali;
            }
            var d = JsonSerializer.Deserialize<Dosya>(File.ReadAllText(_yol));
            // The signature is recomputed from the re-serialized policy, not from the file's
            // bytes. A file therefore verifies only while serializing GozetimsizPolitika gives the
            // same JSON that Yaz signed. FixedTimeEquals returns false on a length mismatch, and
            // bad Base64 throws FormatException.
            if (d?.Politika is null || d.Imza is null
                || !CryptographicOperations.FixedTimeEquals(Imzala(d.Politika, anahtar), Convert.FromBase64String(d.Imza)))
            {
                _gunluk.Uyari("Politika dosyasının imzası tutmuyor; gözetimsiz erişim kapalı sayılıyor.");
                return GozetimsizPolitika.Kapali;
            }
            return d.Politika;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            // Only I/O, access, JSON and Base64 failures become "off". Any other exception reaches
            // the caller.
            _gunluk.Hata("Politika okunamadı; gözetimsiz erişim kapalı sayılıyor.", e);
            return GozetimsizPolitika.Kapali;
        }
    }

    /// <summary>Politikayı aynı anahtarla imzalayıp yazar; anahtar yoksa <see cref="InvalidOperationException"/>.</summary>
    public void Yaz(GozetimsizPolitika politika)
    {
        var anahtar = _anahtarOku();
        if (anahtar is null || anahtar.Length == 0) throw new InvalidOperationException("Politika anahtarı yok.");
        // The path is made full first so that a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_yol))!);
        File.WriteAllText(_yol, JsonSerializer.Serialize(new Dosya(politika, Convert.ToBase64String(Imzala(politika, anahtar)))));
    }

    /// <summary>
    /// This always uses the default serializer options. Oku and Yaz both sign through here, so
    /// their signatures agree.
    /// </summary>
    private static byte[] Imzala(GozetimsizPolitika politika, byte[] anahtar) =>
        HMACSHA256.HashData(anahtar, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(politika)));
}
