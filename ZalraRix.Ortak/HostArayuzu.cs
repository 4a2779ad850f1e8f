using ZalraRix.Motor.Oturum;

namespace ZalraRix.Ortak;

/// <summary>
/// Host tarafının kullanıcıya dönük yüzü: bağlantı izni (kodlu ya da kodsuz), bildirim ve
/// oturum süresince açık kalan bağlantı göstergesi.
/// </summary>
public interface IHostArayuzu
{
    Task<bool> IzinIsteAsync(string teknisyen, string firma);
    Task<bool> KodluIzinIsteAsync(string teknisyen, string firma, string kod);
    void IzinIsteginiIptalEt();
    void Bildir(string mesaj);
    /// <param name="hemenKes">Göstergedeki Kes düğmesinin çağırdığı işlev.</param>
    IHostGostergesi GostergeAc(string teknisyen, HostAyarlari ayar, Func<Task> hemenKes);
}

/// <summary>Açık bağlantı göstergesi.</summary>
public interface IHostGostergesi
{
    void Kapat();
}
