/*
 * Registers, removes, starts and stops the Windows service by running sc.exe, and refuses every
 * command unless the process holds the Administrator role. Installation first checks that the
 * helper executable next to the service lies under an allowed Program Files root and exists. It
 * then stores the helper's hash and runs the Windows helper check before any sc command is issued.
 */
using System.Diagnostics;
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>Windows hizmetinin <c>sc</c> ile kaydı. Normal hak yetmez: <c>sc create</c>/<c>delete</c> yalnız yönetici.</summary>
public static class HizmetKurulum
{
    public static bool YoneticiMi()
    {
        using var kimlik = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(kimlik)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>Hizmet komutunu çalıştırır; çıktı/hata konsola döker, çıkış kodunu döndürür.</summary>
    public static int Calistir(KomutTuru tur)
    {
        if (!YoneticiMi())
        {
            Console.Error.WriteLine("Bu komut için yönetici hakkı gerekir. Komut istemini «Yönetici olarak çalıştır» ile açın.");
            // This code is returned before any command runs, whichever command was asked for.
            return 5;
        }

        switch (tur)
        {
            case KomutTuru.Kur:
            {
                // Güvenlik: yardımcı yalnız izinli köklerde (Program Files) olmalı ve özeti kuruluma sabitlenir.
                var hizmetYolu = Environment.ProcessPath ?? throw new InvalidOperationException();
                var yardimci = Path.Combine(Path.GetDirectoryName(hizmetYolu)!, "ZalraRix.Yardimci.exe");
                var (izinli, neden) = YardimciGuvenligi.YoluDogrula(yardimci, WindowsYardimciDenetcisi.VarsayilanKokler());
                if (!izinli)
                {
                    Console.Error.WriteLine($"Kurulum reddedildi: {neden} Hizmeti Program Files altına kurun.");
                    return 6;
                }
                if (!File.Exists(yardimci))
                {
                    Console.Error.WriteLine($"Kurulum reddedildi: {yardimci} bulunamadı.");
                    return 6;
                }
                // Kurulamadan önce o anki yardımcının özetini bu hizmete sabitle (bütünlük ölçütü).
                Yollar.VeriKlasoruHazirla();
                using (var akis = File.OpenRead(yardimci))
                    File.WriteAllText(Yollar.YardimciOzeti, YardimciGuvenligi.OzetHesapla(akis));
                try { new WindowsYardimciDenetcisi().Denetle(yardimci); }
                catch (YardimciDenetimHatasi hata)
                {
                    Console.Error.WriteLine($"Kurulum reddedildi: {hata.Message}");
                    return 7;
                }

                // The commands run in order, and the first non-zero exit code from sc.exe is
                // returned at once, leaving the remaining commands unrun.
                foreach (var argumanlar in KomutAyristirici.KurulumKomutlari(hizmetYolu))
                {
                    var kod = Sc(argumanlar);
                    if (kod != 0) return kod;
                }
                Console.WriteLine("Kuruldu (başlatılmadı). Gözetimsiz erişim, müşteri ayarlarında açıkça etkinleştirilene kadar kapalıdır.");
                return 0;
            }
            case KomutTuru.Kaldir:
                // The stop result is ignored so that delete still runs when the service is already
                // stopped; the code returned is the one from delete.
                Sc("stop", KomutAyristirici.HizmetAdi);
                return Sc("delete", KomutAyristirici.HizmetAdi);
            case KomutTuru.Baslat:
                return Sc("start", KomutAyristirici.HizmetAdi);
            case KomutTuru.Durdur:
                return Sc("stop", KomutAyristirici.HizmetAdi);
            default:
                return 1;
        }
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so it is quoted on its own rather than joined into
    /// one string; sc.exe output and errors are echoed to the console and its exit code is
    /// returned.
    /// </summary>
    private static int Sc(params string[] args)
    {
        var islem = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) islem.ArgumentList.Add(a);
        using var surec = Process.Start(islem)!;
        Console.Write(surec.StandardOutput.ReadToEnd());
        Console.Error.Write(surec.StandardError.ReadToEnd());
        surec.WaitForExit();
        return surec.ExitCode;
    }
}
