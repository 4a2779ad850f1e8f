namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>
/// Komut satırı ayrıştırıcısı (saf) — giriş: <c>kur</c>|<c>kaldir</c>|<c>baslat</c>|<c>durdur</c>|<c>sas-durum</c>|<c>yardim</c>;
/// argüman yoksa hizmet olarak çalış; bilinmeyen ya da fazla argümanlı komut → Gecersiz.
/// Girişler büyük/küçük harf duyarsızdır ve önde <c>--</c>/<c>/</c> kabul edilir.
/// </summary>
public static class KomutAyristirici
{
    /// <summary>Windows hizmet (Service Control Manager) adı — kur/kaldır/baslat/durdur ve SAS durumunda kullanılır.</summary>
    public const string HizmetAdi = "ZalraRixHizmet";

    /// <summary>Yardım çıktısı.</summary>
    public const string Kullanim = "Kullanım: ZalraRix.Hizmet.exe kur|kaldir|baslat|durdur|sas-durum";

    /// <summary>Ham argümanları çözer; <see cref="KomutTuru.Gecersiz"/> geçersizlik nedeniyle döner.</summary>
    public static Komut Ayristir(string[] args)
    {
        if (args.Length == 0)
        {
            return new Komut(KomutTuru.Calistir);
        }

        // Any extra argument invalidates the whole call. The message lists only the arguments
        // after the first.
        if (args.Length > 1)
        {
            return new Komut(
                KomutTuru.Gecersiz,
                "Fazla argüman: " + string.Join(' ', args.Skip(1)));
        }

        // Trimming and invariant lowercasing make " KUR " and "/Kur" match "kur" and "/kur".
        var girdi = args[0].Trim().ToLowerInvariant();

        // The slash and dash forms differ by command. sas-durum has no slash form, and help also
        // accepts "-h" and "/?".
        return girdi switch
        {
            "kur" or "--kur" or "/kur" => new Komut(KomutTuru.Kur),
            "kaldir" or "kaldır" or "--kaldir" or "--kaldır" or "/kaldir" => new Komut(KomutTuru.Kaldir),
            "baslat" or "başlat" or "--baslat" or "--başlat" or "/baslat" => new Komut(KomutTuru.Baslat),
            "durdur" or "--durdur" or "/durdur" => new Komut(KomutTuru.Durdur),
            "sas-durum" or "--sas-durum" => new Komut(KomutTuru.SasDurum),
            "yardim" or "yardım" or "--help" or "-h" or "/?" => new Komut(KomutTuru.Yardim),
            _ => new Komut(KomutTuru.Gecersiz, "Bilinmeyen komut: " + girdi),
        };
    }

    /// <summary>
    /// <c>kur</c> için çağrılacak <c>sc.exe</c> argüman dizileri: hizmeti oluşturma, açıklama ve hata durumunda
    /// yeniden başlatma ayarları.
    /// </summary>
    public static IEnumerable<string[]> KurulumKomutlari(string exeYolu)
    {
        // The path is quoted so a path with spaces stays one executable. Each "key=" and its value
        // are separate arguments, as sc.exe expects.
        yield return
        [
            "create",
            HizmetAdi,
            "binPath=",
            "\"" + exeYolu + "\"",
            "start=",
            "delayed-auto",
            "DisplayName=",
            "ZalraRix Hizmeti",
        ];
        yield return
        [
            "description",
            HizmetAdi,
            "ZalraRix gözetimsiz erişim hizmeti (yalnız müşterinin açıkça etkinleştirmesiyle çalışır).",
        ];
        // The failure count resets after 86400 seconds, one day. Restarts come after 5 s, then 5
        // s, then 30 s; the last action repeats for later failures.
        yield return
        [
            "failure",
            HizmetAdi,
            "reset=",
            "86400",
            "actions=",
            "restart/5000/restart/5000/restart/30000",
        ];
        // Flag 1 applies the recovery actions also when the service stops with an error, not only
        // when it crashes.
        yield return ["failureflag", HizmetAdi, "1"];
    }
}
