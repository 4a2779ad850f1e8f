/*
 * Keeps a host password as salt, Tur and derived key rather than the password itself, and stores
 * that record as JSON encrypted whole by Dpapi under the chosen scope. Yukle gives null for a
 * missing file, for a blob that Dpapi.Coz cannot open, or for bad JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZalraRix.Motor.Sifreleme;

namespace ZalraRix.Ortak;

public sealed record KaliciParolaKaydi(string Tuz, int Tur, string Anahtar)
{
    public static KaliciParolaKaydi Olustur(string parola)
    {
        // Derivation is left to HostParolasi with its default Tur. The byte fields become Base64
        // so that the record serialises as plain JSON strings.
        var p = HostParolasi.Olustur(parola, HostParolasi.VarsayilanTur);
        return new KaliciParolaKaydi(
            Convert.ToBase64String(p.Tuz), p.Tur, Convert.ToBase64String(p.Anahtar));
    }

    /// <summary>
    /// Each read decodes afresh and returns a new array.
    /// </summary>
    public byte[] TuzBayt => Convert.FromBase64String(Tuz);
    public byte[] AnahtarBayt => Convert.FromBase64String(Anahtar);

    public HostParolasi Parola() =>
        new(TuzBayt, Tur, AnahtarBayt);
}

/// <summary>
/// Kalıcı host parolası kaydını DPAPI ile korunmuş bir JSON dosyasında saklar.
/// </summary>
public sealed class KaliciParolaDeposu
{
    private readonly string dosya;
    private readonly DataProtectionScope kapsam;

    public KaliciParolaDeposu(string dosya,
        DataProtectionScope kapsam = DataProtectionScope.CurrentUser)
    {
        this.dosya = dosya;
        this.kapsam = kapsam;
    }

    public KaliciParolaKaydi? Yukle()
    {
        try
        {
            if (!File.Exists(dosya)) return null;
            var s = Dpapi.Coz(File.ReadAllText(dosya), kapsam);
            return s == null ? null : JsonSerializer.Deserialize<KaliciParolaKaydi>(s);
        }
        catch (Exception e) when (
            e is IOException or JsonException)
        {
            return null;
        }
    }

    public void Kaydet(KaliciParolaKaydi k)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dosya));
        // Replaces the previous record in full, and a later Yukle must use the same scope to read
        // it.
        File.WriteAllText(dosya, Dpapi.Koru(JsonSerializer.Serialize(k), kapsam));
    }

    public void Sil()
    {
        if (File.Exists(dosya)) File.Delete(dosya);
    }
}
