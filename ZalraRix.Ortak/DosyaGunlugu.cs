/*
 * Appends timestamped, level-tagged lines to one file per local day, masking values that look
 * secret before writing, and reads the newest lines back for sending. Write failures are swallowed
 * so that logging cannot stop the caller. Gunluk holds a shared default instance that can be
 * replaced.
 */
using System.Text.RegularExpressions;

namespace ZalraRix.Ortak;

/// <summary>
/// Her sürecin kendi günlük dosyasına yazdığı basit dosya günlüğü. Parola,
/// anahtar ve belirteç değerleri yazılmadan önce maskelenir.
/// </summary>
public sealed class DosyaGunlugu
{
    private readonly string _klasor;
    private readonly string _onek;
    private readonly object _kilit = new();

    public DosyaGunlugu(string klasor, string onek)
    {
        _klasor = klasor;
        _onek = onek;
    }

    public string Klasor { get { return _klasor; } }

    public string BugunDosyasi
    {
        // The yyyyMMdd stamp changes at local midnight, so a new file starts each day.
        get { return Path.Combine(_klasor, _onek + "-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
    }

    public static string Maskele(string s)
    {
        // Matching ignores case and keeps the key word with its = or : separator while swapping
        // out the value, so "parola = abc def" becomes "parola = *** def", and a quoted value is
        // replaced whole.
        return Regex.Replace(s ?? "",
            @"(?i)(parola|sifre|şifre|belirtec|belirteç|anahtar|jeton|jwt|token|password|secret)(\s*[=:]\s*)(""[^""]*""|\S+)",
            "$1$2***");
    }

    public void Bilgi(string m) { Yaz("BILGI", m); }
    public void Uyari(string m) { Yaz("UYARI", m); }
    public void Hata(string m, Exception e = null) { Yaz("HATA", e == null ? m : m + " " + e.GetType().Name + ": " + e.Message); }

    private void Yaz(string seviye, string m)
    {
        try
        {
            // The lock orders writes through this one instance only.
            lock (_kilit)
            {
                Directory.CreateDirectory(_klasor);
                File.AppendAllText(BugunDosyasi,
                    DateTime.Now.ToString("O") + " [" + seviye + "] " + Maskele(m) + Environment.NewLine);
            }
        }
        // Günlük yazılamazsa çağıran işlem etkilenmemeli.
        catch (Exception) { }
    }

    /// <summary>Son <paramref name="adet"/> satır — "logları gönder" için.</summary>
    public IReadOnlyList<string> SonSatirlar(int adet = 500)
    {
        try
        {
            if (!Directory.Exists(_klasor)) return Array.Empty<string>();
            // Names differ only by the yyyyMMdd stamp, so descending string order puts the newest
            // first. The newest three are then reversed to oldest-first so the lines stay in time
            // order.
            var dosyalar = Directory.GetFiles(_klasor, _onek + "-*.log")
                .OrderByDescending(x => x).Take(3).Reverse();
            var toplam = new List<string>();
            foreach (var d in dosyalar)
            {
                // Yazan süreç açık tutuyor; ReadAllText reddedilirdi.
                using var akim = new FileStream(d, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var okuyucu = new StreamReader(akim);
                string satir;
                while ((satir = okuyucu.ReadLine()) != null) toplam.Add(Maskele(satir));
            }
            // Keeps the tail: with 1200 lines and adet 500, GetRange(700, 500) returns the last
            // 500.
            return toplam.Count > adet ? toplam.GetRange(toplam.Count - adet, adet) : toplam;
        }
        // Başka bir süreç dosyayı anlık kilitleyebilir.
        catch (IOException) { return Array.Empty<string>(); }
    }
}

public static class Gunluk
{
    public static DosyaGunlugu Varsayilan { get; set; } =
        new DosyaGunlugu(Yollar.GunlukKlasoru, "istemci");
}
