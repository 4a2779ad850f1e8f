using System.Security.Cryptography;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.Sahte;

/// <summary>
/// <see cref="IBaglantiYoneticisi"/>'nin geliştirme/test amaçlı sahte uygulaması:
/// gerçek motorun (ve sunucunun) hazır olmasını beklemeden arayüz akışı çalışsın
/// diye. Bağlantıyı gerçekten kurmaz; yalnızca isteğe bağlı gecikmeyi simüle eder.
/// </summary>
public sealed class SahteBaglantiYoneticisi : IBaglantiYoneticisi
{
    private readonly int _gecikmeMs;
    /// <summary>
    /// Set at construction so Bekleme has a password before any refresh.
    /// </summary>
    private string _parola = Uret();

    public SahteBaglantiYoneticisi(int gecikmeMs = 0) => _gecikmeMs = gecikmeMs;

    /// <summary>Arayüzün göstereceği sabit ID + rastgele geçici parola.</summary>
    public BeklemeBilgisi Bekleme => new("482931076", _parola);

    /// <summary>Test/geliştirme: belirlenen kalıcı parola yalnızca bellekte tutulur.</summary>
    public string? KaliciParola { get; private set; }

    public event EventHandler<GelenBaglantiOlayi> GelenBaglanti;

    /// <summary>Sahte uygulamada hiç tetiklenmez.</summary>
    public event EventHandler BeklemeDegisti { add { } remove { } }

    /// <summary>Sunucu bağlantısı yok; hemen tamamlanır.</summary>
    public Task BaslatAsync() => Task.CompletedTask;

    /// <summary>Kalıcı parola belirlenmiş mi?</summary>
    public bool KaliciParolaVar => KaliciParola != null;

    // ---------- Sınama (Test) desteği ----------
    public bool Gozetimsiz { get; private set; }
    public int BaglanSayisi { get; private set; }
    public string? SonId { get; private set; }
    public string? SonParola { get; private set; }
    public void GozetimsizUygula(bool acik) => Gozetimsiz = acik;

    /// <summary>Sınama: verilen teknisyen adıyla GelenBaglanti olayını fırlatır.</summary>
    public void GelenBaglantiBenzet(string teknisyen) =>
        GelenBaglanti?.Invoke(this, new GelenBaglantiOlayi(teknisyen, "alt:" + teknisyen, DateTime.Now, BaglantiModu.Bakim));

    private static string Uret()
    {
        // The upper bound is exclusive, so the password is always six digits (100000–999999).
        return RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    }


    public async Task<string> GeciciParolaYenileAsync(CancellationToken iptal = default)
    {
        if (_gecikmeMs > 0)
        {
            // If cancelled, this throws before any counter or stored value changes, so cancelled
            // calls are not recorded.
            await Task.Delay(_gecikmeMs, iptal);
        }

        // Bekleme reads _parola on each access, so the new password shows at once. BeklemeDegisti
        // is never raised, so no listener is told.
        return _parola = Uret();
    }

    public async Task<BaglantiSonucu> BaglanAsync(string id, string parola, BaglantiModu mod, CancellationToken iptal = default)
    {
        if (_gecikmeMs > 0)
        {
            await Task.Delay(_gecikmeMs, iptal);
        }

        // Recorded before validation, so tests also see calls that are rejected.
        BaglanSayisi++;
        SonId = id;
        SonParola = parola;
        // The length and self-connection checks apply to this cleaned value, not to the raw input.
        var temiz = IdBicimi.Rakamlar(id);
        if (temiz.Length != IdBicimi.Hane)
        {
            return new BaglantiSonucu(false, "ID 9 haneli olmalıdır.");
        }

        if (temiz == Bekleme.Id)
        {
            return new BaglantiSonucu(false, "Kendi cihazınıza bağlanamazsınız.");
        }

        return new BaglantiSonucu(true, "Sahte bağlantı (motor bağlı değil).");
    }

    /// <summary>
    /// Takes the same path as a Bakim connection, so it is counted and validated the same way.
    /// </summary>
    public Task<BaglantiSonucu> DosyaAktarAsync(string id, string parola, CancellationToken iptal = default) =>
        BaglanAsync(id, parola, BaglantiModu.Bakim, iptal);

    /// <summary>Kalıcı parolayı bellekte günceller ve hemen tamamlanır.</summary>
    public Task KaliciParolaBelirleAsync(string parola, CancellationToken iptal = default)
    {
        KaliciParola = parola;
        return Task.CompletedTask;
    }
}
