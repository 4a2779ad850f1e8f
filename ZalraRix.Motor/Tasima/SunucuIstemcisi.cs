using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalraRix.Motor.Tasima;

/// <summary>Sunucudaki en yeni sürüm: güncelleyicinin indirip SHA-256 ile denetleyeceği dosya.</summary>
public sealed record SurumBilgisi(string Surum, string IndirmeAdresi, string Sha256);

/// <summary>
/// Sunucunun REST arabirimi (<c>{taban}/api/...</c>): giriş, adres defteri, bağlanma, cihaz kaydı,
/// sürekli destek, oturum özeti ve sürüm. Girişte alınan jeton sonraki çağrılara eklenir.
/// 2xx dışındaki yanıt gövdesiyle birlikte <see cref="SunucuHatasi"/> olarak atılır.
/// </summary>
public sealed class SunucuIstemcisi : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The anonymous bodies below
    /// therefore go out with their property names as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SunucuAyari _ayar;
    private readonly HttpClient _http;
    /// <summary>
    /// Only a client created here is disposed; one passed in stays with its owner.
    /// </summary>
    private readonly bool _httpBizim;
    /// <summary>
    /// Set only by GirisYapAsync. While it is null, requests carry no Authorization header.
    /// </summary>
    private string? _jeton;

    /// <param name="http">Kullanılacak istemci; null ise kendi istemcisini kurar ve kapatır.</param>
    public SunucuIstemcisi(SunucuAyari ayar, HttpClient? http = null)
    {
        _ayar = ayar;
        _httpBizim = http is null;
        _http = http ?? new HttpClient();
    }

    public async Task<GirisSonucu> GirisYapAsync(string anaKullanici, string altKullanici, string parola,
        CancellationToken iptal = default)
    {
        var s = await GonderAsync<GirisSonucu>(HttpMethod.Post, "giris",
            new { anaKullanici, altKullanici, parola }, iptal).ConfigureAwait(false);
        // A failed login throws before this line, so the previous token stays in use.
        _jeton = s.Jeton;
        return s;
    }

    public Task<AdresDefteri> AdresDefteriGetirAsync(CancellationToken iptal = default)
        => GonderAsync<AdresDefteri>(HttpMethod.Get, "adres-defteri", null, iptal);

    public Task<AdresGrubu> AdresGrubuEkleAsync(string ad, int sira, CancellationToken iptal = default)
        => GonderAsync<AdresGrubu>(HttpMethod.Post, "adres-defteri/gruplar", new { ad, sira }, iptal);

    public Task<AdresKaydi> AdresKaydiEkleAsync(AdresKaydiGirdisi girdi, CancellationToken iptal = default)
        => GonderAsync<AdresKaydi>(HttpMethod.Post, "adres-defteri/kayitlar", girdi, iptal);

    public Task<AdresKaydi> AdresKaydiGuncelleAsync(long kayitId, AdresKaydiGirdisi girdi, CancellationToken iptal = default)
        => GonderAsync<AdresKaydi>(HttpMethod.Put, "adres-defteri/kayitlar/" + kayitId, girdi, iptal);

    public Task AdresKaydiSilAsync(long kayitId, CancellationToken iptal = default)
        => GonderAsync(HttpMethod.Delete, "adres-defteri/kayitlar/" + kayitId, null, iptal);

    /// <summary>Host kabul edene dek bekler; red, zaman aşımı ya da çevrimdışı cihaz hata kodudur.</summary>
    public Task<BaglanSonucu> BaglanAsync(string hedefId, CancellationToken iptal = default, long? adresKaydiId = null)
        => GonderAsync<BaglanSonucu>(HttpMethod.Post, "baglan", new { hedefId, adresKaydiId }, iptal);

    public Task<List<LisansCihaziYaniti>> LisansCihazlariAsync(string lisansKodu, CancellationToken iptal = default)
        => GonderAsync<List<LisansCihaziYaniti>>(HttpMethod.Post, "lisans/cihazlar", new { lisansKodu }, iptal);

    public Task<LisansBaglantiYaniti> LisansBaglantiBilgisiAsync(string lisansKodu, string cihazId,
        CancellationToken iptal = default)
        => GonderAsync<LisansBaglantiYaniti>(HttpMethod.Post, "lisans/baglanti", new { lisansKodu, cihazId }, iptal);

    public Task OzetGonderAsync(string oturumId, int dosyaSayisi, long dosyaBayt, long sureSaniye,
        CancellationToken iptal = default)
        => GonderAsync(HttpMethod.Post, "oturum-ozeti", new { oturumId, dosyaSayisi, dosyaBayt, sureSaniye }, iptal);

    /// <summary>Cihazın kendi kimliğiyle (jeton değil) sürekli desteği açar.</summary>
    public Task SurekliDestekKurAsync(string id, string cihazAnahtari, string? kaliciParola, CancellationToken iptal = default)
        => GonderAsync(HttpMethod.Post, "surekli-destek/kur", new { id, cihazAnahtari, kaliciParola }, iptal);

    public Task SurekliDestekKapatAsync(string id, string cihazAnahtari, CancellationToken iptal = default)
        => GonderAsync(HttpMethod.Post, "surekli-destek/kapat", new { id, cihazAnahtari }, iptal);

    public Task<SurumBilgisi> SurumGetirAsync(CancellationToken iptal = default)
        => GonderAsync<SurumBilgisi>(HttpMethod.Get, "surum", null, iptal);

    /// <summary>Cihazı kaydeder: yeni kimlik ve cihaz anahtarı; kurulum anahtarıyla müşteriye bağlanır.</summary>
    public Task<KayitSonucu> KayitOlAsync(KayitIstegi istek, CancellationToken iptal = default)
        => GonderAsync<KayitSonucu>(HttpMethod.Post, "cihaz/kayit", istek, iptal);

    private async Task<T> GonderAsync<T>(HttpMethod yontem, string yol, object? govde, CancellationToken iptal)
    {
        using var yanit = await IstekAsync(yontem, yol, govde, iptal).ConfigureAwait(false);
        // A JSON "null" body yields null despite the non-null T.
        return (await yanit.Content.ReadFromJsonAsync<T>(Json, iptal).ConfigureAwait(false))!;
    }

    private async Task GonderAsync(HttpMethod yontem, string yol, object? govde, CancellationToken iptal)
    {
        // Only the status matters here; the body is discarded unread.
        using var yanit = await IstekAsync(yontem, yol, govde, iptal).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> IstekAsync(HttpMethod yontem, string yol, object? govde, CancellationToken iptal)
    {
        // The request is disposed once SendAsync returns. The response does not depend on it.
        using var istek = new HttpRequestMessage(yontem, _ayar.ApiUri(yol));
        // The runtime type is passed so that an anonymous object, typed here as object, serializes
        // its own properties.
        if (govde is not null) istek.Content = JsonContent.Create(govde, govde.GetType(), options: Json);
        if (_jeton is not null) istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jeton);
        var yanit = await _http.SendAsync(istek, iptal).ConfigureAwait(false);
        if (yanit.IsSuccessStatusCode) return yanit;
        // On failure the response is read and disposed here. On success the caller receives it and
        // disposes it.
        using (yanit)
        {
            var metin = await yanit.Content.ReadAsStringAsync(iptal).ConfigureAwait(false);
            // The status code is kept as a number for the caller and is also repeated in the
            // message along with the body.
            throw new SunucuHatasi((int)yanit.StatusCode, $"Sunucu {(int)yanit.StatusCode} döndü: {metin}");
        }
    }

    public void Dispose()
    {
        if (_httpBizim) _http.Dispose();
    }
}
