/*
 * Keeps the service attached to the server as a host until it is cancelled. Each pass reads the
 * configuration. When the configuration is missing, the loop waits 30 seconds and tries again.
 * Otherwise it builds one HostBaglantisi, starts it, holds it until cancellation and then disposes
 * it. KararVer records each accepted request in a dictionary keyed by session id, and the session
 * callback later removes that entry and hands the session to the helper bridge.
 */
using System.Collections.Concurrent;
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;
using BaglantiIstegi = ZalraRix.Motor.Tasima.BaglantiIstegi;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Hizmetin sunucu ile hattı: Host olarak bağlanır, gelen bağlantı isteklerini <see cref="IBaglantiKarari"/>'ne sorar,
/// onaylanırsa bekleyene verir ve oturumu yardımcıya devreder. Yapılandırma yoksa 30 sn sonra yeniden bakılır.
/// </summary>
public sealed class GercekHostAgent : IHostAgent
{
    private readonly YardimciKoprusu _kopru;
    private readonly ISaglikGunlugu _gunluk;
    private readonly Func<HizmetHostYapilandirmasi?> _yapilandirma;

    public GercekHostAgent(YardimciKoprusu kopru, ISaglikGunlugu gunluk, Func<HizmetHostYapilandirmasi?> yapilandirma)
    {
        _kopru = kopru;
        _gunluk = gunluk;
        _yapilandirma = yapilandirma;
    }

    public async Task CalistirAsync(IBaglantiKarari karar, CancellationToken iptal)
    {
        while (!iptal.IsCancellationRequested)
        {
            var yapilandirma = _yapilandirma();
            if (yapilandirma is null)
            {
                _gunluk.Uyari("Hizmet yapılandırması yok (hizmet-host.json); 30 sn sonra yeniden bakılacak.");
                // Cancellation during the wait ends the loop instead of retrying.
                try { await Task.Delay(30000, iptal); } catch (OperationCanceledException) { break; }
                continue;
            }

            var ayar = new SunucuAyari(yapilandirma.Kimlik.Sunucu);
            // A new dictionary is made on each pass, so accepted requests never outlive the
            // connection they arrived on.
            var bekleyen = new ConcurrentDictionary<string, BaglantiIstegi>();
            var bag = new HostBaglantisi(
                new HostAyarlari { Parola = yapilandirma.KaliciParola?.Parola() },
                async ct => await WebSocketMetinKanali.BaglanAsync(ayar.HostUri(), yapilandirma.Kimlik.Id, yapilandirma.Kimlik.CihazAnahtari, ct),
                (oturumId, belirtec, _) =>
                {
                    // Only requests that KararVer accepted are found here; an unknown session id,
                    // or a bridge that refuses the session, is only logged.
                    if (!bekleyen.TryRemove(oturumId, out var istek) ||
                        !_kopru.OturumBaslat(new YardimciOturum(oturumId, belirtec, istek.Teknisyen, istek.Firma ?? "")))
                    {
                        _gunluk.Uyari("Oturum yardımcıya devredilemedi.");
                    }
                    // Veri kanalı hizmet süreci üzerinden kurulmuyor; yardımcı kendi bağlantısını açıyor.
                    throw new OperationCanceledException();
                })
            {
                // Gözetimsiz erişim kapalı: her bağlantı onaya düşer.
                GozetimsizErisim = false,
                KararVer = async istek =>
                {
                    var sonuc = await karar.KararVerAsync(new Cekirdek.BaglantiIstegi(istek.OturumId, istek.Teknisyen, istek.Firma ?? "", true), iptal);
                    // A request is also refused when the bridge is not ready, so nothing is
                    // recorded that could not be handed over.
                    if (sonuc.Sonuc != KararSonucu.Kabul || !_kopru.Hazir) return false;
                    bekleyen[istek.OturumId] = istek;
                    return true;
                },
            };
            bag.Baglandi += () => _gunluk.Bilgi("Hizmet sunucuya bağlandı.");
            bag.Koptu += n => _gunluk.Uyari("Sunucu bağlantısı: " + n);

            bag.Baslat();
            // Task.Delay with Timeout.Infinite ends only on cancellation, so after disposal the
            // while condition is false and the loop exits; the loop repeats only while
            // configuration is missing.
            try { await Task.Delay(Timeout.Infinite, iptal); } catch (OperationCanceledException) { }
            await bag.DisposeAsync();
        }
    }
}
