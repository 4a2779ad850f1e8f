using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Gerçek <see cref="IHostAgent"/> bağlanana dek yer tutucu: bir uyarı günlükler ve sunucuya
/// bağlanmadan iptal edilene kadar bekler.
/// </summary>
public sealed class BosHostAgent : IHostAgent
{
    private readonly ISaglikGunlugu _gunluk;

    public BosHostAgent(ISaglikGunlugu gunluk) => _gunluk = gunluk;

    public async Task CalistirAsync(IBaglantiKarari karar, CancellationToken iptal)
    {
        _gunluk.Uyari("IHostAgent gerçeklemesi bağlanmamış (yer tutucu); sunucuya bağlanılmıyor.");
        // Waits until cancellation. The cancellation is caught so that shutdown ends the task
        // normally, not as faulted.
        try { await Task.Delay(Timeout.Infinite, iptal); }
        catch (OperationCanceledException) { /* kapatma/iptal: normal sonlanma */ }
    }
}
