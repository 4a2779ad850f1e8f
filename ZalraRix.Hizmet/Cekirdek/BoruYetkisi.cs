namespace ZalraRix.Hizmet.Cekirdek;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Yardımcı↔hizmet IPC yetkilendirmesi: izinli SID'ler SİSTEM + etkin (konsol) kullanıcının SID'iyle sınırlanır;
/// oturum belirteci kriptografik rastgele üretilir ve sabit zamanlı karşılaştırmayla doğrulanır.
/// </summary>
public static class BoruYetkisi
{
    /// <summary>SİSTEM hesabının well-known SID'i — sabit.</summary>
    public const string SystemSid = "S-1-5-18";

    /// <summary>İzinli SID'ler: daima SİSTEM + (varsa) etkin interaktif kullanıcının SID'i.</summary>
    public static IReadOnlyList<string> IzinliSidler(string? etkinKullaniciSid)
    {
        // SYSTEM is always added first, so the list is never empty, even with no active user.
        var sonuc = new List<string> { SystemSid };
        // A user SID equal to SystemSid is skipped so SYSTEM never appears twice.
        if (!string.IsNullOrWhiteSpace(etkinKullaniciSid)
            && etkinKullaniciSid != SystemSid)
        {
            sonuc.Add(etkinKullaniciSid);
        }

        return sonuc;
    }

    /// <summary>İstemci SID'i izinli listedeyse <c>true</c> (büyük/küçük harfe duyarsız SID karşılaştırması).</summary>
    public static bool SidIzinliMi(string? istemciSid, string? etkinKullaniciSid) =>
        istemciSid is not null
        && IzinliSidler(etkinKullaniciSid).Contains(istemciSid, StringComparer.OrdinalIgnoreCase);

    /// <summary>Kriptografik rastgele 32 bayttan hex belirteç üretir — sabit değil.</summary>
    public static string BelirtecUret() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Gelen belirteç beklenenle aynı mı — sabit zamanlı eşitlik:
    /// <see cref="CryptographicOperations.FixedTimeEquals"/> kullanılır (uzunluk UTF-8 bayt sayısından).
    /// Boşsa/uyuşmazsa false.
    /// </summary>
    public static bool BelirtecDogruMu(string? gelen, string? beklenen)
    {
        // Null or empty on either side is rejected here, so two missing tokens never count as a
        // match.
        if (string.IsNullOrEmpty(gelen) || string.IsNullOrEmpty(beklenen))
        {
            return false;
        }

        var gelenBayt = Encoding.UTF8.GetBytes(gelen);
        var beklenenBayt = Encoding.UTF8.GetBytes(beklenen);

        // A length mismatch returns false before any byte comparison. Only the content comparison
        // is constant-time; the length itself is not hidden.
        return gelenBayt.Length == beklenenBayt.Length
            && CryptographicOperations.FixedTimeEquals(gelenBayt, beklenenBayt);
    }
}
