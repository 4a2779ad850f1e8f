/*
 * Converts strings to Base64 DPAPI blobs and back, always passing the same fixed Tuz bytes as
 * extra entropy.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalraRix.Ortak;

/// <summary>
/// Windows DPAPI üzerine ince sarmalayıcı. Kapsam çağıran tarafından seçilir:
/// CurrentUser ya da LocalMachine.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Protect and Unprotect must get identical entropy, so changing these bytes makes blobs
    /// already written unreadable, and Coz then returns null for them.
    /// </summary>
    private static readonly byte[] Tuz =
        Encoding.UTF8.GetBytes("ZalraRix.cihaz.v1");

    public static string Koru(string duz, DataProtectionScope k) =>
        Convert.ToBase64String(
            ProtectedData.Protect(
                Encoding.UTF8.GetBytes(duz), Tuz, k));

    public static string Coz(string sifreli, DataProtectionScope k)
    {
        if (string.IsNullOrEmpty(sifreli)) return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(
                    Convert.FromBase64String(sifreli), Tuz, k));
        }
        catch (Exception e) when (
            e is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
