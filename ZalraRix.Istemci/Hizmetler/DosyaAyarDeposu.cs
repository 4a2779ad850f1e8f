/*
 * Persists settings and a saved login as indented JSON files in one folder, by default a folder
 * under the roaming application-data directory. Loads tolerate a missing, unreadable or malformed
 * file by returning fresh defaults or null. Saves create the folder first and let write errors
 * propagate. The login's password reaches disk only as text protected by ParolaKoruyucu, and
 * loading reverses that.
 */
using System.IO;
using System.Text.Json;
using ZalraRix.Istemci.Sozlesmeler;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Ayarları AppData\ZalraRix\ayarlar.json dosyasında tutar.</summary>
public sealed class DosyaAyarDeposu : IAyarDeposu
{
    /// <summary>
    /// Defaults to the roaming AppData\ZalraRix folder; a caller may pass another folder so settings
    /// and login live elsewhere.
    /// </summary>
    private readonly string _klasor;
    private static readonly JsonSerializerOptions Secenek = new() { WriteIndented = true };

    public DosyaAyarDeposu(string? klasor = null)
    {
        _klasor = klasor ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZalraRix");
    }

    private string AyarYolu => Path.Combine(_klasor, "ayarlar.json");
    private string GirisYolu => Path.Combine(_klasor, "giris.json");

    public Ayarlar AyarlariYukle()
    {
        try
        {
            if (!File.Exists(AyarYolu)) return new Ayarlar();
            // A file holding the JSON literal null deserializes to null, so the fallback still
            // yields defaults.
            return JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(AyarYolu)) ?? new Ayarlar();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Only I/O and JSON errors are absorbed; UnauthorizedAccessException is not an
            // IOException, so access denial still propagates.
            return new Ayarlar();
        }
    }

    public void AyarlariKaydet(Ayarlar ayarlar)
    {
        Directory.CreateDirectory(_klasor);
        File.WriteAllText(AyarYolu, JsonSerializer.Serialize(ayarlar, Secenek));
    }

    public KayitliGiris? KayitliGirisYukle()
    {
        try
        {
            if (!File.Exists(GirisYolu)) return null;
            GirisDosyasi? d = JsonSerializer.Deserialize<GirisDosyasi>(File.ReadAllText(GirisYolu));
            // Coz gives null for an absent or unreadable protected password, so the login comes
            // back without a password instead of failing.
            return d is null ? null : new KayitliGiris(d.AnaKullanici, d.AltKullanici,
                ParolaKoruyucu.Coz(d.ParolaSifreli), d.Hatirla, d.OtoGiris);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public void KayitliGirisKaydet(KayitliGiris g)
    {
        Directory.CreateDirectory(_klasor);
        // The password is protected and stored only when Hatirla is set and it is non-empty. For
        // example, Hatirla false with password "x" writes null.
        string? sifreli = g.Hatirla && !string.IsNullOrEmpty(g.Parola) ? ParolaKoruyucu.Koru(g.Parola) : null;
        File.WriteAllText(GirisYolu, JsonSerializer.Serialize(
            new GirisDosyasi(g.AnaKullanici, g.AltKullanici, sifreli, g.Hatirla, g.OtoGiris), Secenek));
    }

    public void KayitliGirisSil()
    {
        // Deleting a file that is already gone raises nothing, and the folder itself is left in
        // place.
        if (File.Exists(GirisYolu)) File.Delete(GirisYolu);
    }

    /// <summary>
    /// On-disk shape of the login, which carries protected password text where KayitliGiris carries
    /// the plain password.
    /// </summary>
    private sealed record GirisDosyasi(string AnaKullanici, string AltKullanici,
        string? ParolaSifreli, bool Hatirla, bool OtoGiris);
}
