/*
 * Runs as the hosted background service. The host agent runs on its own task with retries, and the
 * helper bridge runs too when one is injected. Every two seconds it polls the active session and
 * passes it to the session manager and the pending-indicator handler. On stop it stops all
 * sessions and then waits for the agent task.
 */
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Hizmet.Windows;
using Microsoft.Extensions.Hosting;

namespace ZalraRix.Hizmet;

public sealed class Worker : BackgroundService
{
    public static readonly TimeSpan YoklamaAraligi = TimeSpan.FromSeconds(2);
    private readonly IHostAgent _ajan;
    private readonly IBaglantiKarari _karar;
    private readonly OturumYoneticisi _oturumYoneticisi;
    private readonly IOturumSaglayici _saglayici;
    private readonly ISaglikGunlugu _gunluk;
    private readonly YardimciKoprusu? _kopru;
    private readonly IBekleyenGostergeIsleyici? _bekleyenGosterge;

    public Worker(IHostAgent ajan, IBaglantiKarari karar, OturumYoneticisi oturum, IOturumSaglayici saglayici, ISaglikGunlugu gunluk, YardimciKoprusu? kopru = null, IBekleyenGostergeIsleyici? bekleyenGosterge = null)
    {
        _ajan = ajan;
        _karar = karar;
        _oturumYoneticisi = oturum;
        _saglayici = saglayici;
        _gunluk = gunluk;
        _kopru = kopru;
        _bekleyenGosterge = bekleyenGosterge;
    }

    protected override async Task ExecuteAsync(CancellationToken iptal)
    {
        _gunluk.Bilgi("ZalraRix hizmeti başladı.");
        // A normal return or a cancellation ends the loop. Any other exception is logged and
        // retried after 10 s. The ContinueWith swallows a cancelled delay so the loop condition
        // decides.
        var ajan = Task.Run(async () =>
        {
            while (!iptal.IsCancellationRequested)
            {
                try
                {
                    await _ajan.CalistirAsync(_karar, iptal);
                    break;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _gunluk.Hata("Host ajanı düştü; 10 sn sonra yeniden denenecek.", ex);
                    await Task.Delay(10000, iptal).ContinueWith(_ => { });
                }
            }
        }, iptal);

        // The bridge task is discarded, so its faults are not observed here.
        _ = _kopru is null ? Task.CompletedTask : Task.Run(() => _kopru!.CalistirAsync(iptal), iptal);
        using var yoklama = new PeriodicTimer(YoklamaAraligi);
        try
        {
            // With do-while, the first poll runs at once, before the timer's first tick.
            do
            {
                try
                {
                    var oturum = _saglayici.EtkinOturum();
                    _oturumYoneticisi.Isle(oturum);
                    _bekleyenGosterge?.OturumDegisti(oturum);
                }
                catch (Exception ex) { _gunluk.Hata("Oturum yoklaması başarısız.", ex); }
            }
            while (await yoklama.WaitForNextTickAsync(iptal));
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Poll errors are caught inside the loop, so only cancellation reaches here. Sessions
            // are stopped either way.
            _oturumYoneticisi.Durdur("Hizmet duruyor.");
            _gunluk.Bilgi("ZalraRix hizmeti durdu.");
        }
        // The continuation keeps the agent task's fault or cancellation from being rethrown by
        // ExecuteAsync.
        await ajan.ContinueWith(_ => { });
    }
}
