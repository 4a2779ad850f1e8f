/*
 * Fake server client that serves an in-memory list of 87 generated devices and fixed license
 * tables, so the list UI can run without a server. Device reads and writes go through _kilit
 * because, in simulation mode, the timer callback Salinim flips a random device's online flag
 * every 4 seconds on a thread-pool thread. Salinim and DurumDegistir both raise CevrimiciDegisti
 * only after leaving the lock. GirisYapAsync must succeed before the license methods, which throw
 * while Oturum is null. Most device methods first await the optional fixed delay in GecikmeMs.
 */
using ZalraRix.Istemci.Sozlesmeler;

namespace ZalraRix.Istemci.Sahte;

/// <summary>
/// Sunucu olmadan listeyi denemek ve UI geliştirmek için sahte uygulama. 87 öğeli
/// örnek listesi üretir. Simülasyon modu, periyodik durum değişimi raporlar.
/// </summary>
public sealed class SahteSunucuIstemcisi : ISunucuIstemcisi, IDisposable
{
    private readonly List<CihazKaydi> _liste;
    private readonly Random _rastgele;
    private readonly Timer? _zamanlayici;
    private readonly object _kilit;

    public SahteSunucuIstemcisi(bool simulasyon = false, int gecikmeMs = 0)
    {
        // The fixed seed makes the sequence of flipped devices repeat from run to run, given the
        // same tick order.
        _rastgele = new Random(42);
        _kilit = new object();
        // License codes match case-insensitively, so "teo-12345" finds the first entry. The
        // password table below uses the default ordinal comparer, so device ids must match
        // exactly.
        LisansKodlari = new Dictionary<string, List<LisansCihazi>>(StringComparer.OrdinalIgnoreCase)
        {
            ["TEO-12345"] = new()
            {
                new("135792468", "KASA-1", true, DateTime.UtcNow),
            },
            ["UZK-000001"] = new()
            {
                new("111222333", "MUTFAK-PC", true, DateTime.UtcNow),
                new("444555666", "KASA-2", true, DateTime.UtcNow),
            },
            ["TEO-00000"] = new()
            {
                new("777888999", "DEPO", false, DateTime.UtcNow.AddDays(-2)),
            },
        };
        LisansParolalari = new Dictionary<string, string>
        {
            ["135792468"] = "sahte-kalici-parola-1",
            ["111222333"] = "sahte-kalici-parola-2",
            ["444555666"] = "sahte-kalici-parola-3",
            ["777888999"] = "sahte-kalici-parola-4",
        };
        GecikmeMs = gecikmeMs;
        _liste = OrnekVeri();
        if (simulasyon)
        {
            // The first tick fires after 4000 ms and then every 4000 ms. Without simulation the
            // timer stays null, and Dispose does nothing.
            _zamanlayici = new Timer(_ => Salinim(), null, 4000, 4000);
        }
    }

    public int GecikmeMs { get; }

    public OturumBilgisi? Oturum { get; private set; }

    public Dictionary<string, List<LisansCihazi>> LisansKodlari { get; }

    public Dictionary<string, string> LisansParolalari { get; }

    public event EventHandler<(string, bool)>? CevrimiciDegisti;

    public Task<OturumIstegiSonucu> OturumIstegiAsync(string hedefId, CancellationToken iptal = default)
        => Task.FromResult(new OturumIstegiSonucu("sahte", "sahte", null));

    public Task OzetGonderAsync(string oturumId, int dosyaSayisi, long dosyaBayt, CancellationToken iptal = default)
        => Task.CompletedTask;

    public Task<IReadOnlyList<LisansCihazi>> LisansCihazlariAsync(string lisansKodu, CancellationToken iptal = default)
    {
        // These license methods are not async, so they throw directly to the caller instead of
        // returning a faulted task. They also skip the Bekle delay.
        if (Oturum is null)
        {
            throw new InvalidOperationException("Önce giriş yapmalısınız.");
        }

        if (!LisansKodlari.TryGetValue(lisansKodu, out var cihazlar))
        {
            throw new InvalidOperationException("Lisans kodu geçersiz ya da bu lisans için yetkiniz yok.");
        }

        // Returns a new list, so callers cannot add devices to or remove them from the stored
        // license entry.
        return Task.FromResult<IReadOnlyList<LisansCihazi>>(cihazlar.ToList());
    }

    public Task<LisansBaglantiBilgisi> BaglantiBilgisiAsync(string lisansKodu, string cihazId, CancellationToken iptal = default)
    {
        if (Oturum is null)
        {
            throw new InvalidOperationException("Önce giriş yapmalısınız.");
        }

        // Three checks must all pass: the license exists, it contains the device, and the device
        // has a password. For example, ("TEO-00000", "777888999") yields the fourth password,
        // while ("TEO-12345", "111222333") throws because that device belongs to another license.
        if (!LisansKodlari.TryGetValue(lisansKodu, out var cihazlar)
            || cihazlar.All(c => c.Id != cihazId)
            || !LisansParolalari.TryGetValue(cihazId, out var parola))
        {
            throw new InvalidOperationException("Lisans kodu geçersiz ya da bu lisans için yetkiniz yok.");
        }

        return Task.FromResult(new LisansBaglantiBilgisi(cihazId, parola));
    }

    private Task Bekle()
    {
        return GecikmeMs > 0 ? Task.Delay(GecikmeMs) : Task.CompletedTask;
    }

    public async Task<GirisSonucu> GirisYapAsync(string anaKullanici, string altKullanici, string parola, CancellationToken iptal = default)
    {
        await Bekle();
        if (string.IsNullOrWhiteSpace(anaKullanici))
        {
            return new GirisSonucu(false, "Ana kullanıcı adı gerekli.", null);
        }

        // No stored credentials are checked: "abc" fails and any password of four or more
        // characters succeeds.
        if (parola is null || parola.Length < 4)
        {
            return new GirisSonucu(false, "Kullanıcı adı veya parola hatalı.", null);
        }

        // The third value is altKullanici, or anaKullanici when altKullanici is blank.
        Oturum = new OturumBilgisi(anaKullanici, altKullanici,
            string.IsNullOrWhiteSpace(altKullanici) ? anaKullanici : altKullanici);
        return new GirisSonucu(true, null, Oturum);
    }

    public Task CikisYapAsync()
    {
        Oturum = null;
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<CihazKaydi>> CihazlariGetirAsync(CancellationToken iptal = default)
    {
        await Bekle();
        lock (_kilit)
        {
            // The copy is taken under the lock, so later timer flips do not change the list the
            // caller holds.
            return _liste.ToList();
        }
    }

    public async Task<CihazKaydi> CihazEkleAsync(CihazKaydi cihaz, string? kaliciParola, CancellationToken iptal = default)
    {
        await Bekle();
        lock (_kilit)
        {
            // The duplicate check compares ids exactly and throws before anything is added.
            if (_liste.Any(c => c.Id == cihaz.Id))
            {
                throw new InvalidOperationException("Bu ID zaten kayıtlı.");
            }

            // Only whether a non-empty password was given is recorded; the password itself is not
            // kept.
            var yeni = cihaz with { KaliciParolaVar = !string.IsNullOrEmpty(kaliciParola) };
            _liste.Add(yeni);
            return yeni;
        }
    }

    public async Task<CihazKaydi> CihazGuncelleAsync(CihazKaydi cihaz, string? yeniKaliciParola, CancellationToken iptal = default)
    {
        await Bekle();
        lock (_kilit)
        {
            int sira = _liste.FindIndex(c => c.Id == cihaz.Id);
            if (sira < 0)
            {
                throw new InvalidOperationException("Kayıt bulunamadı.");
            }

            // The stored online state wins over the caller's value. The password flag can only
            // turn on: if stored is true and yeniKaliciParola is null, the flag stays true.
            var guncel = cihaz with
            {
                Cevrimici = _liste[sira].Cevrimici,
                KaliciParolaVar = !string.IsNullOrEmpty(yeniKaliciParola) || _liste[sira].KaliciParolaVar,
            };
            _liste[sira] = guncel;
            return guncel;
        }
    }

    public async Task CihazSilAsync(string id, CancellationToken iptal = default)
    {
        await Bekle();
        lock (_kilit)
        {
            // An unknown id removes nothing and raises no error.
            _liste.RemoveAll(c => c.Id == id);
        }
    }

    public async Task<LisansBilgisi> LisansBilgisiAsync(CancellationToken iptal = default)
    {
        await Bekle();
        lock (_kilit)
        {
            // Every value is fixed except the device count, which is read under the lock.
            return new LisansBilgisi("Pro", true, new DateTime(2027, 6, 30), 100, _liste.Count, 5);
        }
    }

    public void DurumDegistir(string id, bool cevrimici)
    {
        lock (_kilit)
        {
            int sira = _liste.FindIndex(c => c.Id == id);
            // An unknown id returns here, so no event is raised.
            if (sira < 0)
            {
                return;
            }

            _liste[sira] = _liste[sira] with { Cevrimici = cevrimici };
        }

        // Raised outside the lock so handlers do not run while other threads are blocked on
        // _kilit.
        CevrimiciDegisti?.Invoke(this, (id, cevrimici));
    }

    private void Salinim()
    {
        (string, bool) degisim;
        lock (_kilit)
        {
            // Guard needed because Random.Next(0) returns 0, and indexing an empty list would
            // throw inside the timer callback.
            if (_liste.Count == 0)
            {
                return;
            }

            int sira = _rastgele.Next(_liste.Count);
            _liste[sira] = _liste[sira] with { Cevrimici = !_liste[sira].Cevrimici };
            // The id and new state are captured inside the lock, so the event reports this exact
            // change.
            degisim = (_liste[sira].Id, _liste[sira].Cevrimici);
        }

        CevrimiciDegisti?.Invoke(this, degisim);
    }

    public void Dispose() => _zamanlayici?.Dispose();

    private List<CihazKaydi> OrnekVeri()
    {
        // A separate fixed seed makes the generated list identical on every run, independent of
        // _rastgele.
        var r = new Random(7);
        var liste = new List<CihazKaydi>();
        var kullanilan = new HashSet<string>();

        string YeniId()
        {
            string id;
            do
            {
                // The upper bound is exclusive, so ids are nine digits from 100000000 to
                // 999999998. The loop retries until HashSet.Add accepts an unused id.
                id = r.Next(100000000, 999999999).ToString();
            }
            while (!kullanilan.Add(id));

            return id;
        }

        void Ekle(string ad, GrupTuru tur, string grup, string yetkili = "")
        {
            // About one device in three gets "1.0.3", and about 60 percent start online.
            string surum = r.Next(3) == 0 ? "1.0.3" : "1.0.4";
            liste.Add(new CihazKaydi
            {
                Id = YeniId(),
                Ad = ad,
                Tur = tur,
                Grup = grup,
                Cevrimici = r.Next(100) < 60,
                Surum = surum,
                Yetkili = yetkili,
                Telefon = $"0532 {r.Next(100, 999)} {r.Next(10, 99)} {r.Next(10, 99)}",
                BaglanirkenParolaSorma = r.Next(2) == 0,
                KaliciParolaVar = true,
            });
        }

        // Fixed groups add 3 + 5 + 4×6 = 32 devices; the loop below fills the remaining 55 with
        // customers.
        foreach (var ad in new[] { "Ahmet Yılmaz (Sunucu)", "Elif Kaya (Yönetici)", "Murat Demir (Ofis)" })
        {
            Ekle(ad, GrupTuru.Yetkililer, "", "");
        }

        foreach (var ad in new[] { "Teknisyen Can", "Teknisyen Selin", "Muhasebe Deniz", "Destek Hattı 1", "Destek Hattı 2" })
        {
            Ekle(ad, GrupTuru.CalismaArkadaslari, "", "");
        }

        foreach (var firma in new[] { "Akdeniz Manav", "Boğaziçi Restoran", "Çınar Market", "Doğa Eczanesi" })
        {
            for (int kasa = 1; kasa <= 6; kasa++)
            {
                Ekle($"{firma} - Kasa {kasa}", GrupTuru.Firma, firma, "Yetkili " + kasa);
            }
        }

        var musteriler = new[]
        {
            "Güneş Kırtasiye", "Işık Optik", "Özgür Kafe", "Şeker Pastanesi",
            "Ümit Giyim", "Yıldız Büfe", "Zeytin Lokantası", "Deniz Kuruyemiş",
        };
        int n = 0;
        while (liste.Count < 87)
        {
            // Names cycle through the eight customers, and the suffix rises each round. n = 0
            // gives "Güneş Kırtasiye 1", n = 8 gives "Güneş Kırtasiye 2", and the last, n = 54,
            // gives "Zeytin Lokantası 7".
            Ekle($"{musteriler[n % musteriler.Length]} {n / musteriler.Length + 1}", GrupTuru.Musteriler, "", "Sahibi");
            n++;
        }

        return liste;
    }
}
