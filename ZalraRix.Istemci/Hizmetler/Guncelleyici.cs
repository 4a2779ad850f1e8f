using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>
/// Sunucudaki en yeni sürümü bu sürümle karşılaştırır; yenisi varsa kurulum dosyasını hazır
/// klasörüne indirir ve SHA-256 özetini denetler.
/// </summary>
public sealed class Guncelleyici
{
    /// <summary>Denetimin sonucu: güncelleme var mı, kullanıcıya gösterilecek ileti ve sürüm bilgisi.</summary>
    public sealed record Sonuc(bool Var, string Mesaj, SurumBilgisi? Bilgi);

    private readonly Func<CancellationToken, Task<SurumBilgisi>> _surumGetir;
    private readonly HttpClient _http;
    private readonly string _hazirKlasor;
    private readonly string _mevcutSurum;
    private readonly string _taban;
    private readonly DosyaGunlugu _gunluk;

    public Guncelleyici(Func<CancellationToken, Task<SurumBilgisi>> surumGetir, HttpClient http,
        string hazirKlasor, string mevcutSurum, string taban, DosyaGunlugu gunluk)
    {
        _surumGetir = surumGetir; _http = http; _hazirKlasor = hazirKlasor;
        _mevcutSurum = mevcutSurum; _taban = taban; _gunluk = gunluk;
    }

    public async Task<Sonuc> KontrolAsync(CancellationToken iptal = default)
    {
        SurumBilgisi bilgi;
        try { bilgi = await _surumGetir(iptal); }
        catch (Exception e) when (e is SunucuHatasi or HttpRequestException or TaskCanceledException)
        {
            _gunluk.Uyari("Sürüm bilgisi alınamadı: " + e.Message);
            return new Sonuc(false, "Sürüm bilgisi alınamadı: " + e.Message, null);
        }
        // Versions compare as numbers (1.0.10 is newer than 1.0.9); an unreadable version never
        // counts as newer.
        if (!Version.TryParse(bilgi.Surum, out var yeni) || !Version.TryParse(_mevcutSurum, out var mevcut)
            || yeni <= mevcut)
            return new Sonuc(false, $"ZalraRix güncel (sürüm {_mevcutSurum}).", null);
        return new Sonuc(true, $"Yeni sürüm var: {bilgi.Surum} (kurulu: {_mevcutSurum}).", bilgi);
    }

    /// <summary>
    /// Kurulum dosyasını indirir ve özetini denetler; özet tutmazsa dosyayı siler ve hata atar.
    /// Göreli indirme adresi sunucu tabanına göre çözülür.
    /// </summary>
    public async Task<string> IndirDogrulaAsync(SurumBilgisi bilgi, CancellationToken iptal = default)
    {
        var adres = new Uri(new Uri(_taban.TrimEnd('/') + "/"), bilgi.IndirmeAdresi);
        Directory.CreateDirectory(_hazirKlasor);
        var yol = Path.Combine(_hazirKlasor, Path.GetFileName(adres.LocalPath));
        using (var yanit = await _http.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead, iptal))
        {
            yanit.EnsureSuccessStatusCode();
            await using var dosya = File.Create(yol);
            await yanit.Content.CopyToAsync(dosya, iptal);
        }
        string ozet;
        await using (var okunan = File.OpenRead(yol))
            ozet = Convert.ToHexString(await SHA256.HashDataAsync(okunan, iptal));
        if (!string.Equals(ozet, bilgi.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(yol);
            throw new InvalidOperationException("İndirilen dosyanın SHA-256 özeti tutmuyor; güncelleme uygulanmadı.");
        }
        _gunluk.Bilgi($"Güncelleme indirildi ve doğrulandı: {bilgi.Surum}");
        return yol;
    }

    /// <summary>Doğrulanmış kurulum dosyasını görünür olarak başlatır.</summary>
    public static void Calistir(string yol) =>
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
}
