using System.Linq;

namespace ZalraRix.Yardimci;

// Yardımcı süreç argümanları: "--hizmet-yardimci" bayrağı yoksa
// geçersizdir; "--kip=kullanici" kullanıcı, "--kip=sistem" sistem
// kipini seçer. Başka her değer geçersiz sayılır.
public sealed record YardimciArgumanlari(bool Gecerli, bool SistemKipi)
{
    public static YardimciArgumanlari Ayristir(string[] args)
    {
        // The flag must appear as an exact, case-sensitive argument.
        if (!args.Contains("--hizmet-yardimci"))
            return new(false, false);
        // Only the first --kip= counts; a missing or empty value falls through to invalid.
        var kip = args.FirstOrDefault(a => a.StartsWith("--kip=", StringComparison.Ordinal))?[6..];
        return kip switch
        {
            "kullanici" => new(true, false),
            "sistem" => new(true, true),
            _ => new(false, false),
        };
    }
}
