using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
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
            // LocalMachine blob, which any process on the machine could decrypt: the file's own
            // access list (see Kaydet) keeps it to SYSTEM and Administrators.
            var s = Dpapi.Coz(File.ReadAllText(dosya), DataProtectionScope.LocalMachine);
            // The JSON property names follow the record's property names, so renaming a property
            // makes existing files load that value as null.
            return s == null ? null : JsonSerializer.Deserialize<HizmetHostYapilandirmasi>(s);
        }
        catch (Exception e) when (
            e is IOException or JsonException)
        {
            return null;
        }
    }

    public void Kaydet(string dosya)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dosya));
        var sifreli = Dpapi.Koru(JsonSerializer.Serialize(this), DataProtectionScope.LocalMachine);
        // Only SYSTEM and Administrators may read the file, whatever its folder allows; it is made
        // anew so that it has this access list from its creation on.
        var guvenlik = new FileSecurity();
        guvenlik.SetAccessRuleProtection(true, false);
        foreach (var tur in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            guvenlik.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(tur, null), FileSystemRights.FullControl, AccessControlType.Allow));
        File.Delete(dosya);
        using var akis = new FileInfo(dosya).Create(
            FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, guvenlik);
        using var yazici = new StreamWriter(akis);
        yazici.Write(sifreli);
    }
}
