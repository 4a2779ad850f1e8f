using System.Security.Cryptography;
using System.Text;
using ZalraRix.Motor.Protokol;

namespace ZalraRix.Motor.Sifreleme;

/// <summary>
/// Host parolasının iki uçta doğrulanması. Parolanın kendisi yerine kanal anahtarlarına
/// bağlanmış HMAC yanıtı gider. <see cref="AzamiHata"/> yanlış yanıttan sonra doğrulama biter.
/// </summary>
public static class ParolaDogrulama
{
    /// <summary>Bağlantı başına izin verilen parola hatası.</summary>
    public const int AzamiHata = 5;

    /// <summary>Host parolası isteğinin alt tipi.</summary>
    public const byte AltParolaIstegi = 0x01;

    /// <summary>Oturum kodu isteğinin alt tipi.</summary>
    public const byte AltKodIstegi = 0x04;

    /// <summary>Oturum kodundan anahtar türetirken kullanılan PBKDF2 tur sayısı.</summary>
    public const int OturumKoduTuru = 100_000;

    /// <summary>Host: <paramref name="parola"/> null ise doğrulama gerekmediği bildirilir.</summary>
    public static async Task<bool> HostDogrulaAsync(
        GuvenliKanal k, HostParolasi? parola, CancellationToken iptal = default)
    {
        if (parola is null)
        {
            // Subtype 0x00 tells the viewer no check is needed; the viewer may still refuse it
            // when kodsuzKabul is false.
            await k.GonderAsync(CerceveTipi.Dogrulama, new byte[] { 0x00 }, iptal); // Gerekli değil
            return true;
        }
        return await HostDonguAsync(k, parola, AltParolaIstegi, iptal);
    }

    /// <summary>
    /// Host tarafında oturum koduyla doğrulama. Geçersiz (süresi dolmuş ya da tüketilmiş) kodda
    /// anahtar türetilmeden bağlantı kesilir; başarılı doğrulamada kod tüketilir.
    /// </summary>
    public static async Task<bool> HostKodluDogrulaAsync(
        GuvenliKanal k, OturumKodu kod, int tur = OturumKoduTuru, CancellationToken iptal = default)
    {
        if (!kod.Gecerli)
        {
            // The send is best effort: the peer may already be gone, and the answer is false
            // either way.
            try { await k.GonderAsync(CerceveTipi.Kes, Array.Empty<byte>(), iptal); }
            catch (Exception) { }
            return false;
        }
        // A fresh salt is drawn per attempt, so the code-derived key exists only for this
        // connection.
        var koddan = HostParolasi.Olustur(kod.Kod, tur);
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        // The loop is cut off when the code expires, even mid-exchange.
        sure.CancelAfter(kod.Kalan);
        bool sonuc;
        try { sonuc = await HostDonguAsync(k, koddan, AltKodIstegi, sure.Token); }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested) { return false; }
        // Tüketim = doğrulama başarısı; zaman aşımı/kesilen kanal/yanlış kod TÜKETMEZ.
        return sonuc && kod.Tuket();
    }

    private static async Task<bool> HostDonguAsync(
        GuvenliKanal k, HostParolasi parola, byte altTip, CancellationToken iptal)
    {
        var hata = 0;
        while (hata < AzamiHata)
        {
            // A new 32-byte nonce per attempt keeps an earlier response from being replayed for
            // the next one.
            var nonce = RandomNumberGenerator.GetBytes(32);
            await k.GonderAsync(CerceveTipi.Dogrulama, new VeriYazici()
                .B(altTip).Bayt(parola.Tuz).I32(parola.Tur).Bayt(nonce).Al(), iptal);

            var cevap = await k.AlAsync(iptal);
            if (cevap is null)
                return false;
            if (cevap.Value.Tip == CerceveTipi.Kes)
                return false; // viewer vazgeçti
            if (cevap.Value.Tip != CerceveTipi.Dogrulama)
                throw new ProtokolHatasi("Doğrulama çerçevesi bekleniyordu.");

            var okuyucu = new VeriOkuyucu(cevap.Value.Veri);
            // The reply must be subtype 0x02 followed by exactly the 32-byte HMAC-SHA256 output.
            if (okuyucu.B() != 0x02 || okuyucu.Kalan != 32)
                throw new ProtokolHatasi("Doğrulama yanıtı geçersiz.");
            var gelen = okuyucu.Kalani();
            // Önce etkin anahtar, sonra ek anahtarlar; karşılaştırma sabit zamanlıdır.
            var eslesti = CryptographicOperations.FixedTimeEquals(gelen, HostParolasi.Yanit(parola.Anahtar, nonce, k));
            foreach (var ek in parola.EkAnahtarlar)
                eslesti |= CryptographicOperations.FixedTimeEquals(gelen, HostParolasi.Yanit(ek, nonce, k));
            if (eslesti)
            {
                await k.GonderAsync(CerceveTipi.Dogrulama, new byte[] { 0x03, 0x01 }, iptal); // Tamam
                return true;
            }
            hata++;
            await k.GonderAsync(CerceveTipi.Dogrulama,
                new byte[] { 0x03, (byte)(hata >= AzamiHata ? 0x02 : 0x00) }, iptal); // Red [+EnFazla]
        }
        return false;
    }

    /// <summary>
    /// Viewer tarafı. <paramref name="parolaIste"/>: deneme numarasını alır, parolayı (veya null = iptal)
    /// döndürür. Host doğrulama istemezse bağlantı kabul edilir.
    /// </summary>
    public static Task<DogrulamaSonucu> ViewerDogrulaAsync(
        GuvenliKanal k, Func<int, Task<string?>> parolaIste, CancellationToken iptal = default) =>
        ViewerDogrulaAsync(k, i => parolaIste(i.Deneme), kodsuzKabul: true, iptal);

    /// <summary>Viewer tarafı. <paramref name="kodsuzKabul"/> false ise doğrulama istemeyen host reddedilir.</summary>
    public static async Task<DogrulamaSonucu> ViewerDogrulaAsync(
        GuvenliKanal k, Func<DogrulamaIstegi, Task<string?>> iste, bool kodsuzKabul,
        CancellationToken iptal = default)
    {
        var deneme = 0;
        while (true)
        {
            var cerceve = await k.AlAsync(iptal) ?? throw new ProtokolHatasi("Doğrulama sırasında kanal kapandı.");
            if (cerceve.Tip != CerceveTipi.Dogrulama)
                throw new ProtokolHatasi("Doğrulama çerçevesi bekleniyordu.");

            var okuyucu = new VeriOkuyucu(cerceve.Veri);
            var altTip = okuyucu.B();
            switch (altTip)
            {
                case 0x00: // Doğrulama gerekli değil
                    if (!kodsuzKabul)
                    {
                        await k.GonderAsync(CerceveTipi.Kes, Array.Empty<byte>(), iptal);
                        return DogrulamaSonucu.KodsuzReddedildi;
                    }
                    return DogrulamaSonucu.Basarili;
                case AltParolaIstegi:
                case AltKodIstegi:
                    // Field order must match the host's writer: subtype, 16-byte salt, I32 rounds,
                    // 32-byte nonce.
                    var tuz = okuyucu.Bayt(16);
                    var tur = okuyucu.I32();
                    var nonce = okuyucu.Bayt(32);
                    // The rounds count comes from the peer; bounding it keeps a host from forcing
                    // a trivial or enormous PBKDF2 run.
                    if (tur is < 1_000 or > 10_000_000)
                        throw new ProtokolHatasi("Geçersiz PBKDF2 tur sayısı.");
                    deneme++;
                    var kodMu = altTip == AltKodIstegi;
                    var girdi = await iste(new DogrulamaIstegi(deneme, kodMu));
                    if (kodMu)
                        girdi = OturumKodu.Normallestir(girdi); // yalnız rakam: "4829 6137"/"4829-6137" kabul
                    // A null, empty or all-non-digit entry is treated as the user cancelling.
                    if (string.IsNullOrEmpty(girdi))
                    {
                        await k.GonderAsync(CerceveTipi.Kes, Array.Empty<byte>(), iptal); // İptal
                        return DogrulamaSonucu.Iptal;
                    }
                    var anahtar = HostParolasi.Turet(girdi, tuz, tur);
                    await k.GonderAsync(CerceveTipi.Dogrulama,
                        new VeriYazici().B(0x02).Bayt(HostParolasi.Yanit(anahtar, nonce, k)).Al(), iptal);
                    continue; // Tamam/Red cevabı bekle

                case 0x03:
                    var sonuc = okuyucu.B();
                    switch (sonuc)
                    {
                        case 0x01: return DogrulamaSonucu.Basarili;
                        case 0x02: return DogrulamaSonucu.Reddedildi; // 0x00 = sadece Red (devam)
                    }
                    // Result 0x00 (or any other) means rejected with retries left; the loop waits
                    // for the next request.
                    continue;
            }
            throw new ProtokolHatasi("Bilinmeyen doğrulama alt tipi.");
        }
    }
}
