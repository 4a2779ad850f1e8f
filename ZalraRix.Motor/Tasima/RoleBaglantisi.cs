using System.Net.WebSockets;
using ZalraRix.Motor.Protokol;

namespace ZalraRix.Motor.Tasima;

/// <summary>
/// Oturum rölesi <c>/rel/{oturumId}</c>: her <see cref="IByteKanali"/> iletisi tek bir ikili
/// WebSocket mesajıdır. Röle baytları değiştirmeden karşı uca taşır.
/// </summary>
public static class RoleBaglantisi
{
    /// <summary>Çerçeve sınırı artı şifreli kanalın ek yükü.</summary>
    public const int AzamiMesaj = Cerceve.AzamiVeri + 1024;

    public static async Task<IByteKanali> AcAsync(SunucuAyari ayar, string oturumId, string rol, string belirtec,
        CancellationToken iptal)
    {
        var ws = new ClientWebSocket();
        // Keep-alive pings go out every 30 s while the channel is idle.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        try
        {
            await ws.ConnectAsync(ayar.RoleUri(oturumId, rol, belirtec), iptal).ConfigureAwait(false);
            return new WebSocketByteKanali(ws);
        }
        catch
        {
            // On a failed connect the socket is disposed here, because the caller never receives a
            // channel to dispose.
            ws.Dispose();
            throw;
        }
    }

    private sealed class WebSocketByteKanali : IByteKanali
    {
        private readonly ClientWebSocket _ws;
        /// <summary>
        /// ClientWebSocket allows one send at a time, so the semaphore serializes concurrent
        /// GonderAsync calls.
        /// </summary>
        private readonly SemaphoreSlim _kilit = new(1, 1);

        public WebSocketByteKanali(ClientWebSocket ws) => _ws = ws;

        public async Task GonderAsync(ReadOnlyMemory<byte> mesaj, CancellationToken iptal = default)
        {
            await _kilit.WaitAsync(iptal).ConfigureAwait(false);
            try { await _ws.SendAsync(mesaj, WebSocketMessageType.Binary, true, iptal).ConfigureAwait(false); }
            finally { _kilit.Release(); }
        }

        /// <summary>Kapanışta ya da kopan bağlantıda null; sınırı aşan ileti ProtokolHatasi.</summary>
        public async Task<byte[]?> AlAsync(CancellationToken iptal = default)
        {
            using var ms = new MemoryStream();
            // One message can span several receives; the parts are joined until EndOfMessage.
            var tampon = new byte[64 * 1024];
            try
            {
                ValueWebSocketReceiveResult sonuc;
                do
                {
                    sonuc = await _ws.ReceiveAsync(tampon.AsMemory(), iptal).ConfigureAwait(false);
                    // A close frame in the middle of a message discards the part already read.
                    if (sonuc.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(tampon, 0, sonuc.Count);
                    // The limit is checked after each write, so at most one 64 KiB buffer beyond
                    // AzamiMesaj is held before the throw.
                    if (ms.Length > AzamiMesaj) throw new ProtokolHatasi("Röle mesajı sınırı aşıyor.");
                } while (!sonuc.EndOfMessage);
                return ms.ToArray();
            }
            catch (WebSocketException) { return null; }
        }

        public async Task KapatAsync()
        {
            try
            {
                // A close frame can be sent only in these states. CloseOutputAsync does not wait
                // for the peer's reply.
                if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException) { }
        }

        public async ValueTask DisposeAsync()
        {
            await KapatAsync().ConfigureAwait(false);
            _ws.Dispose();
        }
    }
}
