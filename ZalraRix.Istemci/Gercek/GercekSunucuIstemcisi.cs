/*
 * Wraps a server client behind the `ISunucuIstemcisi` contract for login, logout, the address
 * book, license data, session requests and session summaries. A factory builds the
 * `SunucuIstemcisi`, and a fresh one replaces the old one on logout or address change, which drops
 * the session. `CihazlariGetirAsync` fetches the whole address book and rebuilds the cached maps
 * and the license limit; add, update, delete, license and session calls read those caches and
 * refill them when they are empty. An optional timer re-fetches the book and raises
 * `CevrimiciDegisti` for changed or new devices. Server and network errors become Turkish texts:
 * login returns them in its result, and most other calls throw `InvalidOperationException`.
 */
using System.Net.Http;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

using GirisSonucu = ZalraRix.Istemci.Sozlesmeler.GirisSonucu;

namespace ZalraRix.Istemci.Gercek;

/// <summary>
/// <see cref="ISunucuIstemcisi"/>'nin gerçek sunucuya bağlanan gövdesi.
///
/// Oturum, adres defteri ve lisans değerleri sunucudan alınır; sunucu ve ağ
/// hataları Türkçe kullanıcı iletilerine çevrilir.
/// </summary>
public sealed class GercekSunucuIstemcisi : ISunucuIstemcisi, IDisposable
{
    /// <summary>
    /// Called once in the constructor and again each time the client is replaced on logout or
    /// address change.
    /// </summary>
    private readonly Func<SunucuIstemcisi> _uret;
    private readonly DosyaGunlugu _gunluk;
    /// <summary>
    /// Stays null when polling is turned off with `TimeSpan.Zero`; it is kept so `Dispose` can stop
    /// the ticks.
    /// </summary>
    private readonly Timer? _yoklama;
    /// <summary>
    /// Replaced, after the old one is disposed, by `AdresiYenile` and `CikisYapAsync`, so `Api` can
    /// return a different instance after those calls.
    /// </summary>
    private SunucuIstemcisi _api;

    /// <summary>Adres kaydı kimliğini (cihaz numarası) sunucudaki kayıt idsine eşler.</summary>
    private Dictionary<string, long> _kayitIdleri = new();

    /// <summary>Öbek idlerini öbek adlarına eşler.</summary>
    private Dictionary<long, string> _gruplar = new();

    /// <summary>
    /// Online state per device id from the last fetch; the poller compares the next fetch against
    /// this snapshot.
    /// </summary>
    private Dictionary<string, bool> _durumlar = new();
    /// <summary>
    /// Limit and used count from the last fetch; (0, 0) means nothing is loaded yet, and
    /// `LisansBilgisiAsync` uses that to decide whether to fetch.
    /// </summary>
    private AdresLimiti _limit = new(0, 0);

    /// <param name="yoklama">Çevrimiçi durum bu aralıkla yoklanır (varsayılan 20 sn);
    /// değişim olayı buradan yayılır. <see cref="TimeSpan.Zero"/> ile kapatılır.</param>
    public GercekSunucuIstemcisi(Func<SunucuIstemcisi> uret, DosyaGunlugu gunluk,
        TimeSpan? yoklama = null)
    {
        _uret = uret;
        _api = uret();
        _gunluk = gunluk;
        // A null `yoklama` is not equal to `TimeSpan.Zero`, so leaving it out starts polling at 20
        // seconds; only an explicit zero turns polling off.
        if (yoklama != TimeSpan.Zero)
        {
            TimeSpan ara = yoklama ?? TimeSpan.FromSeconds(20);
            // The first tick comes after one interval, then one every interval. The task is
            // discarded, so `DurumYokla` catches its own errors.
            _yoklama = new Timer(durum => _ = DurumYokla(), null, ara, ara);
        }
    }

    public SunucuIstemcisi Api => _api;

    /// <summary>Yoklamada çevrimiçi durumu değişen cihazlar.</summary>
    public event EventHandler<(string CihazId, bool Cevrimici)>? CevrimiciDegisti;

    /// <summary>Sunucu istemcisini yeniden üretir (ör. sunucu adresi değişince); açık oturum düşer.</summary>
    public void AdresiYenile()
    {
        // The session belonged to the old client, so it is cleared. The caches stay until the next
        // successful login resets them.
        _api.Dispose();
        _api = _uret();
        Oturum = null;
    }

    /// <summary>Şu anki oturum; giriş yapılmamışsa <c>null</c>.</summary>
    public OturumBilgisi? Oturum { get; private set; }

    public async Task<GirisSonucu> GirisYapAsync(string ana, string alt, string parola,
        CancellationToken iptal = default)
    {
        try
        {
            // The full name is needed because the contract's `GirisSonucu` alias hides the
            // transport type of the same name.
            ZalraRix.Motor.Tasima.GirisSonucu s = await _api.GirisYapAsync(ana, alt, parola, iptal);
            // The display name is the server's `AdSoyad` when it is not blank; otherwise it is
            // "ana/alt", or just "ana" when `alt` is empty. For example, "merkez" with "" gives
            // "merkez", and "merkez" with "destek" gives "merkez/destek".
            Oturum = new OturumBilgisi(ana, alt, string.IsNullOrWhiteSpace(s.AdSoyad)
                ? ana + (alt.Length > 0 ? "/" + alt : "")
                : s.AdSoyad);
            // The previous account's groups, record ids, limit and states don't carry over.
            _kayitIdleri = new(); _gruplar = new(); _durumlar = new(); _limit = new(0, 0);
            _gunluk.Bilgi("Giriş başarılı: " + ana + "/" + alt);
            return new GirisSonucu(true, null, Oturum);
        }
        catch (SunucuHatasi e)
        {
            _gunluk.Uyari($"Giriş başarısız: {ana}/{alt} ({e.Durum})");
            // The log keeps the HTTP status, and the user gets the Turkish text built from the
            // error body.
            return new GirisSonucu(false, SunucuHatalari.Metin(e), null);
        }
        catch (HttpRequestException e)
        {
            _gunluk.Uyari("Sunucuya ulaşılamadı: " + e.Message);
            return new GirisSonucu(false,
                "Sunucuya ulaşılamadı. İnternet bağlantınızı ve sunucu adresini denetleyin.", null);
        }
        catch (TaskCanceledException e) // zaman aşımı — HttpRequestException'dan ayrı gelir
        {
            _gunluk.Uyari("Sunucuya ulaşılamadı: " + e.Message);
            return new GirisSonucu(false,
                "Sunucuya ulaşılamadı. İnternet bağlantınızı ve sunucu adresini denetleyin.", null);
        }
    }

    /// <summary>
    /// No server call is made: the client is disposed and rebuilt, and the session is cleared.
    /// </summary>
    public Task CikisYapAsync()
    {
        _api.Dispose();
        _api = _uret();
        Oturum = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// `SunucuHatasi` becomes an `InvalidOperationException` carrying the Turkish text, with the
    /// original kept as the inner exception. `HttpRequestException` gets a fixed text. Other
    /// exceptions, such as cancellations, pass through unchanged.
    /// </summary>
    private async Task<T> Cevir<T>(Func<Task<T>> is_)
    {
        try { return await is_(); }
        catch (SunucuHatasi e) { throw new InvalidOperationException(SunucuHatalari.Metin(e), e); }
        catch (HttpRequestException) { throw new InvalidOperationException("Sunucuya ulaşılamadı."); }
    }

    /// <summary>Öbek adından <see cref="GrupTuru"/> çıkarır; tanınmayan adlar
    /// <see cref="GrupTuru.Firma"/> sayılır.</summary>
    public static GrupTuru TurBul(string grupAdi)
    {
        // Trimming and invariant lowercasing let " Müşteriler " match, and each built-in name is
        // also accepted in its ASCII spelling.
        return grupAdi.Trim().ToLowerInvariant() switch
        {
            "müşteriler" or "musteriler" => GrupTuru.Musteriler,
            "çalışma arkadaşlarım" or "calisma arkadaslarim" => GrupTuru.CalismaArkadaslari,
            "yetkililer" => GrupTuru.Yetkililer,
            _ => GrupTuru.Firma
        };
    }

    /// <summary>
    /// Built-in names set a fixed `Tur` with an empty `Grup`, and any other name becomes `Firma`
    /// with the name kept. For example, "Muhasebe" gives `Firma` with `Grup` "Muhasebe", and
    /// "Yetkililer" gives `Yetkililer` with `Grup` "". Null optional fields become empty strings.
    /// </summary>
    public static CihazKaydi Cevir(AdresKaydi k, string grupAdi) => new()
    {
        Id = k.CihazId,
        Ad = k.Ad,
        Tur = TurBul(grupAdi),
        Grup = TurBul(grupAdi) == GrupTuru.Firma ? grupAdi : "",
        Cevrimici = k.Cevrimici,
        Surum = k.Surum ?? "",
        Yetkili = k.Yetkili ?? "",
        Telefon = k.Telefon ?? "",
        Not = k.Not ?? "",
        BaglanirkenParolaSorma = k.BaglanirkenParolaSorma,
        KaliciParolaVar = k.ParolaKayitli,
    };

    public async Task<IReadOnlyList<CihazKaydi>> CihazlariGetirAsync(CancellationToken iptal = default)
    {
        AdresDefteri d = await Cevir(() => _api.AdresDefteriGetirAsync(iptal));
        _limit = d.Limit;
        // The id map is rebuilt from scratch, so devices removed on the server are dropped here; it
        // is built apart and then swapped in, as the poller runs this on a pool thread.
        Dictionary<string, long> kayitIdleri = new();
        // If the server sends two groups with the same id, `ToDictionary` throws and the fetch
        // fails.
        _gruplar = d.Gruplar.ToDictionary(g => g.Id, g => g.Ad);
        List<CihazKaydi> liste = new();
        foreach (AdresGrubu g in d.Gruplar)
        {
            foreach (AdresKaydi k in g.Kayitlar)
            {
                // A device listed in two groups keeps the record id of the last one here, while
                // `liste` holds both entries.
                kayitIdleri[k.CihazId] = k.Id;
                liste.Add(Cevir(k, g.Ad));
            }
        }
        _kayitIdleri = kayitIdleri;
        // A device id that appears twice makes this `ToDictionary` throw, after `_kayitIdleri` has
        // already been swapped in.
        _durumlar = liste.ToDictionary(c => c.Id, c => c.Cevrimici);
        return liste;
    }

    /// <summary>Kaydın türüne ya da grup adına karşılık gelen öbeğin idsini bulur;
    /// bu adla öbek yoksa sunucuda açar.</summary>
    private async Task<long?> GrupIdBul(CihazKaydi c, CancellationToken iptal)
    {
        // Türün Türkçe adı, diğer türlerde yazılan grup adı kullanılır.
        string? ad = c.Tur switch
        {
            GrupTuru.Musteriler => "Müşteriler",
            GrupTuru.CalismaArkadaslari => "Çalışma Arkadaşlarım",
            GrupTuru.Yetkililer => "Yetkililer",
            _ => c.Grup
        };
        // A `Firma` record with a blank `Grup` gets no group, and null is sent as its group id.
        if (string.IsNullOrWhiteSpace(ad)) return null;
        foreach (KeyValuePair<long, string> g in _gruplar)
        {
            // The comparison ignores case under the current culture, so "müşteriler" finds an
            // existing "Müşteriler".
            if (string.Equals(g.Value, ad, StringComparison.CurrentCultureIgnoreCase)) return g.Key;
        }
        // When no group has this name, one is created on the server and cached, so later calls
        // reuse it instead of creating it again.
        AdresGrubu y = await Cevir(() => _api.AdresGrubuEkleAsync(ad, 0, iptal));
        _gruplar[y.Id] = y.Ad;
        return y.Id;
    }

    private static AdresKaydiGirdisi Girdi(CihazKaydi c, long? grup, string? parola)
    {
        return new AdresKaydiGirdisi(c.Ad, c.Id, grup, c.Not, c.Yetkili, c.Telefon, parola,
            c.BaglanirkenParolaSorma);
    }

    public async Task<CihazKaydi> CihazEkleAsync(CihazKaydi c, string? kaliciParola, CancellationToken iptal = default)
    {
        // An empty group map means the book has not been fetched yet, so it is fetched first; this
        // keeps `GrupIdBul` from creating a second copy of an existing group.
        if (_gruplar.Count == 0) await CihazlariGetirAsync(iptal);
        long? g = await GrupIdBul(c, iptal);
        AdresKaydi d = await Cevir(() => _api.AdresKaydiEkleAsync(Girdi(c, g, kaliciParola), iptal));
        _kayitIdleri[d.CihazId] = d.Id;
        // A null `GrupId` becomes -1, which finds nothing and yields "". `Cevir` then marks the
        // record as `Firma` with an empty `Grup`.
        return Cevir(d, _gruplar.GetValueOrDefault(d.GrupId ?? -1, ""));
    }

    public async Task<CihazKaydi> CihazGuncelleAsync(CihazKaydi c, string? yeni, CancellationToken iptal = default)
    {
        // An unknown device id triggers one refetch, in case the map is stale. If the id is still
        // missing, the call throws.
        if (!_kayitIdleri.TryGetValue(c.Id, out long kid))
        {
            await CihazlariGetirAsync(iptal);
            if (!_kayitIdleri.TryGetValue(c.Id, out kid)) throw new InvalidOperationException("Kayıt bulunamadı.");
        }
        long? g = await GrupIdBul(c, iptal);
        AdresKaydi d = await Cevir(() => _api.AdresKaydiGuncelleAsync(kid, Girdi(c, g, yeni), iptal));
        return Cevir(d, _gruplar.GetValueOrDefault(d.GrupId ?? -1, ""));
    }

    public async Task CihazSilAsync(string id, CancellationToken iptal = default)
    {
        // An unknown id sends nothing and returns quietly; unlike update, no refetch is tried.
        if (!_kayitIdleri.TryGetValue(id, out long kid)) return;
        // The lambda returns 0 only to fit `Cevir`'s `Task<T>` shape.
        await Cevir(async () => { await _api.AdresKaydiSilAsync(kid, iptal); return 0; });
        _kayitIdleri.Remove(id);
    }

    public async Task<LisansBilgisi> LisansBilgisiAsync(CancellationToken iptal = default)
    {
        // The book is fetched only when both the groups and the limit are still empty. Otherwise
        // the values from the last fetch are returned as they stand.
        if (_gruplar.Count == 0 && _limit.Limit == 0) await CihazlariGetirAsync(iptal);
        return new LisansBilgisi("ZalraRix", true, null, _limit.Limit, _limit.Kullanilan, 0);
    }

    public async Task<OturumIstegiSonucu> OturumIstegiAsync(string hedefId, CancellationToken iptal = default)
    {
        // The record id is passed when the map has one, and null is passed otherwise; the device
        // id is always sent.
        long? kid = _kayitIdleri.TryGetValue(hedefId, out long k) ? k : null;
        BaglanSonucu s = await Cevir(() => _api.BaglanAsync(hedefId, iptal, kid));
        return new OturumIstegiSonucu(s.OturumId, s.Belirtec, s.KayitliParola);
    }

    /// <summary>
    /// Only devices whose `ParolaVar` is true are returned.
    /// </summary>
    public async Task<IReadOnlyList<LisansCihazi>> LisansCihazlariAsync(string lisansKodu, CancellationToken iptal = default)
        => (await Cevir(() => _api.LisansCihazlariAsync(lisansKodu, iptal)))
            .Where(c => c.ParolaVar)
            .Select(c => new LisansCihazi(c.Id, c.MakineAdi, c.Cevrimici, c.SonGorulme)).ToList();

    public async Task<LisansBaglantiBilgisi> BaglantiBilgisiAsync(string lisansKodu, string cihazId, CancellationToken iptal = default)
    {
        LisansBaglantiYaniti y = await Cevir(() => _api.LisansBaglantiBilgisiAsync(lisansKodu, cihazId, iptal));
        // Only the target id is logged, not the password.
        _gunluk.Bilgi("Lisans koduyla bağlantı bilgisi alındı: hedef=" + y.Id);
        return new LisansBaglantiBilgisi(y.Id, y.Parola);
    }

    public async Task OzetGonderAsync(string oturumId, int dosyaSayisi, long dosyaBayt, CancellationToken iptal = default)
    {
        // Any failure here is only logged, so the caller never sees an error from the summary.
        try { await _api.OzetGonderAsync(oturumId, dosyaSayisi, dosyaBayt, 0, iptal); }
        catch (Exception e) { _gunluk.Uyari("Oturum özeti bildirilemedi: " + e.Message); }
    }

    /// <summary>Çevrimiçi durum yoklanır; durumu değişen ya da yeni görünen her cihaz için
    /// <see cref="CevrimiciDegisti"/> yayınlanır.</summary>
    private async Task DurumYokla()
    {
        // Without a session nothing is fetched, so ticks that fire after logout do nothing.
        if (Oturum is null) return;
        try
        {
            // `CihazlariGetirAsync` swaps in a new dictionary instead of changing this one, so
            // `onceki` stays the previous snapshot. For example, old {A:false} and new {A:true,
            // B:false} raise (A,true) and (B,false). Devices that disappeared raise nothing.
            Dictionary<string, bool> onceki = _durumlar;
            await CihazlariGetirAsync();
            foreach ((string id, bool cevrimici) in _durumlar)
            {
                // The event is raised on the timer's pool thread, not on the caller's thread.
                if (!onceki.TryGetValue(id, out bool eski) || eski != cevrimici)
                    CevrimiciDegisti?.Invoke(this, (id, cevrimici));
            }
        }
        catch (Exception) { /* hata yutulur; bir sonraki yoklamada yeniden denenir */ }
    }

    /// <summary>
    /// The timer is disposed before the client, so no further ticks are scheduled against it.
    /// </summary>
    public void Dispose()
    {
        _yoklama?.Dispose();
        _api.Dispose();
    }
}
