/*
 * Saves a CihazKimligi to one JSON file and loads it back. Id and Sunucu are stored as plain text,
 * while the device key goes through Dpapi.Koru under the scope chosen at construction. Yukle
 * reverses this, and a missing file, unreadable JSON or a key that Dpapi.Coz cannot open each give
 * null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalraRix.Ortak;

/// <summary>
/// Cihaz kimliğinin dosyada saklandığı yer. Cihaz anahtarı dosyada açık
/// durmaz; yalnızca DPAPI ile korunmuş hâli yazılır.
/// </summary>
public sealed class CihazDeposu
{
    private sealed record Dosya(string Id, string Sunucu, string AnahtarSifreli);

    private readonly string dosya;
    private readonly DataProtectionScope kapsam;

    public CihazDeposu(string dosya,
        DataProtectionScope kapsam = DataProtectionScope.CurrentUser)
    {
        this.dosya = dosya;
        this.kapsam = kapsam;
    }

    // Okuma ya da çözme başarısız olursa istisna değil null döner.
    public CihazKimligi? Yukle()
    {
        try
        {
            if (!File.Exists(dosya)) return null;
            var d = JsonSerializer.Deserialize<Dosya>(File.ReadAllText(dosya));
            // Coz yields null for an empty field or for a blob from another user or scope, so such
            // a file loads as no identity at all.
            var anahtar = d == null ? null : Dpapi.Coz(d.AnahtarSifreli, kapsam);
            return d == null || anahtar == null
                ? null : new CihazKimligi(d.Id, anahtar, d.Sunucu);
        }
        catch (Exception e) when (
            e is IOException or JsonException)
        {
            return null;
        }
    }

    public void Kaydet(CihazKimligi k)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dosya));
        File.WriteAllText(dosya, JsonSerializer.Serialize(
            new Dosya(k.Id, k.Sunucu, Dpapi.Koru(k.CihazAnahtari, kapsam))));
    }

    public void Sil()
    {
        if (File.Exists(dosya)) File.Delete(dosya);
    }
}
