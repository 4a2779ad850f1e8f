/*
 * Turns permanent support on or off on the server for this device. Each call first runs `Hazirla`,
 * which loads the stored device identity (or throws if none exists) and builds a one-off client
 * from the configured server address. The client is disposed by `using` when the call ends. Server
 * errors pass through `Cevir`, network errors get a fixed text, and success is logged only after
 * the client is disposed.
 */
using System.Net.Http;
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

namespace ZalraRix.Istemci.Gercek;

/// <summary>
/// Sürekli destek kaydını (<see cref="ISurekliDestekSunucusu"/>) bu cihazın kimliği ve
/// ayarlardaki sunucu adresiyle sunucuda açar ya da kapatır; sunucu hataları Türkçe
/// iletilere çevrilir.
/// </summary>
public sealed class GercekSurekliDestekSunucusu : ISurekliDestekSunucusu
{
    public async Task KurAsync(string? kaliciParola, CancellationToken iptal = default)
    {
        (SunucuIstemcisi api, CihazKimligi kimlik) = Hazirla();
        using (api)
        {
            try
            {
                // The device id and device key identify this machine; `kaliciParola` is passed
                // through as given and may be null.
                await api.SurekliDestekKurAsync(kimlik.Id, kimlik.CihazAnahtari, kaliciParola, iptal);
            }
            catch (SunucuHatasi e) { throw Cevir(e); }
            catch (HttpRequestException) { throw new InvalidOperationException("Sunucuya ulaşılamadı."); }
        }
        // Reached only on success, since every caught failure is rethrown.
        gunluk.Bilgi("Sürekli destek sunucuya kaydedildi.");
    }

    public async Task KapatAsync(CancellationToken iptal = default)
    {
        (SunucuIstemcisi api, CihazKimligi kimlik) = Hazirla();
        using (api)
        {
            try
            {
                await api.SurekliDestekKapatAsync(kimlik.Id, kimlik.CihazAnahtari, iptal);
            }
            catch (SunucuHatasi e) { throw Cevir(e); }
            catch (HttpRequestException) { throw new InvalidOperationException("Sunucuya ulaşılamadı."); }
        }
        gunluk.Bilgi("Sürekli destek sunucudan silindi.");
    }

    private readonly CihazDeposu cihaz;
    private readonly IAyarDeposu ayar;
    private readonly DosyaGunlugu gunluk;

    public GercekSurekliDestekSunucusu(CihazDeposu cihaz, IAyarDeposu ayar, DosyaGunlugu gunluk)
    {
        this.cihaz = cihaz;
        this.ayar = ayar;
        this.gunluk = gunluk;
    }

    private (SunucuIstemcisi Api, CihazKimligi Kimlik) Hazirla()
    {
        CihazKimligi kimlik = cihaz.Yukle()
            ?? throw new InvalidOperationException("Cihaz henüz sunucuya kayıtlı değil.");
        // Settings are read on each call, so a changed server address takes effect on the next
        // call.
        return (new SunucuIstemcisi(new SunucuAyari(ayar.AyarlariYukle().SunucuAdresi), null), kimlik);
    }

    /// <summary>
    /// A 409 gets its own text, which replaces the generic "already exists" text that
    /// `SunucuHatalari` would give. All other statuses defer to `SunucuHatalari.Metin`, and the
    /// original error is kept as the inner exception.
    /// </summary>
    private static InvalidOperationException Cevir(SunucuHatasi e)
        => new(e.Durum == 409
            ? "Bu cihaz bir müşteriye bağlı değil (kurulum anahtarıyla kurulmalı)."
            : SunucuHatalari.Metin(e), e);
}
