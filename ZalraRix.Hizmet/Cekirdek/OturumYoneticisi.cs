namespace ZalraRix.Hizmet.Cekirdek;

using ZalraRix.Ortak;

/// <summary>
/// Yardımcı yaşam döngüsü: yardımcı kipi oturum durumundan + politikadan türetilir —
/// kilitli/girişte = <see cref="YardimciKipi.Sistem"/> (ancak sistem-yardımcısı izni açıksa), etkin masaüstü =
/// <see cref="YardimciKipi.KullaniciOturumu"/>. Süreci <see cref="ISurecBaslatici"/> ile yönetir; ölen yardımcıyı
/// en çok N ardışık denemeyle yeniden başlatır. IPC boru adı ve belirteci her başlatmada tazelenir.
/// </summary>
public sealed class OturumYoneticisi
{
    private readonly ISurecBaslatici baslatici;
    private readonly IPolitikaDeposu politika;
    private readonly ISaglikGunlugu gunluk;
    private readonly Func<string> belirtecUret;
    private readonly int azamiArdisikYeniden;

    public OturumYoneticisi(
        ISurecBaslatici baslatici,
        IPolitikaDeposu politika,
        ISaglikGunlugu gunluk,
        Func<string> belirtecUret,
        int azamiArdisikYeniden = 5)
    {
        this.baslatici = baslatici;
        this.politika = politika;
        this.gunluk = gunluk;
        this.belirtecUret = belirtecUret;
        this.azamiArdisikYeniden = azamiArdisikYeniden;
    }

    public int? AktifOturum { get; private set; }

    public YardimciKipi? AktifKip { get; private set; }

    public int? AktifSurec { get; private set; }

    /// <summary>Bu başlatmanın IPC boru adı.</summary>
    public string? AktifBoruAdi { get; private set; }

    /// <summary>Bu başlatmanın IPC oturum belirteci.</summary>
    public string? AktifBelirtec { get; private set; }

    /// <summary>
    /// Counts consecutive restarts for the same session and mode. It is reset when a healthy helper
    /// is seen or the session or mode changes.
    /// </summary>
    private int ardisik;

    /// <summary>Kip kuralı: kilitli/girişte ve sistem yardımcısı izniyse SİSTEM; etkin masaüstündeyse KULLANICI; aksi hâlde yok.</summary>
    public static YardimciKipi? KipSec(OturumBilgisi oturum, GozetimsizPolitika politika) =>
        oturum.Durum switch
        {
            OturumDurumu.Kilitli or OturumDurumu.GirisEkrani =>
                politika.SistemYardimcisiIzni ? YardimciKipi.Sistem : null,
            OturumDurumu.Etkin => YardimciKipi.KullaniciOturumu,
            _ => null,
        };

    /// <summary>
    /// Oturum durumu gözlemine tepki verir: mod kapalı/oturum yoksa/kip izinsizse durdurur; aksi hâlde doğru
    /// durumdaki yardımcının çalıştığını garanti eder (oturum veya kip değişirse önce durdurup yenisini başlatır;
    /// ölmüşse max-N sınırıyla yeniden başlatır).
    /// </summary>
    public void Isle(OturumBilgisi? oturum)
    {
        var politika = this.politika.Oku();
        // A closed mode or a null session gives null here, so oturum is non-null past the check
        // below.
        var istenenKip = politika.HizmetModuAcik && oturum is not null ? KipSec(oturum, politika) : null;

        if (istenenKip is null)
        {
            this.Durdur("Yardımcı gerekmiyor (mod kapalı, oturum yok ya da kip izinsiz).");
            return;
        }

        if (this.AktifSurec is { } surec
            && this.AktifOturum == oturum.OturumId
            && this.AktifKip == istenenKip
            && this.baslatici.CalisiyorMu(surec))
        {
            this.ardisik = 0;
            return;
        }

        // After Durdur, AktifOturum is null, so the first start always counts as a change.
        var degisti = this.AktifOturum != oturum.OturumId || this.AktifKip != istenenKip;

        if (!degisti)
        {
            // A failed Baslat keeps session and mode but no process, so the next call retries
            // without counting toward the limit.
            if (this.AktifSurec is not null)
            {
                // With the default of 5, the sixth consecutive death stops restarting. The counter
                // stays above the limit, so later calls return here until the session or mode
                // changes or the mode is closed.
                if (++this.ardisik > this.azamiArdisikYeniden)
                {
                    this.gunluk.Hata(
                        $"Yardımcı {this.azamiArdisikYeniden} kez üst üste düştü; yeniden başlatma durduruldu (oturum {oturum.OturumId}).");
                    return;
                }

                this.gunluk.Uyari($"Yardımcı sona erdi; yeniden başlatılıyor (deneme {this.ardisik}).");
            }
        }
        else
        {
            this.ardisik = 0;
        }

        // Even a dead process goes through Durdur, so its state is cleared before the new start.
        this.Durdur(degisti ? "Oturum/kip değişti." : "Yeniden başlatma.");
        this.Baslat(oturum.OturumId, istenenKip.Value);
    }

    private void Baslat(int oturumId, YardimciKipi kip)
    {
        // A fresh GUID and token on every start mean a previous helper's pipe name and token no
        // longer match.
        var boruAdi = $"ZalraRix.Yardimci.{oturumId}.{Guid.NewGuid():N}";
        var belirtec = this.belirtecUret();

        try
        {
            this.AktifSurec = this.baslatici.Baslat(oturumId, kip, boruAdi, belirtec);
            this.AktifOturum = oturumId;
            this.AktifKip = kip;
            this.AktifBoruAdi = boruAdi;
            this.AktifBelirtec = belirtec;
            this.gunluk.Bilgi($"Yardımcı başlatıldı: oturum={oturumId} kip={kip} pid={this.AktifSurec}");
        }
        catch (Exception ex)
        {
            // Session and mode are kept so the next call is treated as a retry. Pipe and token are
            // cleared so nothing can authenticate against a helper that never started.
            this.AktifSurec = null;
            this.AktifOturum = oturumId;
            this.AktifKip = kip;
            this.AktifBoruAdi = this.AktifBelirtec = null;
            this.gunluk.Hata("Yardımcı başlatılamadı.", ex);
        }
    }

    /// <summary>Aktif yardımcıyı durdurur (yoksa yalnız durumu sıfırlar).</summary>
    public void Durdur(string neden)
    {
        if (this.AktifSurec is { } surec)
        {
            try
            {
                // A stop failure is only logged; the state below is cleared regardless.
                this.baslatici.Durdur(surec);
            }
            catch (Exception ex)
            {
                this.gunluk.Hata("Yardımcı durdurulamadı.", ex);
            }

            this.gunluk.Bilgi($"Yardımcı durduruldu (pid={surec}): {neden}");
        }

        this.AktifSurec = null;
        this.AktifOturum = null;
        this.AktifKip = null;
        this.AktifBoruAdi = this.AktifBelirtec = null;
    }
}
