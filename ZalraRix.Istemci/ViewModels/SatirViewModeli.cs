/*
 * Row types for the grouped device list. The abstract base lets one collection hold both group
 * header rows and device rows. GrupSatiri stores counts computed by its creator, while CihazSatiri
 * reads its display values from the wrapped record on each access.
 */
using ZalraRix.Istemci.Sozlesmeler;
using ZalraRix.Istemci.Yardimcilar;

namespace ZalraRix.Istemci.ViewModels;

/// <summary>Müşteri listesindeki gruplanmış etiket gösterimindeki satırlar.</summary>
public abstract class SatirViewModel
{
}

/// <summary>Grup başlık satırı.</summary>
public sealed class GrupSatiri : SatirViewModel
{
    public GrupSatiri(string anahtar, string baslik, int sayi, int cevrimici, bool acik)
    {
        Anahtar = anahtar;
        Baslik = baslik;
        Sayi = sayi;
        Cevrimici = cevrimici;
        Acik = acik;
    }

    public string Anahtar { get; }

    public string Baslik { get; }

    public int Sayi { get; }

    public int Cevrimici { get; }

    public bool Acik { get; }

    /// <summary>
    /// Online count over total, e.g. 3 online of 10 gives "3/10".
    /// </summary>
    public string SayiMetni => $"{Cevrimici}/{Sayi}";
}

/// <summary>Grup altındaki cihaz satırı.</summary>
public sealed class CihazSatiri : SatirViewModel
{
    public CihazSatiri(CihazKaydi cihaz)
    {
        Cihaz = cihaz;
    }

    public CihazKaydi Cihaz { get; }

    public string Ad => Cihaz.Ad;

    public string IdBicimli => IdBicimi.Bicimle(Cihaz.Id);

    public bool Cevrimici => Cihaz.Cevrimici;

    /// <summary>
    /// An empty version shows nothing; otherwise it gets a "v" prefix, so "2.1" becomes "v2.1".
    /// </summary>
    public string Surum => string.IsNullOrEmpty(Cihaz.Surum) ? "" : "v" + Cihaz.Surum;
}
