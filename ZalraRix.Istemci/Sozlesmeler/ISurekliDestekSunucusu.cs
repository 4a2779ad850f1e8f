/*
 * KurAsync takes kaliciParola and KapatAsync takes only a cancellation token; both are
 * cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Istemci.Sozlesmeler;

public interface ISurekliDestekSunucusu
{
    Task KurAsync(string kaliciParola, CancellationToken iptal = default);
    Task KapatAsync(CancellationToken iptal = default);
}
