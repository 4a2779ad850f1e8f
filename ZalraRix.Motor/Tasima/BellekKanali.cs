using System.Threading.Channels;

namespace ZalraRix.Motor.Tasima;

/// <summary>
/// Bellekte çalışan ikili bir kanal. Çekirdeği gerçek ağ olmadan test etmek için — sunucu
/// olmadan. Üretim yolu bu sınıfı kullanmaz.
/// </summary>
public sealed class BellekKanali : IByteKanali
{
    /// <summary>Birbirine bağlı iki uç. A'ya yazılan B'de okunur, tersi de geçerli.</summary>
    public static (BellekKanali a, BellekKanali b) Cift()
    {
        // Cross-wired: a's writer feeds b's reader and b's writer feeds a's reader.
        var a = Channel.CreateUnbounded<byte[]>();
        var b = Channel.CreateUnbounded<byte[]>();
        return (new BellekKanali(a.Writer, b.Reader), new BellekKanali(b.Writer, a.Reader));
    }

    /// <summary>
    /// Gönderilen her mesajın kopyasına uygulanır; dönüş değeri karşı uca iletilen şey olur.
    /// Null dönerse mesaj düşürülür. Araya girme testleri içindir.
    /// </summary>
    public Func<byte[], byte[]?>? Araya { get; set; }

    private readonly ChannelWriter<byte[]> _yaz;
    private readonly ChannelReader<byte[]> _oku;

    private BellekKanali(ChannelWriter<byte[]> y, ChannelReader<byte[]> o)
    { _yaz = y; _oku = o; }

    public Task GonderAsync(ReadOnlyMemory<byte> mesaj, CancellationToken iptal = default)
    {
        // Sınırsız kanal: göndereni asla bloklamaz.
        var kopya = mesaj.ToArray();
        // Araya receives a copy, so changing it never touches the caller's buffer.
        if (Araya is not null)
        {
            var degisen = Araya(kopya);
            if (degisen is null) return Task.CompletedTask;   // mesaj düşürülür
            kopya = degisen;
        }
        _yaz.TryWrite(kopya);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null only after the peer's writer is completed and every queued message has been
    /// read. Cancellation throws.
    /// </summary>
    public async Task<byte[]?> AlAsync(CancellationToken iptal = default)
    {
        try { return await _oku.ReadAsync(iptal).ConfigureAwait(false); }
        catch (ChannelClosedException) { return null; }
    }

    /// <summary>Yazma ucunu kapatır; karşı uçtaki AlAsync kalan mesajlardan sonra null döner.</summary>
    public Task KapatAsync() { _yaz.TryComplete(); return Task.CompletedTask; }

    /// <summary>
    /// Same effect as KapatAsync. The reading side stays open.
    /// </summary>
    public ValueTask DisposeAsync() { _yaz.TryComplete(); return ValueTask.CompletedTask; }
}
