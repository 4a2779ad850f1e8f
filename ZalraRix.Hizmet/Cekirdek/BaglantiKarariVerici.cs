namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>
/// <see cref="IBaglantiKarari"/> portunun çalışan uygulaması: politika deposu, oturum sağlayıcı,
/// gösterge sağlayıcı ve sağlık günlüğü üstünden gözetimsiz politikayı değerlendirir
/// (<see cref="PolitikaDegerlendirici"/>). Kabul edilen bağlantının göstergesi gösterilemezse
/// bağlantı reddedilir; her karar günlüğe yazılır.
/// </summary>
public sealed class BaglantiKarariVerici : IBaglantiKarari
{
    private readonly IPolitikaDeposu depo;
    private readonly IGostergeSaglayici gosterge;
    private readonly IOturumSaglayici oturum;
    private readonly ISaglikGunlugu gunluk;

    public BaglantiKarariVerici(
        IPolitikaDeposu depo,
        IGostergeSaglayici gosterge,
        IOturumSaglayici oturum,
        ISaglikGunlugu gunluk)
    {
        this.depo = depo;
        this.gosterge = gosterge;
        this.oturum = oturum;
        this.gunluk = gunluk;
    }

    public Task<BaglantiKarari> KararVerAsync(BaglantiIstegi istek, CancellationToken iptal)
    {
        // Policy is read on every request, so a change applies to the next connection.
        var karar = PolitikaDegerlendirici.Degerlendir(this.depo.Oku(), istek);

        // The indicator is attempted only after acceptance. Only an explicit false from Goster
        // turns the acceptance into a rejection.
        if (karar.Sonuc == KararSonucu.Kabul
            && this.gosterge.Goster(istek, this.oturum.EtkinOturum()) is false)
        {
            karar = new BaglantiKarari(KararSonucu.Reddet, "Bağlantı göstergesi gösterilemedi; göstergesiz kabul yok.");
        }

        // Every decision is logged, rejections included, with technician, firm and reason.
        this.gunluk.Bilgi($"Bağlantı kararı: {karar.Sonuc} — oturum={istek.OturumId} teknisyen={istek.Teknisyen} firma={istek.Firma} gerekçe={karar.Gerekce}");

        return Task.FromResult(karar);
    }
}
