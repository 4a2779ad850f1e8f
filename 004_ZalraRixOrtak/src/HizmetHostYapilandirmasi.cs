using System.Security.Cryptography;
using System.Text.Json;

namespace ZalraRix.Ortak;

/// <summary>
/// SYSTEM host'un okuduğu dosya. Cihaz anahtarı burada, CurrentUser DPAPI ile
/// değil LocalMachine DPAPI ile protekte edilir: SYSTEM, oturum başlamadan önce
/// hesaba bağlı bir DPAPI anahtarını çözemez.
/// </summary>
public sealed record HizmetHostYapilandirmasi(
    CihazKimligi Kimlik,
    KaliciParolaKaydi KaliciParola,
    bool GozetimsizErisim)
{
    public static HizmetHostYapilandirmasi? Yukle(string dosya)
    {
        try
        {
            if (!File.Exists(dosya)) return null;
            // The whole JSON, including the device key and password record, is protected as one
            // LocalMachine blob, so any process on the machine can read it, not just SYSTEM.
            var s = Dpapi.Coz(File.ReadAllText(dosya), DataProtectionScope.LocalMachine);
            // The JSON property names follow the record's property names, so renaming a property
            // makes existing files load that value as null.
            return s == null ? null : JsonSerializer.Deserialize<HizmetHostYapilandirmasi>(s);
        }
        catch (Exception e) when (
            e is System.IO.IOException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Kaydet(string dosya)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dosya));
        File.WriteAllText(dosya, Dpapi.Koru(
            JsonSerializer.Serialize(this), DataProtectionScope.LocalMachine));
    }
}
