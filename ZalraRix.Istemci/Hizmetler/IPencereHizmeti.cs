using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.ViewModels;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Görünüm modellerinin pencere, ileti, pano ve adres işlerini yaptırdığı hizmet.</summary>
public interface IPencereHizmeti
{
    /// <summary>Giriş penceresini gösterir; giriş yapıldıysa true.</summary>
    bool GirisGoster();
    void AnaFormGoster();
    bool CihazDuzenleGoster(CihazDuzenleViewModel vm);
    void AyarlarGoster();
    void Mesaj(string metin);
    bool Onayla(string metin);
    /// <summary>Vazgeçilirse null.</summary>
    string? ParolaIste(string baslik);
    LisansCihazi? CihazSec(IReadOnlyList<LisansCihazi> cihazlar);
    void PanoyaKopyala(string metin);
    string? PanodanOku();
    void WebDestekAc();
    void AdresAc(string adres);
}
