// Yardımcının hizmete giden borusu (hizmetin BoruSunucu/YardimciKoprusu'nun karşı ucu).
//
// Akış:
//   bağlan (sunucu başlatmadan sonra bir saniyeye dek gecikebilir) → belirteç → "TAMAM";
//   YAPILANDIRMA saklanır; GOSTERGE <id> <ad> → GOSTERGE-TAMAM <id>; KES <id> göstergeyi
//   ya da oturumu keser; OTURUM röleyi açıp HostOturumu'nu çalıştırır, bitince BITTI <id>.
// Kopan boruya yeniden bağlanılır; belirteç reddedilir ya da hizmet bulunamazsa döngü biter.
using System.IO;
using System.IO.Pipes;
using System.Text;
using ZalraRix.Hizmet.Cekirdek;
using ZalraRix.Hizmet.Windows;
using ZalraRix.Motor.Oturum;
using ZalraRix.Motor.Tasima;
using ZalraRix.Ortak;

namespace ZalraRix.Yardimci;

/// <summary>Hizmet borusunun yardımcı ucu: satırları işler, oturumları röle üzerinden yürütür.</summary>
public sealed class BoruIstemcisi
{
    /// <summary>Bağlanma bu süre boyunca yeniden denenir; dolarsa hizmet yok sayılır.</summary>
    public static TimeSpan BaglanmaSuresi { get; set; } = TimeSpan.FromSeconds(10);

    private readonly string boruAdi_;
    private readonly string belirtec_;
    private readonly Func<HostAyarlari> ayarUret_;
    private readonly DosyaGunlugu gunluk_;
    // Birden çok görevden yazılan satırlar bu tek kilitten geçer.
    private readonly SemaphoreSlim yazKilit_ = new(1, 1);
    private StreamWriter? yaz_;
    private volatile YardimciYapilandirma? yapilandirma_;

    public GostergeKoprusu Kopru { get; }

    public BoruIstemcisi(string boruAdi, string belirtec, IHostArayuzu ui,
                         Func<HostAyarlari> ayarUret, DosyaGunlugu gunluk)
    {
        boruAdi_ = boruAdi;
        belirtec_ = belirtec;
        ayarUret_ = ayarUret;
        gunluk_ = gunluk;
        Kopru = new GostergeKoprusu(ui, Ayar, gunluk.Uyari);
    }

    // Oturum ayarı: parola hizmetin ilettiği kalıcı parola kaydıdır.
    private HostAyarlari Ayar()
    {
        var ayar = ayarUret_();
        ayar.Parola = yapilandirma_?.KaliciParola?.Parola();
        return ayar;
    }

    /// <summary>Belirteç reddedilene, hizmet bulunamayana ya da iptale dek çalışır.</summary>
    public async Task CalistirAsync(CancellationToken iptal)
    {
        while (!iptal.IsCancellationRequested)
        {
            using var boru = new NamedPipeClientStream(".", boruAdi_, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await boru.ConnectAsync(BaglanmaSuresi, iptal); }
            catch (TimeoutException) { gunluk_.Hata("Hizmet borusu bulunamadı; yardımcı kapanıyor."); return; }
            catch (OperationCanceledException) { return; }
            var oku = new SinirliSatirOkuyucu(boru, 4096);
            var yaz = new StreamWriter(boru, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            try
            {
                await yaz.WriteLineAsync(belirtec_);
                if (await oku.OkuAsync(iptal) != "TAMAM")
                {
                    gunluk_.Hata("Hizmet belirteci reddetti; yardımcı kapanıyor.");
                    return;
                }
                await KanalAta(yaz);
                gunluk_.Bilgi("Hizmet borusuna bağlanıldı.");
                string? satir;
                while ((satir = await oku.OkuAsync(iptal)) is not null)
                    await IsleAsync(satir, iptal);
                gunluk_.Uyari("Hizmet borusu kapandı; yeniden bağlanılıyor.");
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                gunluk_.Hata("Hizmet borusu koptu; yeniden bağlanılıyor.", ex);
            }
            finally
            {
                await KanalAta(null);
                await yaz.DisposeAsync();
            }
        }
    }

    private async Task KanalAta(StreamWriter? yaz)
    {
        await yazKilit_.WaitAsync();
        try { yaz_ = yaz; }
        finally { yazKilit_.Release(); }
    }

    private async Task GonderAsync(string satir)
    {
        await yazKilit_.WaitAsync();
        try
        {
            if (yaz_ is null) gunluk_.Uyari("Boru kapalı; iletilemedi: " + satir);
            else await yaz_.WriteLineAsync(satir);
        }
        catch (IOException ex) { gunluk_.Hata("Boruya yazılamadı: " + satir, ex); }
        finally { yazKilit_.Release(); }
    }

    private async Task IsleAsync(string satir, CancellationToken iptal)
    {
        var (komut, arg) = YardimciIletisi.Ayir(satir);
        switch (komut)
        {
            case "YAPILANDIRMA":
                yapilandirma_ = YardimciIletisi.Coz<YardimciYapilandirma>(arg);
                gunluk_.Bilgi("Yapılandırma alındı: sunucu=" + yapilandirma_?.Sunucu);
                break;
            case GostergeKoprusu.Komut:
                if (Kopru.GostergeIstegi(arg) is { } onay) await GonderAsync(onay);
                break;
            case GostergeKoprusu.Kes:
                await Kopru.KesAsync(arg);
                break;
            case "OTURUM":
                if (YardimciIletisi.Coz<YardimciOturum>(arg) is { } oturum)
                    _ = Task.Run(() => OturumAsync(oturum, iptal));
                break;
        }
    }

    // Oturum göstergeyi devralır, röleyi açar, doğrulanan oturumu sonuna dek yürütür; nasıl
    // biterse bitsin gösterge kapanır ve hizmete BITTI gider.
    private async Task OturumAsync(YardimciOturum o, CancellationToken iptal)
    {
        var id = o.OturumId;
        try
        {
            // Gösterge oturum gelmeden kesildiyse oturum açılmaz.
            if (Kopru.KesildiMi(id))
            {
                gunluk_.Uyari("Oturum göstergede kesilmişti: " + id);
                return;
            }
            var (ayar, arayuz) = Kopru.Devral(id);
            var yapilandirma = yapilandirma_ ?? throw new InvalidOperationException("Yapılandırma alınmadı.");
            var kanal = await RoleBaglantisi.AcAsync(new SunucuAyari(yapilandirma.Sunucu), id, "host", o.Belirtec, iptal);
            var oturum = await HostOturumu.BaslatAsync(kanal, ayar,
                new BaglantiBilgisi(id, o.Teknisyen ?? "", o.Firma ?? "", DateTime.UtcNow), iptal);
            if (oturum is null)
            {
                gunluk_.Uyari("Oturum doğrulanamadı: " + id);
                return;
            }
            await using (oturum)
            {
                // Kes pressed while the password was being checked: the indicator is already gone.
                if (Kopru.KesildiMi(id))
                {
                    await oturum.BaglantiyiHemenKesAsync("Müşteri bağlantıyı kesti");
                    return;
                }
                var gosterge = arayuz!.GostergeAc(string.IsNullOrWhiteSpace(o.Teknisyen) ? "Teknisyen" : o.Teknisyen,
                    ayar, () => oturum.BaglantiyiHemenKesAsync("Müşteri bağlantıyı kesti"));
                gunluk_.Bilgi("Oturum başladı: " + id);
                oturum.Calistir();
                var ozet = await oturum.Tamamlandi;
                gosterge.Kapat();
                gunluk_.Bilgi("Oturum bitti: " + id + " — " + ozet.Neden);
            }
        }
        catch (Exception ex)
        {
            gunluk_.Hata("Oturum yürütülemedi: " + id, ex);
        }
        finally
        {
            Kopru.Bitti(id);
            await GonderAsync("BITTI " + id);
        }
    }
}
