using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Gösterge isteğini yardımcıya iletir: <c>GOSTERGE &lt;oturumId&gt; &lt;teknisyen&gt;</c> gönderir ve
/// yalnız <c>GOSTERGE-TAMAM &lt;oturumId&gt;</c> cevabını onay sayar; cevapsızlık ya da başka cevap reddir.
/// </summary>
public sealed class GostergeOnayKopru
{
    /// <summary>Bekleme verilmezse yardımcının cevabı için tanınan süre.</summary>
    public static readonly TimeSpan VarsayilanBekleme = TimeSpan.FromSeconds(10);

    private readonly Func<string, TimeSpan, string?> _gonderVeBekle;
    private readonly TimeSpan _bekleme;

    public GostergeOnayKopru(Func<string, TimeSpan, string?> gonderVeBekle, TimeSpan? bekleme = null)
    {
        _gonderVeBekle = gonderVeBekle;
        _bekleme = bekleme ?? VarsayilanBekleme;
    }

    public bool Bildir(BaglantiIstegi istek, OturumBilgisi oturum) =>
        _gonderVeBekle("GOSTERGE " + istek.OturumId + " " + istek.Teknisyen, _bekleme) == "GOSTERGE-TAMAM " + istek.OturumId;
}
