using ZalraRix.Istemci.Sozlesmeler;

namespace ZalraRix.Istemci.Sahte;

/// <summary>
/// Sunucu olmadan sürekli destek kipini denemek için sahte uygulama. Kurulum ve
/// kapatma başarıyla tamamlanır; son kaydedildiği kalıcı parolayı sınamalar için
/// açıkta tutar. Hata üreten bir sürüm, arızalı kurulumun davranışını taklit eder.
/// </summary>
public sealed class SahteSurekliDestekSunucusu : ISurekliDestekSunucusu
{
    /// <summary>Kurulumda üretilecek hata; boşken akış başarıyla sürer.</summary>
    public string? KurHatasi { get; set; }

    /// <summary>Kapatmada üretilecek hata; boşken akış başarıyla sürer.</summary>
    public string? KapatHatasi { get; set; }

    /// <summary>Son kaydedilen kalıcı parola; kapatmadan sonra boştur.</summary>
    public string? KayitliParola { get; private set; }

    /// <summary>Kurulum denemesi sayısı.</summary>
    public int KurSayisi { get; private set; }

    /// <summary>Kapatma denemesi sayısı.</summary>
    public int KapatSayisi { get; private set; }

    /// <inheritdoc />
    public Task KurAsync(string? kaliciParola, CancellationToken iptal = default)
    {
        // Attempts are counted before the failure check, so failed setups are counted too.
        KurSayisi++;
        if (KurHatasi is not null)
        {
            throw new InvalidOperationException(KurHatasi);
        }

        // A null password is stored as given, overwriting any earlier one.
        KayitliParola = kaliciParola;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task KapatAsync(CancellationToken iptal = default)
    {
        // Failed closes are counted as well; on failure the stored password stays.
        KapatSayisi++;
        if (KapatHatasi is not null)
        {
            throw new InvalidOperationException(KapatHatasi);
        }

        KayitliParola = null;
        return Task.CompletedTask;
    }
}
