using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Motor.Tasima
{
    /// <summary>
    /// Message-based text channel; each AlAsync returns one whole message.
    /// </summary>
    public interface IMetinKanali : System.IAsyncDisposable
    {
        Task GonderAsync(string metin, CancellationToken iptal = default);
        Task<string> AlAsync(CancellationToken iptal = default);
    }

    /// <summary>
    /// Message-based byte channel; KapatAsync closes it separately from disposal.
    /// </summary>
    public interface IByteKanali : System.IAsyncDisposable
    {
        Task GonderAsync(System.ReadOnlyMemory<byte> mesaj, CancellationToken iptal = default);
        Task<byte[]> AlAsync(CancellationToken iptal = default);
        Task KapatAsync();
    }
}
