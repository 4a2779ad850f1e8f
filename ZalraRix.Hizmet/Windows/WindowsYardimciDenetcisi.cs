using System.Security.AccessControl;
using System.Security.Principal;
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Windows'a özgü denetim — <see cref="YardimciGuvenligi"/>'ndeki saf mantığı diskten gelen gerçek
/// doğrulamalarla besler: yol zinciri (sembolik bağ/junction), sahip, ACL ve özetin her denetimde yeniden
/// hesaplanması.
/// </summary>
public sealed class WindowsYardimciDenetcisi : IYardimciDenetcisi
{
    private readonly string[] _kokler;
    private readonly string? _ozetDosyasi;

    public WindowsYardimciDenetcisi(IEnumerable<string>? izinliKokler = null, string? ozetDosyasi = null)
    {
        // Null roots mean the Program Files roots; a null digest file means the digest saved at
        // install.
        _kokler = (izinliKokler ?? VarsayilanKokler()).ToArray();
        _ozetDosyasi = ozetDosyasi ?? Yollar.YardimciOzeti;
    }

    /// <summary>Program Files kökleri — hizmetin kendi kurulum konumu.</summary>
    public static IEnumerable<string> VarsayilanKokler()
    {
        foreach (var ozel in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var yol = Environment.GetFolderPath(ozel);
            if (!string.IsNullOrEmpty(yol)) yield return yol;
        }
    }

    public void Denetle(string yardimciYolu)
    {
        var (izinli, neden) = YardimciGuvenligi.YoluDogrula(yardimciYolu, _kokler);
        if (!izinli)
        {
            // For a path outside the roots, the decision is left to KararVer with the reason, and
            // no disk checks run.
            YardimciGuvenligi.KararVer(false, neden, true, true, true);
            return;
        }

        // The full path resolves relative segments before the root comparison and the chain walk.
        var dosya = Path.GetFullPath(yardimciYolu);
        if (!File.Exists(dosya)) throw new YardimciDenetimHatasi("Yardımcı bulunamadı.");

        // 1) yol zinciri: hiçbir düzeyde sembolik bağ/junction olmamalı.
        foreach (var duzey in Zincir(dosya, _kokler))
        {
            // Reparse points are checked on the whole chain before any ACL is read.
            var oznitelikler = File.GetAttributes(duzey);
            if ((oznitelikler & FileAttributes.ReparsePoint) != 0)
                throw new YardimciDenetimHatasi($"Yardımcı yolunda sembolik bağ/junction var: {duzey}");
        }

        // 2) sahip + ACL her düzeyde (dosya ve üst klasörleri).
        var sahipGuvenilirTum = true;
        var izinYeterliTum = true;
        foreach (var duzey in Zincir(dosya, _kokler))
        {
            FileSystemSecurity guvenlik = Directory.Exists(duzey)
                ? new DirectoryInfo(duzey).GetAccessControl()
                : new FileInfo(duzey).GetAccessControl();

            // NTAccount (yerel ad) değil SID ile al: yerelleştirilmiş Windows'ta hesap adları değişir,
            // well-known SID'ler değişmez.
            var sahip = guvenlik.GetOwner(typeof(SecurityIdentifier))?.Value;
            // One untrusted owner at any level marks the whole chain.
            if (!YardimciGuvenligi.GuvenilirSahipMi(sahip)) sahipGuvenilirTum = false;

            foreach (FileSystemAccessRule kural in guvenlik.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // Deny rules are skipped. Inherited rules are included, so rights granted by a
                // parent folder count too.
                if (kural.AccessControlType != AccessControlType.Allow) continue;
                if (YardimciGuvenligi.TehlikeliHakMi(kural.IdentityReference.Value, (int)kural.FileSystemRights))
                    izinYeterliTum = false;
            }
        }

        // 3) özet: kurulumda kaydedilen özet, aynı dosyanın şimdiki özetiyle aynı olmalı.
        bool ozetEslesti;
        try
        {
            // FileShare.Read blocks writers while the digest is computed.
            using var akis = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.Read);
            var ozet = YardimciGuvenligi.OzetHesapla(akis);
            // A missing digest file counts as a mismatch, not an error.
            ozetEslesti = _ozetDosyasi is not null && File.Exists(_ozetDosyasi) &&
                          YardimciGuvenligi.OzetEsit(File.ReadAllText(_ozetDosyasi), ozet);
        }
        catch (IOException) { ozetEslesti = false; }

        // All three results go to KararVer together, after every level has been visited.
        YardimciGuvenligi.KararVer(true, "", sahipGuvenilirTum, izinYeterliTum, ozetEslesti);
    }

    /// <summary>dosyadan, izinli köke kadar (kök hariç) çıkan sıra.</summary>
    private static IEnumerable<string> Zincir(string dosya, string[] kokler)
    {
        yield return dosya;
        var kok = YardimciGuvenligi.KokBul(dosya, kokler);
        var klasor = Path.GetDirectoryName(dosya);
        // When no root matches, the walk goes up to the drive root and checks every level.
        while (!string.IsNullOrEmpty(klasor))
        {
            if (kok is not null && klasor.Equals(kok, StringComparison.OrdinalIgnoreCase)) yield break;
            yield return klasor;
            klasor = Path.GetDirectoryName(klasor);
        }
    }
}
