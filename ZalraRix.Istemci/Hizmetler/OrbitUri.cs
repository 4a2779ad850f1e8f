using Microsoft.Win32;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>
/// <c>zalrarix://baglan/&lt;id&gt;</c> adres şeması: tarayıcıdaki bağlantı uygulamayı bu adresle başlatır.
/// </summary>
public static class OrbitUri
{
    public const string Sema = "zalrarix";

    public static bool UriArgumaniMi(string arg) =>
        arg.StartsWith(Sema + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>Adresteki geçerli 9 haneli kimlik (yalnız rakamlar); başka her şeyde null.</summary>
    public static string? IdCikar(string adres)
    {
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Sema, StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals("baglan", StringComparison.OrdinalIgnoreCase))
            return null;
        return IdBicimi.Dogrula(Uri.UnescapeDataString(uri.AbsolutePath.Trim('/')), out var id) ? id : null;
    }

    /// <summary>Şemayı geçerli kullanıcı için kaydeder (HKCU\Software\Classes\zalrarix).</summary>
    public static void Kaydet(string? exeYolu)
    {
        if (string.IsNullOrEmpty(exeYolu)) return;
        using var anahtar = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Sema);
        anahtar.SetValue("", "URL:ZalraRix");
        anahtar.SetValue("URL Protocol", "");
        using var komut = anahtar.CreateSubKey(@"shell\open\command");
        komut.SetValue("", $"\"{exeYolu}\" \"%1\"");
    }
}
