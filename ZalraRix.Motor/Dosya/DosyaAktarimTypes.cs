/*
 * Decides where an incoming file may be written, and checks any path against a set of allowed root
 * folders. DosyaYazmaKurali takes a requested name or path plus a size and checks size limits,
 * banned extensions and free disk space. It resolves the final target through a DosyaYolKurali
 * whose only root is the incoming folder, and a bare name lands directly in that folder.
 * DosyaYolKurali accepts only absolute drive-letter paths, and it follows links up the ancestor
 * chain so that none of them leads outside the roots. Every rejection is raised as
 * YolGuvenlikHatasi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraRix.Motor.Dosya
{
    public sealed class DosyaYazmaKurali
    {
        private readonly DosyaYolKurali _kok;
        public string GelenKlasor { get; }
        public bool UzerineYazma { get; init; }
        public bool CalistirilabilirUzantiyaIzin { get; init; }
        /// <summary>
        /// Free space that must still remain after the write, 512 MiB by default.
        /// </summary>
        public long AsgariBosAlan { get; init; } = 512L * 1024 * 1024;
        /// <summary>
        /// Largest accepted size, 8 GiB by default; HedefBelirle rejects anything above it and
        /// anything negative.
        /// </summary>
        public long AzamiDosyaBoyutu { get; init; } = 8L * 1024 * 1024 * 1024;
        /// <summary>
        /// Free-space probe that can be swapped out. The default returns 0 when the drive can't be
        /// read, which makes HedefBelirle refuse the write.
        /// </summary>
        public Func<string, long> BosAlan { get; init; } = YerelBosAlan;
        public static readonly string[] VarsayilanYasakUzantilar = { ".exe", ".dll", ".sys", ".scr", ".com", ".msi", ".msp", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk", ".url", ".reg", ".cpl", ".jar", ".pif", ".gadget", ".appx", ".msix" };

        /// <summary>
        /// The incoming folder becomes the single allowed root of _kok, so every resolved target
        /// must sit under it.
        /// </summary>
        public DosyaYazmaKurali(string? gelenKlasor = null) { GelenKlasor = Path.GetFullPath(gelenKlasor ?? VarsayilanGelenKlasor()); _kok = new DosyaYolKurali(new[] { GelenKlasor }); }
        public static string VarsayilanGelenKlasor() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ZalraRix Gelen");
        private static long YerelBosAlan(string yol)
        { try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(yol))!).AvailableFreeSpace; } catch { return 0; } }
        /// <summary>
        /// The steps run in this order: size, name or path resolution, name checks, extension,
        /// directory creation, a second resolution, a unique name, then free space. Example:
        /// "rapor.pdf" becomes GelenKlasor\rapor.pdf, or "rapor (1).pdf" if that file exists and
        /// UzerineYazma is false.
        /// </summary>
        public string HedefBelirle(string istenenYol, long boyut)
        {
            if (boyut < 0 || boyut > AzamiDosyaBoyutu) throw new YolGuvenlikHatasi("Dosya boyutu izinli sınırı aşıyor.");
            var yol = (istenenYol ?? "").Replace('/', Path.DirectorySeparatorChar);
            string tam;
            // A name with no separator and no colon counts as a bare name: AdTemizle cleans it and
            // it goes into GelenKlasor. Anything else must pass the full Coz checks.
            if (!yol.Contains(Path.DirectorySeparatorChar) && !yol.Contains(':')) tam = Path.Combine(GelenKlasor, DosyaYolKurali.AdTemizle(yol));
            else tam = _kok.Coz(yol);
            var ad = Path.GetFileName(tam);
            // Names ending in a dot or a space are refused, because Windows drops those characters
            // on write.
            if (string.IsNullOrEmpty(ad) || ad.EndsWith('.') || ad.EndsWith(' ')) throw new YolGuvenlikHatasi("Dosya adı geçersiz.");
            if (tam.Equals(GelenKlasor, StringComparison.OrdinalIgnoreCase)) throw new YolGuvenlikHatasi("Hedef bir dosya olmalı.");
            var uzanti = Path.GetExtension(ad).ToLowerInvariant();
            if (!CalistirilabilirUzantiyaIzin && VarsayilanYasakUzantilar.Contains(uzanti)) throw new YolGuvenlikHatasi($"«{uzanti}» uzantılı dosya yazılamaz.");
            Directory.CreateDirectory(Path.GetDirectoryName(tam)!);
            // The parent is resolved again after CreateDirectory, so the link check in Coz runs
            // against the directory that now exists.
            tam = Path.Combine(_kok.Coz(Path.GetDirectoryName(tam)!), ad);
            if (!UzerineYazma) tam = BenzersizAd(tam);
            // Example: with 600 MiB free, a 100 MiB file leaves 500 MiB, which is under the 512
            // MiB default, so the write is refused.
            if (BosAlan(tam) - boyut < AsgariBosAlan) throw new YolGuvenlikHatasi("Diskte yeterli boş alan yok.");
            return tam;
        }
        /// <summary>
        /// Tries "taban (1).ext" through "taban (9999).ext". A path already taken by a file or a
        /// folder counts as used.
        /// </summary>
        public static string BenzersizAd(string tam)
        {
            if (!File.Exists(tam) && !Directory.Exists(tam)) return tam;
            var dizin = Path.GetDirectoryName(tam)!; var taban = Path.GetFileNameWithoutExtension(tam); var uzanti = Path.GetExtension(tam);
            for (var i = 1; i < 10000; i++) { var aday = Path.Combine(dizin, $"{taban} ({i}){uzanti}"); if (!File.Exists(aday) && !Directory.Exists(aday)) return aday; }
            throw new YolGuvenlikHatasi("Benzersiz ad üretilemedi.");
        }
        public DosyaYolKurali ListeKurali => _kok;
    }
    public sealed class YolGuvenlikHatasi : Exception { public YolGuvenlikHatasi(string mesaj) : base(mesaj) { } }

    public sealed class DosyaYolKurali
    {
        public IReadOnlyList<string> IzinliKokler { get; }
        public bool TumSurucular { get; }
        /// <summary>
        /// Roots are normalized to full paths without a trailing separator; KokAltinda relies on
        /// this when it appends '\'.
        /// </summary>
        public DosyaYolKurali(IEnumerable<string>? izinliKokler = null, bool tumSurucular = false)
        { IzinliKokler = (izinliKokler ?? Array.Empty<string>()).Select(k => Path.TrimEndingDirectorySeparator(Path.GetFullPath(k))).ToList(); TumSurucular = tumSurucular; }
        /// <summary>
        /// Explicit roots win. Without them, TumSurucular gives every ready fixed drive root;
        /// otherwise there are no roots and KokAltinda rejects every path.
        /// </summary>
        public IEnumerable<string> Kokler() => IzinliKokler.Count > 0 ? IzinliKokler : TumSurucular ? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => Path.TrimEndingDirectorySeparator(d.RootDirectory.FullName)) : Array.Empty<string>();

        public string Coz(string yol)
        {
            if (string.IsNullOrWhiteSpace(yol) || yol.Contains('\0') || yol.Length > 1024) throw new YolGuvenlikHatasi("Yol geçersiz.");
            var p = yol.Replace('/', '\\');
            if (p.StartsWith(@"\\")) throw new YolGuvenlikHatasi("UNC/cihaz yollarına izin yok.");
            // Requires the form "X:\...", which rules out relative paths and drive-relative ones
            // such as "C:foo".
            if (!Path.IsPathRooted(p) || p.Length < 3 || p[1] != ':' || p[2] != '\\') throw new YolGuvenlikHatasi("Mutlak sürücü yolu gerekli.");
            // A colon after the drive letter would name an NTFS alternate data stream, as in
            // "C:\a.txt:s".
            if (p.IndexOf(':', 2) >= 0) throw new YolGuvenlikHatasi("Alternatif veri akışına izin yok.");
            foreach (var s in p.Split('\\')) if (s == "..") throw new YolGuvenlikHatasi("'..' içeren yola izin yok.");
            if (p.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || p.IndexOfAny(new[] { '*', '?', '<', '>', '|', '"' }) >= 0) throw new YolGuvenlikHatasi("Yolda geçersiz karakter.");
            var tam = Path.GetFullPath(p);
            if (!KokAltinda(tam)) throw new YolGuvenlikHatasi("Yol izinli klasörlerin dışında.");
            // Walks up to the nearest existing ancestor so links can be checked even for paths not
            // yet created; from there every ancestor up to the root is checked, since a link higher
            // up leads the deeper path out as well.
            var ust = tam; while (!string.IsNullOrEmpty(ust) && !File.Exists(ust) && !Directory.Exists(ust)) ust = Path.GetDirectoryName(ust);
            if (!string.IsNullOrEmpty(ust))
            {
                do
                {
                    FileSystemInfo bilgi = Directory.Exists(ust) ? new DirectoryInfo(ust) : new FileInfo(ust);
                    var hedef = bilgi.ResolveLinkTarget(true);
                    if (hedef != null && !KokAltinda(Path.GetFullPath(hedef.FullName))) throw new YolGuvenlikHatasi("Bağlantı izinli klasörün dışına çıkıyor.");
                    ust = Path.GetDirectoryName(ust);
                } while (!string.IsNullOrEmpty(ust) && KokAltinda(ust));
            }
            return tam;
        }
        /// <summary>
        /// Appending '\' before the prefix test stops "C:\Gelen2" from matching the root
        /// "C:\Gelen". The comparison ignores case.
        /// </summary>
        private bool KokAltinda(string tam)
        { foreach (var k in Kokler()) { if (tam.Equals(k, StringComparison.OrdinalIgnoreCase) || tam.Equals(k + '\\', StringComparison.OrdinalIgnoreCase)) return true; if (tam.StartsWith(k.EndsWith('\\') ? k : k + '\\', StringComparison.OrdinalIgnoreCase)) return true; } return false; }
        /// <summary>
        /// Keeps only the last path segment, so "a/b/c.txt" becomes "c.txt". A blank name or one
        /// with invalid characters throws.
        /// </summary>
        public static string AdTemizle(string ad)
        { var s = Path.GetFileName(ad.Replace('/', '\\')); if (string.IsNullOrWhiteSpace(s) || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new YolGuvenlikHatasi("Dosya adı geçersiz."); return s; }
    }

    public enum AktarimYonu { Gonder, Al }
    public enum AktarimDurumu { Basladi, Suruyor, Tamamlandi, Iptal, Hata }
}
