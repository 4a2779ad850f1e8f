namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>
/// Çok katmanlı gözetimsiz politika: bir katman bile reddederse sonuç reddetme.
/// Ağ/OS'a bağımlılığı yoktur (saf çekirdek).
/// </summary>
public static class PolitikaDegerlendirici
{
    public static BaglantiKarari Degerlendir(GozetimsizPolitika p, BaglantiIstegi istek)
    {
        // Checks run in order and the first failure supplies the reason. The password must be both
        // configured and verified for this request.
        if (!p.HizmetModuAcik)
        {
            return new BaglantiKarari(KararSonucu.Reddet, "Gözetimsiz erişim (hizmet modu) kapalı.");
        }

        if (!p.KalicParolaAyarli)
        {
            return new BaglantiKarari(KararSonucu.Reddet, "Kalıcı parola ayarlı değil; gözetimsiz bağlantı kabul edilmez.");
        }

        if (!istek.KalicParolaDogrulandi)
        {
            return new BaglantiKarari(KararSonucu.Reddet, "Kalıcı parola doğrulanmadı.");
        }

        return new BaglantiKarari(KararSonucu.Kabul, "Gözetimsiz erişim açık ve kalıcı parola doğrulandı.");
    }
}
