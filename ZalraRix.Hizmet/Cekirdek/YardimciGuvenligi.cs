using System.Security.Cryptography;

namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Yardımcı denetimi başarısız: yardımcı başlatılmaz ya da kurulmaz.</summary>
public sealed class YardimciDenetimHatasi : Exception
{
    public YardimciDenetimHatasi(string mesaj) : base(mesaj) { }
}

/// <summary>
/// Yardımcı dosyasının güvenliğine dair saf kurallar (diske ve OS'a dokunmaz): izinli kök, güvenilir
/// sahip, tehlikeli yazma hakkı, SHA-256 özeti ve veri klasörünün yeniden kurulması.
/// </summary>
public static class YardimciGuvenligi
{
    /// <summary>SYSTEM, Administrators ve TrustedInstaller.</summary>
    private static readonly string[] GuvenilirSidler =
    {
        BoruYetkisi.SystemSid,
        "S-1-5-32-544",
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464",
    };

    /// <summary>CREATOR OWNER: yalnız kalıtılan kural; hak, nesneyi oluşturana (sahibe) düşer, sahip ayrıca denetlenir.</summary>
    private const string OlusturanSahipSid = "S-1-3-0";

    /// <summary>
    /// Yazma/silme/izin değiştirme sayılan haklar: WriteData, AppendData, WriteExtendedAttributes,
    /// DeleteSubdirectoriesAndFiles, WriteAttributes, Delete, ChangePermissions, TakeOwnership,
    /// GENERIC_ALL ve GENERIC_WRITE.
    /// </summary>
    private const int YazmaHaklari = 0x2 | 0x4 | 0x10 | 0x40 | 0x100 | 0x10000 | 0x40000 | 0x80000 | 0x10000000 | 0x40000000;

    /// <summary>Yol, izinli köklerden birinin altında mı (göreli parçalar çözülerek, büyük/küçük harf duyarsız).</summary>
    public static (bool Izinli, string Neden) YoluDogrula(string yardimciYolu, IEnumerable<string> kokler)
    {
        if (string.IsNullOrWhiteSpace(yardimciYolu)) return (false, "Yardımcı yolu boş.");
        var tam = Path.GetFullPath(yardimciYolu);
        return KokBul(tam, kokler) is null ? (false, $"Yardımcı izinli bir kökte değil: {tam}.") : (true, "");
    }

    /// <summary>Tam yolun altında bulunduğu izinli kök; yoksa null.</summary>
    public static string? KokBul(string dosya, IEnumerable<string> kokler) =>
        // The root is compared with one separator added. So "C:\Program Files" does not match
        // "C:\Program FilesX\a.exe". The comparison ignores case, as Windows paths do.
        kokler.Select(Path.GetFullPath).Select(k => Path.TrimEndingDirectorySeparator(k))
                        .FirstOrDefault(k => dosya.StartsWith(k + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>İlk başarısız denetimin nedeniyle <see cref="YardimciDenetimHatasi"/> atar; hepsi geçerse döner.</summary>
    public static void KararVer(bool yolIzinli, string yolNedeni, bool sahipGuvenilir, bool izinYeterli, bool ozetEslesti)
    {
        if (!yolIzinli) throw new YardimciDenetimHatasi(yolNedeni);
        if (!sahipGuvenilir) throw new YardimciDenetimHatasi("Yardımcının ya da üst klasörlerinin sahibi güvenilir değil.");
        if (!izinYeterli) throw new YardimciDenetimHatasi("Yardımcıya ya da üst klasörlerine yönetici olmayan bir hesap yazabiliyor.");
        if (!ozetEslesti) throw new YardimciDenetimHatasi("Yardımcının özeti kurulumda kaydedilenle eşleşmiyor.");
    }

    public static bool GuvenilirSahipMi(string? sid) =>
        sid is not null && GuvenilirSidler.Contains(sid, StringComparer.OrdinalIgnoreCase);

    /// <summary>Güvenilir olmayan bir hesaba verilmiş yazma türü hak mı.</summary>
    public static bool TehlikeliHakMi(string sid, int haklar) =>
        !GuvenilirSahipMi(sid)
        && !string.Equals(sid, OlusturanSahipSid, StringComparison.OrdinalIgnoreCase)
        && (haklar & YazmaHaklari) != 0;

    /// <summary>Akışın SHA-256 özeti, büyük harf hex.</summary>
    public static string OzetHesapla(Stream akis) => Convert.ToHexString(SHA256.HashData(akis));

    /// <summary>Kayıtlı özet (boşluklar atılarak, harf duyarsız) hesaplananla aynı mı.</summary>
    public static bool OzetEsit(string kayitli, string hesaplanan) =>
        string.Equals(kayitli.Trim(), hesaplanan.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Var olan veri klasörünün sahibi güvenilir değilse (ya da okunamadıysa) klasör yeniden kurulur.</summary>
    public static bool VeriKlasoruYenidenOlusturulmali(bool klasorVar, string? sahipSid) =>
        klasorVar && !GuvenilirSahipMi(sahipSid);
}
