/*
 * Keeps a long-lived text channel to the server open in a background loop, sending a ping on a
 * timer while connected and reconnecting after each drop with a doubling delay plus random jitter.
 * Each received message is handled on its own task. Shutdown and delete notices raise Koptu, and
 * cancel notices raise IstekIptalEdildi. A connection request passes a one-at-a-time gate and a
 * decision (unattended, code-based or plain callback), gets a kabul or red reply and, if accepted,
 * becomes a relay channel and a HostOturumu. Started sessions stay in a locked list until their
 * Tamamlandi task ends, so they can be counted or cut together. Nothing runs until Baslat, and
 * DisposeAsync cancels, cuts the sessions and waits briefly for the loop.
 */
using System.Text.Json;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Sifreleme;

namespace ZalraRix.Motor.Tasima;

/// <summary>
/// Teknisyenden gelen bağlantı isteği.
/// </summary>
public sealed record BaglantiIstegi(string OturumId, string Teknisyen, string? Firma, string Belirtec);

/// <summary>
/// Host'un sunucuyla kalıcı bağlantısı ve bağlantı istekleri.
///
/// Host <c>/host</c>'a açık uzun ömürlü bir bağlantı tutar; kopunca artan gecikmeyle yeniden bağlanır.
/// Kabul edilen her istek için <c>/rel/oturumId</c> üzerinden ayrı bir oturum kurulur.
/// </summary>
public sealed class HostBaglantisi : IAsyncDisposable
{
    /// <summary>
    /// Called once per connection attempt of the loop, including every reconnect.
    /// </summary>
    private readonly Func<CancellationToken, Task<IMetinKanali>> _metinAc;
    /// <summary>
    /// Takes the session id and the request's token, and is called only after a request was
    /// accepted and the kabul reply sent.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<IByteKanali>> _roleAc;
    private readonly HostAyarlari _ayar;
    /// <summary>
    /// One source shared by the loop, the pinger, message handling and session start; it is
    /// cancelled only in DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _iptal = new();
    /// <summary>
    /// Touched from handler tasks, completion continuations and public members, so every access
    /// locks on the list itself.
    /// </summary>
    private readonly List<HostOturumu> _oturumlar = new();
    private Task? _dongu;
    /// <summary>
    /// 0 means no request awaits a decision and 1 means one does. It is set with CompareExchange
    /// and cleared in a finally, so the decision callbacks see one request at a time.
    /// </summary>
    private int _bekleyenIstek;

    /// <summary>True ve parola tanımlıysa istek onay beklemeden kabul edilir.</summary>
    public bool GozetimsizErisim { get; set; }

    public event Action? Baglandi;
    public event Action<string>? Koptu;
    public event Action<BaglantiIstegi>? BaglantiIstegiGeldi;
    public event Action<string>? IstekIptalEdildi;
    /// <summary>
    /// Used when no session code applies; if it is null the request is rejected.
    /// </summary>
    public Func<BaglantiIstegi, Task<bool>>? KararVer { get; set; }
    /// <summary>
    /// Receives the generated code and takes precedence over KararVer whenever a code exists.
    /// </summary>
    public Func<BaglantiIstegi, OturumKodu, Task<bool>>? KodluKararVer { get; set; }
    public event Action<HostOturumu>? OturumHazir;

    public bool Bagli { get; private set; }

    /// <summary>
    /// Read again before every ping, so a change takes effect from the next interval.
    /// </summary>
    public TimeSpan PingAraligi { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With the defaults the waits between failed attempts are 1, 2, 4, 8, 16, 32, 60, 60… seconds,
    /// each plus 0–499 ms of jitter.
    /// </summary>
    public TimeSpan IlkGeriCekilme { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan AzamiGeriCekilme { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Gerçek sunucuyla çalışan üretim kurucusu.</summary>
    public HostBaglantisi(SunucuAyari ayar, string id, string cihazAnahtari,
        HostAyarlari host, string? surum = null)
        : this(host,
            async iptal => await WebSocketMetinKanali.BaglanAsync(ayar.HostUri(), id, cihazAnahtari, iptal, surum)
                .ConfigureAwait(false),
            (oturumId, belirtec, iptal) =>
                RoleBaglantisi.AcAsync(ayar, oturumId, "host", belirtec, iptal))
    { }

    /// <summary>Test/iç kullanım: taşıma kanalları dışarıdan verilir.</summary>
    public HostBaglantisi(HostAyarlari host, Func<CancellationToken, Task<IMetinKanali>> metinAc,
        Func<string, string, CancellationToken, Task<IByteKanali>> roleAc)
    {
        _ayar = host;
        _metinAc = metinAc;
        _roleAc = roleAc;
    }

    public void Baslat()
    {
        // A second call is a no-op, so only one loop exists per instance.
        if (_dongu is not null) return;
        _dongu = Task.Run(DonguAsync);
    }

    private async Task DonguAsync()
    {
        var gecikme = IlkGeriCekilme;
        while (!_iptal.IsCancellationRequested)
        {
            try
            {
                await using var kanal = await _metinAc(_iptal.Token).ConfigureAwait(false);
                Bagli = true;
                // Resetting here makes the backoff count only consecutive failures, not drops
                // after a working connection.
                gecikme = IlkGeriCekilme;
                Baglandi?.Invoke();

                // Linked so that disposal also stops pinging; it is cancelled after the receive
                // loop so the pinger does not outlive this channel.
                using var pingIptal = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            await Task.Delay(PingAraligi, pingIptal.Token).ConfigureAwait(false);
                            await kanal.GonderAsync("{\"tip\":\"ping\"}", pingIptal.Token).ConfigureAwait(false);
                        }
                    }
                    catch { /* kanal kapandı */ }
                });

                while (!_iptal.IsCancellationRequested)
                {
                    var metin = await kanal.AlAsync(_iptal.Token).ConfigureAwait(false);
                    if (metin is null) break;
                    // Fire-and-forget per message, so a request waiting on a user decision does
                    // not stop the loop from receiving pings or cancel notices for that request.
                    _ = Task.Run(() => IletiIsleAsync(kanal, metin));
                }

                pingIptal.Cancel();
                Bagli = false;
                Koptu?.Invoke("Sunucu bağlantısı kapandı");
            }
            catch (OperationCanceledException) when (_iptal.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Bagli = false;
                Koptu?.Invoke(ex.Message);
            }

            if (_iptal.IsCancellationRequested) break;
            var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));
            // A cancelled delay means disposal, so the loop exits instead of reconnecting.
            try { await Task.Delay(gecikme + jitter, _iptal.Token).ConfigureAwait(false); }
            catch { break; }
            gecikme = TimeSpan.FromTicks(Math.Min(AzamiGeriCekilme.Ticks, gecikme.Ticks * 2));
        }
    }

    private async Task IletiIsleAsync(IMetinKanali kanal, string metin)
    {
        try
        {
            using var doc = JsonDocument.Parse(metin);
            var k = doc.RootElement;
            if (k.ValueKind != JsonValueKind.Object) return;  // iletinin tamamı: boş, dizi, sayı, metin...
            // Missing or non-string properties come back as "", which is why later checks compare
            // against the empty string.
            static string Al(JsonElement j, string ad) =>
                j.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";

            // "tip" is preferred, and "olay" is read only when "tip" is absent.
            var tip = k.TryGetProperty("tip", out var t) ? t.GetString()
                : k.TryGetProperty("olay", out var o) ? o.GetString() : null;

            if (tip is "kapatildi" or "silindi")
            {
                // Only reports through Koptu; the loop keeps its connection and keeps reading.
                Koptu?.Invoke(tip == "silindi" ? "Cihaz yönetimden silindi" : "Cihaz yönetimden kapatıldı");
                return;
            }
            if (tip == "iptal")
            {
                var oturumId = Al(k, "oturumId");
                if (oturumId != "")
                {
                    // A throwing subscriber is swallowed so that it cannot surface as a handling
                    // error through Koptu.
                    try { IstekIptalEdildi?.Invoke(oturumId); }
                    catch { }
                }
                return;
            }
            if (tip != "baglanti-istegi") return;

            var istek = new BaglantiIstegi(
                Al(k, "oturumId"),
                Al(k, "teknisyen"),
                k.TryGetProperty("firma", out var f) ? f.GetString() : null,
                Al(k, "belirtec"));
            // A request without a session id is dropped with no reply, since a reply needs the id.
            if (istek.OturumId == "") return;

            // Başka bir istek karar beklerken gelen eşzamanlı istek sessizce atılmak yerine reddedilir.
            if (Interlocked.CompareExchange(ref _bekleyenIstek, 1, 0) != 0)
            {
                // The gate is already held, so this request is answered with red and never reaches
                // the decision callbacks.
                await kanal.GonderAsync(JsonSerializer.Serialize(
                    new { tip = "red", oturumId = istek.OturumId }), _iptal.Token).ConfigureAwait(false);
                return;
            }

            // Raised before the decision, so subscribers see every gated request even when it is
            // accepted without asking.
            BaglantiIstegiGeldi?.Invoke(istek);

            // Oturum kodu yalnızca parola tanımlı değilken ve kod isteniyorsa üretilir (8 karakter).
            var kod = _ayar.Parola is null && _ayar.OturumKoduGerekli ? OturumKodu.Uret(null, OturumKodu.VarsayilanHane) : null;

            bool kabul;
            try
            {
                // Unattended acceptance needs a password. Otherwise, with a code, the code-aware
                // callback decides. Failing that, the code is announced through OturumKoduUretildi
                // and KararVer decides.
                if (GozetimsizErisim && _ayar.Parola is not null) kabul = true;
                else if (kod is not null && KodluKararVer is not null) kabul = await KodluKararVer(istek, kod).ConfigureAwait(false);
                else
                {
                    if (kod is not null)
                    {
                        try { _ayar.OturumKoduUretildi?.Invoke(kod); } catch { }
                    }
                    kabul = KararVer is not null && await KararVer(istek).ConfigureAwait(false);
                }
            }
            finally { Volatile.Write(ref _bekleyenIstek, 0); }

            // The gate was released just before, so a new request can be decided while this one's
            // relay and session are still being set up.
            await kanal.GonderAsync(JsonSerializer.Serialize(
                new { tip = kabul ? "kabul" : "red", oturumId = istek.OturumId }), _iptal.Token).ConfigureAwait(false);
            if (!kabul) return;

            var role = await _roleAc(istek.OturumId, istek.Belirtec, _iptal.Token).ConfigureAwait(false);
            var oturum = await HostOturumu.BaslatAsync(role,
                _ayar, new BaglantiBilgisi(istek.OturumId, istek.Teknisyen, istek.Firma, DateTime.UtcNow),
                _iptal.Token, kod).ConfigureAwait(false);
            // A null session ends quietly, even though the peer has already received kabul.
            if (oturum is null) return;

            lock (_oturumlar) _oturumlar.Add(oturum);
            // The session leaves the list however Tamamlandi finishes: success, fault or
            // cancellation.
            _ = oturum.Tamamlandi.ContinueWith(_ =>
            {
                lock (_oturumlar) _oturumlar.Remove(oturum);
            });
            // Raised before Calistir, so subscribers can attach to the session before it starts
            // running.
            OturumHazir?.Invoke(oturum);
            oturum.Calistir();   // her oturum kendi bağlantısını sürer
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Handling failures use the same event as disconnections, even though the host
            // connection itself stays up.
            Koptu?.Invoke("Bağlantı isteği işlenemedi: " + ex.Message);
        }
    }

    /// <summary>Host'u kapatmadan açık tüm oturumların bağlantısını keser.</summary>
    public async Task TumBaglantilariKesAsync(string neden = "Müşteri bağlantıyı kesti")
    {
        HostOturumu[] liste;
        // A snapshot is taken because sessions remove themselves from the list on completion while
        // this method is awaiting.
        lock (_oturumlar) liste = _oturumlar.ToArray();
        foreach (var o in liste) await o.BaglantiyiHemenKesAsync(neden).ConfigureAwait(false);
    }

    public int AktifOturumSayisi
    {
        get { lock (_oturumlar) return _oturumlar.Count; }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops reconnects and in-flight request handling, so no new session is
        // added while the existing ones are being cut.
        _iptal.Cancel();
        await TumBaglantilariKesAsync("Host kapatıldı").ConfigureAwait(false);
        if (_dongu is not null)
        {
            // Waits at most 2 seconds; a timeout or a fault of the loop is ignored.
            try { await _dongu.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* döngüyü beklemesek de olur */ }
        }
    }
}
