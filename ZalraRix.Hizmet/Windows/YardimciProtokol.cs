using System.Text;
using System.Text.Json;
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Ortak;

namespace ZalraRix.Hizmet.Windows;

/// <summary>Yardımcıya iletilen yapılandırma: sunucu adresi ve kalıcı parola kaydı.</summary>
public sealed record YardimciYapilandirma(string Sunucu, KaliciParolaKaydi? KaliciParola);

public sealed record YardimciOturum(
    string OturumId, string Belirtec, string? Teknisyen, string? Firma);

public static class YardimciIletisi
{
    /// <summary>
    /// Wire form is the command, one space, then Base64 of UTF-8 JSON. Base64 keeps the payload
    /// free of spaces and newlines, so it stays on one line and Ayir splits at the right place. For
    /// example, Kodla("X", 1) gives "X MQ==".
    /// </summary>
    public static string Kodla<T>(string komut, T deger)
        => komut + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(deger)));

    public static (string Komut, string Arg) Ayir(string satir)
    {
        var i = satir.IndexOf(' ');
        // Splits only at the first space. A line with no space yields an empty argument, so
        // "HAZIR" gives ("HAZIR", "").
        return i < 0 ? (satir, "") : (satir[..i], satir[(i + 1)..]);
    }

    public static T? Coz<T>(string arguman)
    {
        // Bad Base64 or bad JSON returns default instead of throwing. A JSON null also yields
        // default.
        try { return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(Convert.FromBase64String(arguman))); }
        catch (Exception ex) when (ex is JsonException or FormatException) { return default; }
    }
}

/// <summary>Hizmet ile kullanıcı oturumundaki yardımcı arasındaki boru köprüsü: etkin boru adı
/// değiştikçe sunucuyu yeniden kurar, yapılandırmayı iletir ve gösterge onaylarını bekler.</summary>
public sealed class YardimciKoprusu
{
    private readonly OturumYoneticisi _oturumYoneticisi;
    private readonly IOturumSaglayici _oturumSaglayici;
    private readonly ISaglikGunlugu _gunluk;

    private readonly Func<HizmetHostYapilandirmasi?> _yapilandirma;
    /// <summary>
    /// Written by server loop threads and read by senders without a lock. Null means no channel is
    /// open.
    /// </summary>
    private volatile Func<string, Task>? _gonder;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<string>> _onaylar = new();

    public YardimciKoprusu(OturumYoneticisi oturum, IOturumSaglayici saglayici, ISaglikGunlugu gunluk,
        Func<HizmetHostYapilandirmasi?> yapilandirma)
    {
        _oturumYoneticisi = oturum; _oturumSaglayici = saglayici; _gunluk = gunluk; _yapilandirma = yapilandirma;
    }

    /// <summary>Kanal kurulmuş mu (enjekte gösterge sağlayıcı için kapı).</summary>
    public bool Hazir => _gonder is not null;

    /// <summary>Test dikişi: kanalı doğrudan bağla.</summary>
    internal void GonderBagla(Func<string, Task> g) => _gonder = g;

    /// <summary>Yardımcı bir oturumun bittiğini (<c>BITTI</c>) bildirdiğinde oturum id ile tetiklenir.</summary>
    public event Action<string>? OturumBitti;

    /// <summary>Test/yaşam: bir satır iletir ve GOSTERGE-TAMAM cevabını bekler.</summary>
    public string? GonderVeBekle(string satir, TimeSpan sure)
    {
        var g = _gonder;
        if (g is null) return null;
        var parcalar = YardimciIletisi.Ayir(satir);
        // The first word after the command is the key the GOSTERGE-TAMAM reply must carry. If it
        // is empty, null is returned before anything is sent.
        var oturum = YardimciIletisi.Ayir(parcalar.Arg).Komut; // oturum id
        if (oturum.Length == 0) return null;
        // Onay kaydını GÖNDERMEDEN ÖNCE kur: hızlı bir yardımcı gönderim tamamlanmadan
        // cevap verebilir (aksi takdirde cevap sessizce düşer).
        var kaynak = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // One waiter per id. A later call with the same id replaces this entry, and only this
        // call's own entry is removed at the end.
        _onaylar[oturum] = kaynak;
        try
        {
            // Gönderim ve onay bekleme zaman aşımlı.
            if (!g(satir).Wait(sure)) return null;
            return kaynak.Task.Wait(sure) ? kaynak.Task.Result : null;
        }
        catch (Exception ex)
        {
            _gunluk.Hata("Yardımcıya gösterge isteği iletilemedi", ex);
            return null;
        }
        finally { _onaylar.TryRemove(new KeyValuePair<string, TaskCompletionSource<string>>(oturum, kaynak)); }
    }

    /// <summary>Gösterge onaylanmadığında host bağlantı kararına göre bunu çağırır.</summary>
    public void BaglantiyiKes(BaglantiIstegi istek, string neden)
    {
        // KES gets at most 2 seconds. A timeout is ignored and a failure is only logged; the
        // session is stopped either way.
        try { _gonder?.Invoke("KES " + istek.OturumId).Wait(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { _gunluk.Hata("KES iletilemedi", ex); }
        _gunluk.Uyari("Bağlantı kesiliyor: oturum=" + istek.OturumId + " neden=" + neden);
        _oturumYoneticisi.Durdur(neden);
    }

    internal string? SatirIsle(string satir)
    {
        var (komut, arg) = YardimciIletisi.Ayir(satir);
        switch (komut)
        {
            case "HAZIR":
                _gunluk.Bilgi("Yardımcı: " + DosyaGunlugu.Maskele(satir));
                break;
            case "BITTI":
                _gunluk.Bilgi("Yardımcı: " + DosyaGunlugu.Maskele(satir));
                // arg = oturum id
                try { OturumBitti?.Invoke(arg.Trim()); } catch (Exception) { }
                break;
            case "GOSTERGE-TAMAM":
                // Replies with no waiting entry, such as late or unknown ids, are dropped.
                if (_onaylar.TryGetValue(arg.Trim(), out var k))
                    k.TrySetResult("GOSTERGE-TAMAM " + arg.Trim());
                break;
        }
        return null; // cevabı iletim başına düşer; buradan yansıtmak yazar-yarışı yaratırdı
    }

    /// <summary>Boru dağıtıcı + iletim anahtarı döngüsü.</summary>
    public async Task CalistirAsync(CancellationToken iptal)
    {
        string? mevcut = null;
        CancellationTokenSource? kok = null;
        using var zamanlayici = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await zamanlayici.WaitForNextTickAsync(iptal))
            {
                var ad = _oturumYoneticisi.AktifBoruAdi;
                if (ad != mevcut)
                {
                    // On a name change, the old server loop is cancelled and the channel closed
                    // before a new one starts. A null name or missing token leaves no server
                    // running.
                    kok?.Cancel();
                    kok?.Dispose();
                    kok = null;
                    _gonder = null;
                    mevcut = ad;
                    if (ad is not null && _oturumYoneticisi.AktifBelirtec is { } belirtec)
                    {
                        kok = CancellationTokenSource.CreateLinkedTokenSource(iptal);
                        var jeton = kok.Token;
                        // The user SID is read once here, and it fixes this server's ACL until the
                        // pipe name changes.
                        _ = Task.Run(() => SunucuDongusu(ad, belirtec, _oturumSaglayici.EtkinOturum()?.KullaniciSid, jeton));
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { kok?.Cancel(); _gonder = null; }
    }

    private async Task SunucuDongusu(string ad, string belirtec, string? sid, CancellationToken iptal)
    {
        while (!iptal.IsCancellationRequested)
        {
            try
            {
                var sunucu = new BoruSunucu(ad, belirtec, sid, _gunluk);
                await sunucu.CalistirAsync(SatirIsle, iptal, async gonder =>
                {
                    var yapilandirma = _yapilandirma();
                    if (yapilandirma?.KaliciParola is null)
                    {
                        // Kalıcı parola yoksa yapılandırma iletilmez ve kanal açılmaz.
                        _gunluk.Uyari("Hizmet yapılandırması/kalıcı parola yok; yardımcı oturum kabul etmez.");
                        return;
                    }
                    await gonder(YardimciIletisi.Kodla("YAPILANDIRMA",
                        new YardimciYapilandirma(yapilandirma.Kimlik.Sunucu, yapilandirma.KaliciParola)));
                    // The channel is published only after YAPILANDIRMA is sent, so OturumBaslat
                    // and GonderVeBekle cannot reach a helper that lacks its configuration.
                    _gonder = gonder; // bağlantı kuruldu: iletim kanalı aç
                });
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _gunluk.Hata("Yardımcı borusu", ex); }
            // The channel is cleared after every connection ends. The 1-second pause keeps
            // repeated failures from spinning.
            _gonder = null;
            try { await Task.Delay(1000, iptal); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Yardımcıya <c>OTURUM</c> satırı iletir; kanal yoksa false döner.</summary>
    public bool OturumBaslat(YardimciOturum o)
    {
        var g = _gonder;
        if (g is null) return false;
        // Blocks the caller until the line has been written.
        try { g(YardimciIletisi.Kodla("OTURUM", o)).GetAwaiter().GetResult(); return true; }
        catch (Exception ex) { _gunluk.Hata("Yardımcıya oturum iletilemedi", ex); return false; }
    }
}
