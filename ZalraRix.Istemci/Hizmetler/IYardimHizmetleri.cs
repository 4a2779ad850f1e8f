namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Yardım menüsünün eylemleri: güncelleme, günlük, video, hakkında.</summary>
public interface IYardimHizmetleri
{
    bool VideoVar { get; }
    Task GuncelleAsync();
    void GunlukGoster();
    void VideoAc();
    void HakkindaGoster();
}
