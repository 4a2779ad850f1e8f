using System.Security.Cryptography;
using System.Text;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

namespace ZalraRix.Istemci.Gercek;

/// <summary>
/// Kurulumda (<c>--kurulum-kayit &lt;anahtar&gt;</c>) cihazı kurulum anahtarıyla sunucuya kaydeder
/// ve dönen kimliği cihaz deposuna yazar.
/// </summary>
public static class CihazKayitci
{
    /// <summary>Bu yapının sürümü (ör. "1.0.0").</summary>
    public static string Surum { get; } =
        typeof(CihazKayitci).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Çıkış kodu: 0 kaydedildi, 3 sunucu reddetti (ör. anahtar geçersiz), 4 sunucuya ulaşılamadı
    /// ya da kimlik kaydedilemedi.
    /// </summary>
    public static async Task<int> KurulumKayitAsync(string kurulumAnahtari, string sunucuAdresi,
        CihazDeposu depo, DosyaGunlugu gunluk)
    {
        try
        {
            using var api = new SunucuIstemcisi(new SunucuAyari(sunucuAdresi));
            // A device registered before sends its key, so the server sees it is the same device.
            var sonuc = await api.KayitOlAsync(new KayitIstegi(kurulumAnahtari, Environment.MachineName,
                ParmakIzi(), Surum, depo.Yukle()?.CihazAnahtari));
            depo.Kaydet(new CihazKimligi(sonuc.Id, sonuc.CihazAnahtari, sunucuAdresi));
            gunluk.Bilgi($"Kurulum kaydı tamam: id={sonuc.Id} eşleşmiş={sonuc.Eslesmis}");
            return 0;
        }
        catch (SunucuHatasi e)
        {
            gunluk.Hata("Kurulum kaydı reddedildi: " + SunucuHatalari.Metin(e));
            return 3;
        }
        catch (Exception e)
        {
            gunluk.Hata("Kurulum kaydı yapılamadı", e);
            return 4;
        }
    }

    /// <summary>Makineye özgü, açık bilgi taşımayan iz: makine ve etki alanı adının SHA-256'sı.</summary>
    internal static string ParmakIzi() => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserDomainName)));
}
