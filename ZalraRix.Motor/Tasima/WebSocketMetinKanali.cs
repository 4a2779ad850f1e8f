/*
 * Defines a text-message channel contract and two implementations, one over a client WebSocket and
 * one over a pair of in-memory channels. BaglanAsync connects and sends a JSON identity message
 * with id, device key and version. It then reads exactly one reply and returns the channel only
 * when that reply's tip is "tamam", otherwise it disposes the socket and throws. Sends are
 * serialized by a semaphore, and receives join fragments up to a size limit. Both implementations
 * signal the end of the channel by returning null from AlAsync rather than throwing.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ZalraRix.Motor.Tasima;

/// <summary>Metin iletileri taşıyan kanal (bağlantı istekleri, ping).</summary>
public interface IMetinKanali : IAsyncDisposable
{
    Task GonderAsync(string metin, CancellationToken iptal = default);
    /// <summary>
    /// Null means the channel has ended; callers treat it as a disconnect.
    /// </summary>
    Task<string?> AlAsync(CancellationToken iptal = default);
}

/// <summary>
/// Host'un sunucuyla metin bağlantısı: <c>/host</c>. Bağlantı boşta beklerken kopmasın diye
/// keepalive 30 sn. Bağlanınca host kimliği gönderilir, sunucu "tamam" demezse bağlantı reddedilir.
/// </summary>
public sealed class WebSocketMetinKanali : IMetinKanali
{
    public static async Task<WebSocketMetinKanali> BaglanAsync(
        Uri uri, string id, string cihazAnahtari, CancellationToken iptal, string? surum = null)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        try
        {
            await ws.ConnectAsync(uri, iptal).ConfigureAwait(false);
            // Created before the handshake so the identity exchange uses the same send and receive
            // paths as later traffic.
            var kanal = new WebSocketMetinKanali(ws);

            await kanal.GonderAsync(
                JsonSerializer.Serialize(new { id, cihaz = cihazAnahtari, surum }), iptal).ConfigureAwait(false);

            // A null reply (socket closed) leaves tip null and is reported as a rejection with
            // "bağlantı kapandı".
            var cevap = await kanal.AlAsync(iptal).ConfigureAwait(false);
            string? tip = null, neden = null;
            if (cevap is not null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(cevap);
                    // Unparseable JSON is ignored here, which also leaves tip null and counts as
                    // rejection.
                    tip = doc.RootElement.TryGetProperty("tip", out var t) ? t.GetString() : null;
                    neden = doc.RootElement.TryGetProperty("neden", out var n) ? n.GetString() : null;
                }
                catch (JsonException) { }
            }
            if (tip != "tamam")
            {
                // The status is always 401, whatever the server's stated reason.
                throw new SunucuHatasi(401,
                    "Sunucu host kimliğini reddetti: " + (neden ?? "bağlantı kapandı"));
            }
            return kanal;
        }
        catch
        {
            // Covers connect failure, cancellation and rejection alike, and the socket is disposed
            // before rethrowing.
            ws.Dispose();
            throw;
        }
    }

    private readonly ClientWebSocket _ws;
    /// <summary>
    /// ClientWebSocket allows only one outstanding send, and this channel is written both by the
    /// pinger and by request handlers.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    private WebSocketMetinKanali(ClientWebSocket ws) => _ws = ws;

    public async Task GonderAsync(string metin, CancellationToken iptal = default)
    {
        await _kilit.WaitAsync(iptal).ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(Encoding.UTF8.GetBytes(metin), WebSocketMessageType.Text, true, iptal)
                .ConfigureAwait(false);
        }
        finally { _kilit.Release(); }
    }

    public async Task<string?> AlAsync(CancellationToken iptal = default)
    {
        using var ms = new MemoryStream();
        var tampon = new byte[8192];
        // Socket errors become null, while cancellation is not caught here and propagates to the
        // caller.
        try
        {
            WebSocketReceiveResult sonuc;
            do
            {
                sonuc = await _ws.ReceiveAsync(tampon, iptal).ConfigureAwait(false);
                if (sonuc.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(tampon, 0, sonuc.Count);  // 8 KB tampona tek seferde sığmayan mesajlar.
                // Past 1,000,000 bytes the message is abandoned as if the channel ended; for
                // example, 123 full 8192-byte fragments make 1,007,616 bytes.
                if (ms.Length > 1_000_000) return null;
            } while (!sonuc.EndOfMessage);
            // Decoded only after the final fragment, so a multi-byte UTF-8 character split across
            // fragments is kept intact.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (WebSocketException) { return null; }
    }

    public ValueTask DisposeAsync() { _ws.Dispose(); return ValueTask.CompletedTask; }
}

/// <summary>Bellekte eş ikili kanal — sahte sunucu testleri için.</summary>
public sealed class BellekMetinKanali : IMetinKanali
{
    public static (BellekMetinKanali a, BellekMetinKanali b) Cift()
    {
        var a = System.Threading.Channels.Channel.CreateUnbounded<string>();
        var b = System.Threading.Channels.Channel.CreateUnbounded<string>();
        // Each end writes into the channel the other end reads, so text sent on a arrives at b and
        // the reverse.
        return (new BellekMetinKanali(a.Writer, b.Reader), new BellekMetinKanali(b.Writer, a.Reader));
    }

    private readonly System.Threading.Channels.ChannelWriter<string> _y;
    private readonly System.Threading.Channels.ChannelReader<string> _o;

    private BellekMetinKanali(System.Threading.Channels.ChannelWriter<string> y,
                              System.Threading.Channels.ChannelReader<string> o)
    {
        _y = y; _o = o;
    }

    public Task GonderAsync(string m, CancellationToken i = default)
    {
        // The channels are unbounded, so the write succeeds unless this end has already been
        // completed, in which case the text is dropped.
        _y.TryWrite(m);
        return Task.CompletedTask;
    }

    public async Task<string?> AlAsync(CancellationToken i = default)
    {
        // Returns null once the peer has completed its writer and every queued message has been
        // read.
        try { return await _o.ReadAsync(i).ConfigureAwait(false); }
        catch (System.Threading.Channels.ChannelClosedException) { return null; }
    }

    public ValueTask DisposeAsync()
    {
        // Completes only this end's writer; this end can still read what the peer sends.
        _y.TryComplete();
        return ValueTask.CompletedTask;
    }
}
