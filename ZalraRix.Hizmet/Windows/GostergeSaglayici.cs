/*
 * Decides whether an unattended connection may go ahead by showing an indicator to the user. With
 * an active session, Goster calls the notify delegate at once and rejects the request if it
 * returns false or throws. Otherwise the request is queued with its UTC time. OturumDegisti, on an
 * active-session signal, drains the queue and notifies each entry again, calling the cut delegate
 * when that fails. BaglantiBitti drops queued entries; the queue is shared under _kilit, while
 * delegates run outside it.
 */
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Gerçek göstergenin <see cref="IGostergeSaglayici"/> uygulaması: etkin oturumda gösterge
/// isteği yardımcıya iletilir ve onaylanmazsa bağlantı reddedilir. Etkin oturum yoksa istek
/// (sınırlı sayıda) bekletilir; <see cref="IBekleyenGostergeIsleyici"/> üzerinden oturum açılınca
/// bekleyen bağlantılar için gösterge isteği yinelenir.
/// </summary>
public sealed class GostergeSaglayici : IGostergeSaglayici, IBekleyenGostergeIsleyici
{
    private readonly ISaglikGunlugu _gunluk;
    private readonly Func<BaglantiIstegi, OturumBilgisi, bool>? _yardimciyaBildir;
    private readonly Action<BaglantiIstegi, string>? _baglantiyiKes;
    /// <summary>
    /// Queue cap: with 32 entries waiting, the next request is refused rather than queued.
    /// </summary>
    private const int AzamiBekleyen = 32;
    private readonly List<(BaglantiIstegi, DateTime)> _bekleyen = new();
    private readonly object _kilit = new();

    public GostergeSaglayici(
        ISaglikGunlugu gunluk,
        Func<BaglantiIstegi, OturumBilgisi, bool>? yardimciyaBildir = null,
        Action<BaglantiIstegi, string>? baglantiyiKes = null)
    {
        _gunluk = gunluk;
        _yardimciyaBildir = yardimciyaBildir;
        _baglantiyiKes = baglantiyiKes;
    }

    public int BekleyenSayisi { get { lock (_kilit) return _bekleyen.Count; } }

    public bool Goster(BaglantiIstegi istek, OturumBilgisi? oturum)
    {
        _gunluk.Bilgi("GOSTERGE: gözetimsiz bağlantı — teknisyen=" + istek.Teknisyen + " firma=" + istek.Firma);

        if (oturum is not null && oturum.Durum == OturumDurumu.Etkin)
        {
            if (!Bildir(istek, oturum))
            {
                _gunluk.Uyari("Kullanıcı masaüstünde gösterge onaylanmadı; bağlantı reddedilir (göstergesiz kabul yok).");
                return false;
            }
            return true;
        }

        // Oturum yok/kilitli: oturum açılınca gösterilmek üzere sıraya alınır (sıra doluysa reddedilir).
        lock (_kilit)
        {
            // Returning false here makes the caller reject the connection.
            if (_bekleyen.Count >= AzamiBekleyen) return false;
            _bekleyen.Add((istek, DateTime.UtcNow));
        }
        return true;
    }

    private bool Bildir(BaglantiIstegi istek, OturumBilgisi oturum)
    {
        // With no notify delegate, every active-session request counts as unconfirmed and is
        // rejected.
        if (_yardimciyaBildir is null) return false;
        try { return _yardimciyaBildir(istek, oturum); }
        catch (Exception ex) { _gunluk.Hata("Gösterge bildirimi başarısız.", ex); return false; }
    }

    public void OturumDegisti(OturumBilgisi? oturum)
    {
        // Yalnız etkin oturum sinyalinde çalışır.
        if (oturum is null || oturum.Durum != OturumDurumu.Etkin) return;

        (BaglantiIstegi, DateTime)[] bekleyenler;
        // Snapshot and clear under the lock so the delegates run without holding it; requests
        // queued during the loop wait for the next active-session signal.
        lock (_kilit) { bekleyenler = _bekleyen.ToArray(); _bekleyen.Clear(); }

        foreach (var (istek, zaman) in bekleyenler)
        {
            // An entry older than 12 hours is dropped without notifying and without calling the
            // cut delegate.
            if (DateTime.UtcNow - zaman > TimeSpan.FromHours(12)) continue; // süresi doldu

            if (Bildir(istek, oturum))
            {
                _gunluk.Bilgi("Bekleyen bağlantı için gösterge çıktı: oturum=" + istek.OturumId);
            }
            else
            {
                _gunluk.Hata("Oturum açıldı ama gösterge çıkmadı; bağlantı kesiliyor: oturum=" + istek.OturumId, null);
                try { _baglantiyiKes?.Invoke(istek, "Gösterge gösterilemedi"); }
                catch (Exception ex) { _gunluk.Hata("Bağlantı kesilemedi.", ex); }
            }
        }
    }

    /// <summary>Bir bağlantı gittiğinde (iptal/kapanma) onun bekleyen kaydı atılır.</summary>
    public void BaglantiBitti(string oturumId)
    {
        // Removes every queued entry with this session id, duplicates included.
        lock (_kilit) _bekleyen.RemoveAll(b => b.Item1.OturumId == oturumId);
    }
}
