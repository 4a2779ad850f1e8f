using ZalraRix.Motor.Oturum;

namespace ZalraRix.Istemci.Gercek;

/// <summary>
/// Teknisyen tarafının arayüzü: parola ya da oturum kodu sorar, hatayı gösterir, oturum
/// penceresini açar. Null yanıt, kullanıcının vazgeçtiği anlamına gelir.
/// </summary>
public interface IViewerArayuzu
{
    /// <summary>Deneme 1'den büyükse önceki parola reddedilmiştir.</summary>
    Task<string?> ParolaIsteAsync(string musteriAdi, int deneme);
    Task<string?> KodIsteAsync(string musteriAdi, int deneme);
    void Hata(string metin);
    IViewerPenceresi Ac(ViewerOturumu v, ViewerBilgisi b, bool yalnizDosya);
}

/// <summary>Açılan oturum penceresi; her iş parçacığından kapatılabilir.</summary>
public interface IViewerPenceresi
{
    event Action? Kapandi;
    void Kapat();
}

/// <summary>
/// Oturum penceresinin gösterdiği bağlantı bilgisi. <paramref name="Izleyici"/> true ise
/// yalnız izlenir, giriş gönderilmez.
/// </summary>
public sealed record ViewerBilgisi(string MusteriAdi, string UzakKimlik, string TeknisyenAdi,
    DateTime Baslangic, bool Izleyici);
