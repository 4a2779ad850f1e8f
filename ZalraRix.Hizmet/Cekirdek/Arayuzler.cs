namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Hizmetin sağlık günlüğü (dosya ve olay günlüğü).</summary>
public interface ISaglikGunlugu
{
    void Bilgi(string mesaj);
    void Uyari(string mesaj);
    void Hata(string mesaj, Exception? ex = null);
}

/// <summary>Etkin konsol oturumunu bildirir; oturum yoksa null.</summary>
public interface IOturumSaglayici
{
    OturumBilgisi? EtkinOturum();
}

/// <summary>Gelen gözetimsiz bağlantı isteği için kararı verir.</summary>
public interface IBaglantiKarari
{
    Task<BaglantiKarari> KararVerAsync(BaglantiIstegi istek, CancellationToken iptal);
}

/// <summary>Gözetimsiz erişim politikasının okunduğu yer.</summary>
public interface IPolitikaDeposu
{
    GozetimsizPolitika Oku();
}

/// <summary>Sunucuya host olarak bağlanan ve istekleri karara soran ajan.</summary>
public interface IHostAgent
{
    Task CalistirAsync(IBaglantiKarari karar, CancellationToken iptal);
}

/// <summary>Yardımcı sürecini bir oturumda başlatır, durdurur ve yoklar.</summary>
public interface ISurecBaslatici
{
    /// <returns>Başlatılan sürecin kimliği.</returns>
    int Baslat(int oturumId, YardimciKipi kip, string boruAdi, string belirtec);
    void Durdur(int surecId);
    bool CalisiyorMu(int surecId);
}

/// <summary>Kabul edilen bağlantının göstergesini gösterir; gösterilemezse false.</summary>
public interface IGostergeSaglayici
{
    bool Goster(BaglantiIstegi istek, OturumBilgisi? oturum);
}

/// <summary>Oturum değişince bekleyen göstergeleri işler.</summary>
public interface IBekleyenGostergeIsleyici
{
    void OturumDegisti(OturumBilgisi? oturum);
}

/// <summary>Yardımcı dosyasının güvenliğini denetler; başarısızsa <see cref="YardimciDenetimHatasi"/> atar.</summary>
public interface IYardimciDenetcisi
{
    void Denetle(string yardimciYolu);
}
