/*
 * Protects a password string with Windows DPAPI scoped to the current user, returning Base64 text,
 * and reverses that text back to the password.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Giriş parolasını Windows DPAPI (aynı kullanıcı) ile şifreler.</summary>
public static class ParolaKoruyucu
{
    /// <summary>
    /// Extra entropy that Koru and Coz must share; unprotecting with different bytes fails.
    /// </summary>
    private static readonly byte[] Tuz = Encoding.UTF8.GetBytes("ZalraRix.v1");

    public static string Koru(string duzMetin) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(duzMetin), Tuz, DataProtectionScope.CurrentUser));

    public static string? Coz(string? sifreli)
    {
        if (string.IsNullOrEmpty(sifreli)) return null;
        try
        {
            byte[] bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(sifreli), Tuz, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Bad Base64, or data that will not unprotect under this user, yields null instead of
            // an exception.
            return null;
        }
    }
}
