/*
 * Transport contract that sends and receives byte messages asynchronously with cancellation.
 * AlAsync may yield null, and closing and disposal are both asynchronous.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Motor.Tasima
{
    public interface IByteKanali : IAsyncDisposable
    {
        Task GonderAsync(ReadOnlyMemory<byte> mesaj, CancellationToken iptal = default);
        Task<byte[]?> AlAsync(CancellationToken iptal = default);
        Task KapatAsync();
    }
}
