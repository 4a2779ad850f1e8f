// STAND-IN: this small server stands in for ZalraRix's product server, which is outside code that
// can't be had. It is not part of the product. It serves what the engine calls: /api/... (the REST
// calls of ZalraRix.Motor.Tasima.SunucuIstemcisi), /host (HostBaglantisi's text WebSocket) and
// /rel/{oturumId} (RoleBaglantisi's byte relay). State lives in memory, seeded from tohum.json.
// Start: dotnet run --project stubs/UzakSunucu -- --urls http://127.0.0.1:PORT
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalraRix.UzakSunucu;

public static class Program
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>Teknisyenin bağlanma isteğinin host kararını bekleme süresi.</summary>
    private static readonly TimeSpan BaglanZamanAsimi = TimeSpan.FromSeconds(30);

    public static void Main(string[] args) => Olustur(args).Run();

    /// <summary>Uygulamayı kurar (testler de bunu süreç içinde başlatır). "--Tohum yol" başka bir tohum dosyası verir.</summary>
    public static WebApplication Olustur(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        app.UseWebSockets();
        var yol = app.Configuration["Tohum"] ?? Path.Combine(AppContext.BaseDirectory, "tohum.json");
        var d = new Durum(JsonSerializer.Deserialize<Tohum>(File.ReadAllText(yol), Web)!);

        Hesap? Yetki(HttpContext c)
        {
            var b = c.Request.Headers.Authorization.ToString();
            lock (d) return b.StartsWith("Bearer ") ? d.Jetonlar.GetValueOrDefault(b[7..]) : null;
        }

        // Sign-in: a plain stand-in, the accounts from the seed file and a random token.
        app.MapPost("/api/giris", (GirisIstegi g) =>
        {
            var h = d.Tohum.Hesaplar.FirstOrDefault(x => x.AnaKullanici == g.AnaKullanici
                && x.AltKullanici == (g.AltKullanici ?? "") && x.Parola == g.Parola);
            if (h is null) return Hata(401, "kimlik-gecersiz");
            var jeton = Belirtec();
            lock (d) d.Jetonlar[jeton] = h;
            return Results.Json(new { jwt = jeton, jwtBitis = DateTime.UtcNow.AddHours(12), h.AdSoyad, h.AnaKullanici, h.AltKullanici });
        });

        app.MapGet("/api/adres-defteri", (HttpContext c) =>
        {
            if (Yetki(c) is not { } h) return Hata(401, "yetkisiz");
            lock (d)
            {
                var defter = d.Defter(h);
                var gruplar = defter.Gruplar.OrderBy(g => g.Sira).ThenBy(g => g.Id)
                    .Select(g => new { g.Id, g.Ad, g.Sira, Kayitlar = defter.Kayitlar.Where(k => k.Value.GrupId == g.Id)
                        .Select(k => d.Yanit(k.Key, k.Value)).ToList() }).ToList();
                var grupsuz = defter.Kayitlar.Where(k => k.Value.GrupId is null).Select(k => d.Yanit(k.Key, k.Value)).ToList();
                if (grupsuz.Count > 0) gruplar.Add(new { Id = 0L, Ad = "", Sira = int.MaxValue, Kayitlar = grupsuz });
                var yetkililer = d.Tohum.Hesaplar.Where(x => x.AnaKullanici == h.AnaKullanici)
                    .Select((x, i) => new { Id = (long)i + 1, x.AltKullanici, x.AdSoyad, Kapali = false });
                return Results.Json(new { gruplar, limit = new { Kullanilan = defter.Kayitlar.Count, h.Limit }, yetkililer });
            }
        });

        app.MapPost("/api/adres-defteri/gruplar", (HttpContext c, GrupIstegi g) =>
        {
            if (Yetki(c) is not { } h) return Hata(401, "yetkisiz");
            if (string.IsNullOrWhiteSpace(g.Ad)) return Hata(400, "gecersiz-alan");
            var grup = new Grup(d.YeniId(), g.Ad.Trim(), g.Sira);
            lock (d) d.Defter(h).Gruplar.Add(grup);
            return Results.Json(new { grup.Id, grup.Ad, grup.Sira, Kayitlar = Array.Empty<object>() });
        });

        app.MapPost("/api/adres-defteri/kayitlar", (HttpContext c, KayitGirdisi g) =>
        {
            if (Yetki(c) is not { } h) return Hata(401, "yetkisiz");
            lock (d)
            {
                var defter = d.Defter(h);
                if (!defter.Gecerli(g)) return Hata(400, "gecersiz-alan");
                if (defter.Kayitlar.Count >= h.Limit) return Hata(403, "limit");
                var id = d.YeniId();
                defter.Kayitlar[id] = g;
                return Results.Json(d.Yanit(id, g));
            }
        });

        app.MapPut("/api/adres-defteri/kayitlar/{id:long}", (HttpContext c, long id, KayitGirdisi g) =>
        {
            if (Yetki(c) is not { } h) return Hata(401, "yetkisiz");
            lock (d)
            {
                var defter = d.Defter(h);
                if (!defter.Kayitlar.TryGetValue(id, out var eski)) return Hata(404, "kayit-yok");
                if (!defter.Gecerli(g)) return Hata(400, "gecersiz-alan");
                // A null password keeps the one already saved.
                defter.Kayitlar[id] = g with { KayitliParola = g.KayitliParola ?? eski.KayitliParola };
                return Results.Json(d.Yanit(id, defter.Kayitlar[id]));
            }
        });

        app.MapDelete("/api/adres-defteri/kayitlar/{id:long}", (HttpContext c, long id) =>
        {
            if (Yetki(c) is not { } h) return Hata(401, "yetkisiz");
            lock (d) return d.Defter(h).Kayitlar.Remove(id) ? Results.NoContent() : Hata(404, "kayit-yok");
        });

        // Device registration: a new 9-digit id and device key; a setup key links the device to its customer.
        app.MapPost("/api/cihaz/kayit", (KayitIstegi g) =>
        {
            string? musteri = null;
            if (!string.IsNullOrEmpty(g.KurulumAnahtari))
            {
                musteri = d.Tohum.KurulumAnahtarlari.FirstOrDefault(k => k.Anahtar == g.KurulumAnahtari)?.MusteriId;
                if (musteri is null) return Hata(403, "kurulum-anahtari-gecersiz");
            }
            lock (d)
            {
                // A device registered before sends its key and keeps its id and key.
                var cihaz = d.Cihazlar.Values.FirstOrDefault(c => c.Anahtar == g.CihazAnahtari);
                if (cihaz is null)
                {
                    string id;
                    do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                    while (d.Cihazlar.ContainsKey(id));
                    d.Cihazlar[id] = cihaz = new Cihaz(id, Belirtec());
                }
                cihaz.MusteriId = musteri ?? cihaz.MusteriId;
                cihaz.Surum = g.Surum ?? cihaz.Surum;
                return Results.Json(new { cihaz.Id, cihazAnahtari = cihaz.Anahtar, eslesmis = cihaz.MusteriId is not null, cihaz.MusteriId });
            }
        });

        // Connect to an id: the request is pushed to the host on /host and the call waits for its decision.
        app.MapPost("/api/baglan", async (HttpContext c, BaglanIstegi g) =>
        {
            if (Yetki(c) is not { } h) return Hata(401, "yetkisiz");
            HostHatti? hat;
            string? parola = null;
            lock (d)
            {
                hat = d.Cevrimici.GetValueOrDefault(g.HedefId);
                if (g.AdresKaydiId is { } kid && d.Defter(h).Kayitlar.TryGetValue(kid, out var k) && k.CihazId == g.HedefId)
                    parola = k.KayitliParola;
            }
            if (hat is null) return Hata(404, "cihaz-cevrimdisi");
            var oturumId = Guid.NewGuid().ToString("N");
            var role = new Role(Belirtec(), Belirtec());
            var karar = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (d) { d.Roleler[oturumId] = role; d.Kararlar[oturumId] = (hat, karar); }
            var kabul = false;
            try
            {
                await hat.GonderAsync(new { tip = "baglanti-istegi", oturumId, teknisyen = h.AdSoyad, firma = h.AnaKullanici, belirtec = role.HostBelirteci });
                kabul = await karar.Task.WaitAsync(BaglanZamanAsimi, c.RequestAborted);
                return kabul ? Results.Json(new { oturumId, rolBelirteci = role.ViewerBelirteci, kayitliParola = parola })
                    : Hata(403, "host-reddetti");
            }
            catch (TimeoutException)
            {
                try { await hat.GonderAsync(new { tip = "iptal", oturumId }); } catch { /* host gitti */ }
                return Hata(408, "zaman-asimi");
            }
            finally
            {
                lock (d) { d.Kararlar.Remove(oturumId); if (!kabul) d.Roleler.Remove(oturumId); }
            }
        });

        app.MapPost("/api/surekli-destek/{islem}", (string islem, SurekliDestekIstegi g) =>
        {
            if (islem is not ("kur" or "kapat")) return Hata(404, "bulunamadi");
            lock (d)
            {
                if (!d.Cihazlar.TryGetValue(g.Id, out var cihaz) || cihaz.Anahtar != g.CihazAnahtari) return Hata(401, "kimlik-gecersiz");
                if (cihaz.MusteriId is null) return Hata(409, "musteri-bagi-yok");
                return Results.NoContent();
            }
        });

        app.MapPost("/api/oturum-ozeti", (HttpContext c, OzetIstegi g) =>
        {
            if (Yetki(c) is null) return Hata(401, "yetkisiz");
            return Results.NoContent();
        });

        app.MapGet("/api/surum", () => Results.Json(d.Tohum.Surum));

        // Licence-code look-ups stand for a licence server: they always refuse.
        app.MapPost("/api/lisans/{islem}", (string islem) => Hata(403, "lisans-kodu-gecersiz"));

        // /host: {"id","cihaz","surum"} first, then pings and the host's kabul/red answers.
        app.Map("/host", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) return Hata(400, "websocket-gerekli");
            using var iptal = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, app.Lifetime.ApplicationStopping);
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var hat = new HostHatti(ws);
            Cihaz? cihaz = null;
            try
            {
                var selam = await IletiAl(ws, iptal.Token);
                lock (d)
                    if (selam?.Id is { } id && d.Cihazlar.TryGetValue(id, out var x) && x.Anahtar == selam.Cihaz) cihaz = x;
                if (cihaz is null)
                {
                    await hat.GonderAsync(new { tip = "red", neden = "kimlik-gecersiz" });
                    await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, null, iptal.Token);
                    return Results.Empty;
                }
                lock (d) { d.Cevrimici[cihaz.Id] = hat; cihaz.Surum = selam!.Surum ?? cihaz.Surum; }
                await hat.GonderAsync(new { tip = "tamam" });
                while (await IletiAl(ws, iptal.Token) is { } ileti)
                {
                    if (ileti.Tip == "ping") await hat.GonderAsync(new { tip = "pong" });
                    else if (ileti.Tip is "kabul" or "red" && ileti.OturumId is { } oid)
                        lock (d)
                            if (d.Kararlar.TryGetValue(oid, out var k) && k.Hat == hat) k.Karar.TrySetResult(ileti.Tip == "kabul");
                }
            }
            catch (Exception e) when (e is WebSocketException or JsonException or OperationCanceledException) { }
            finally
            {
                lock (d)
                    if (cihaz is not null)
                    {
                        cihaz.SonGorulme = DateTime.UtcNow;
                        if (d.Cevrimici.GetValueOrDefault(cihaz.Id) == hat) d.Cevrimici.Remove(cihaz.Id);
                    }
            }
            return Results.Empty;
        });

        // /rel/{oturumId}: pairs the host and the technician and carries each binary message unchanged.
        app.Map("/rel/{oturumId}", async (HttpContext c, string oturumId, string? rol, string? belirtec) =>
        {
            Role? r;
            lock (d) d.Roleler.TryGetValue(oturumId, out r);
            var host = rol == "host";
            if (r is null || belirtec != (host ? r.HostBelirteci : r.ViewerBelirteci)) return Hata(401, "yetkisiz");
            if (!c.WebSockets.IsWebSocketRequest) return Hata(400, "websocket-gerekli");
            var (ben, karsi) = host ? (r.Host, r.Viewer) : (r.Viewer, r.Host);
            if (ben.Task.IsCompleted) return Hata(409, "zaten-bagli");
            using var iptal = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, app.Lifetime.ApplicationStopping);
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            ben.TrySetResult(ws);
            try
            {
                var diger = await karsi.Task.WaitAsync(TimeSpan.FromMinutes(1), iptal.Token);
                lock (d) d.Roleler.Remove(oturumId);
                await Aktar(ws, diger, iptal.Token);
            }
            catch (Exception e) when (e is TimeoutException or OperationCanceledException)
            {
                lock (d) d.Roleler.Remove(oturumId);
            }
            return Results.Empty;
        });

        return app;
    }

    private static IResult Hata(int durum, string kod) => Results.Json(new { hata = kod }, statusCode: durum);

    private static string Belirtec() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>Bir metin iletisi okur; kapanışta null.</summary>
    private static async Task<HostIletisi?> IletiAl(WebSocket ws, CancellationToken iptal)
    {
        using var ms = new MemoryStream();
        var tampon = new byte[8192];
        ValueWebSocketReceiveResult s;
        do
        {
            s = await ws.ReceiveAsync(tampon.AsMemory(), iptal);
            if (s.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(tampon, 0, s.Count);
        } while (!s.EndOfMessage);
        return JsonSerializer.Deserialize<HostIletisi>(ms.ToArray(), Web);
    }

    /// <summary>Bir uçtan gelen her iletiyi değiştirmeden öbür uca taşır; kaynak kapanınca hedefi de kapatır.</summary>
    private static async Task Aktar(WebSocket kaynak, WebSocket hedef, CancellationToken iptal)
    {
        var tampon = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var s = await kaynak.ReceiveAsync(tampon.AsMemory(), iptal);
                if (s.MessageType == WebSocketMessageType.Close) break;
                await hedef.SendAsync(tampon.AsMemory(0, s.Count), s.MessageType, s.EndOfMessage, iptal);
            }
        }
        catch { /* bir uç koptu */ }
        try { await hedef.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
    }

    internal sealed class HostHatti(WebSocket ws)
    {
        private readonly SemaphoreSlim _kilit = new(1, 1);

        public async Task GonderAsync(object ileti)
        {
            await _kilit.WaitAsync();
            try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(ileti, Web), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _kilit.Release(); }
        }
    }
}

internal sealed record Hesap(string AnaKullanici, string AltKullanici, string Parola, string AdSoyad, int Limit);
internal sealed record KurulumAnahtari(string Anahtar, string MusteriId);
internal sealed record SurumBilgisi(string Surum, string IndirmeAdresi, string Sha256);
internal sealed record Tohum(List<Hesap> Hesaplar, List<KurulumAnahtari> KurulumAnahtarlari, SurumBilgisi Surum);

internal sealed record GirisIstegi(string AnaKullanici, string? AltKullanici, string Parola);
internal sealed record GrupIstegi(string Ad, int Sira);
internal sealed record KayitGirdisi(string Ad, string CihazId, long? GrupId, string? Not, string? Yetkili,
    string? Telefon, string? KayitliParola, bool BaglanirkenParolaSorma = true);
internal sealed record BaglanIstegi(string HedefId, long? AdresKaydiId);
internal sealed record OzetIstegi(string OturumId, int DosyaSayisi, long DosyaBayt, long SureSaniye);
internal sealed record SurekliDestekIstegi(string Id, string CihazAnahtari, string? KaliciParola);
internal sealed record KayitIstegi(string? KurulumAnahtari, string MakineAdi, string DonanimParmakIzi, string? Surum, string? CihazAnahtari);
internal sealed record HostIletisi(string? Id, string? Cihaz, string? Surum, string? Tip, string? OturumId);

internal sealed record Grup(long Id, string Ad, int Sira);

internal sealed class Cihaz(string id, string anahtar)
{
    public string Id { get; } = id;
    public string Anahtar { get; } = anahtar;
    public string? MusteriId { get; set; }
    public string? Surum { get; set; }
    public DateTime? SonGorulme { get; set; }
}

internal sealed class Defter
{
    public List<Grup> Gruplar { get; } = new();
    public Dictionary<long, KayitGirdisi> Kayitlar { get; } = new();

    public bool Gecerli(KayitGirdisi g) => !string.IsNullOrWhiteSpace(g.Ad) && !string.IsNullOrWhiteSpace(g.CihazId)
        && (g.GrupId is null || Gruplar.Any(x => x.Id == g.GrupId));
}

internal sealed class Role(string hostBelirteci, string viewerBelirteci)
{
    public string HostBelirteci { get; } = hostBelirteci;
    public string ViewerBelirteci { get; } = viewerBelirteci;
    public TaskCompletionSource<WebSocket> Host { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<WebSocket> Viewer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>Sunucunun bellekteki durumu; her erişim bu nesnenin kilidi altında.</summary>
internal sealed class Durum(Tohum tohum)
{
    private long _sonId;
    public Tohum Tohum { get; } = tohum;
    public Dictionary<string, Hesap> Jetonlar { get; } = new();
    public Dictionary<Hesap, Defter> Defterler { get; } = new();
    public Dictionary<string, Cihaz> Cihazlar { get; } = new();
    public Dictionary<string, Program.HostHatti> Cevrimici { get; } = new();
    public Dictionary<string, (Program.HostHatti Hat, TaskCompletionSource<bool> Karar)> Kararlar { get; } = new();
    public Dictionary<string, Role> Roleler { get; } = new();

    public long YeniId() => Interlocked.Increment(ref _sonId);

    public Defter Defter(Hesap h)
    {
        if (!Defterler.TryGetValue(h, out var d)) Defterler[h] = d = new Defter();
        return d;
    }

    /// <summary>Kaydın yanıtı; cevrimici, cihazın şu anda /host'ta olup olmadığıdır.</summary>
    public object Yanit(long id, KayitGirdisi g)
    {
        Cihazlar.TryGetValue(g.CihazId, out var c);
        var cevrimici = Cevrimici.ContainsKey(g.CihazId);
        return new
        {
            Id = id, g.Ad, g.CihazId, g.GrupId, g.Not, g.Yetkili, g.Telefon, c?.Surum, Cevrimici = cevrimici,
            SonGorulme = cevrimici ? DateTime.UtcNow : c?.SonGorulme, ParolaKayitli = g.KayitliParola is not null,
            g.BaglanirkenParolaSorma,
        };
    }
}
