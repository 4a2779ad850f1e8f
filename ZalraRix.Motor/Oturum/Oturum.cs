/*
 * Runs an encrypted session over GuvenliKanal. Calistir starts a read loop, a ping loop and, when
 * clipboard access is set, a clipboard polling loop. The read loop sends each frame by type to
 * ping, chat, clipboard or file handling, and passes the rest to the subclass through
 * OturumaOzelAsync. Every way of ending goes through SonlandirAsync, which runs once: it cancels
 * the shared token, aborts file transfers, closes the channel and completes Tamamlandi with a
 * summary. ViewerOturumu is only created by BaglanAsync after the handshake and verification
 * succeed; it decodes screen frames and screen lists and sends input events.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ZalraRix.Motor.Dosya;
using ZalraRix.Motor.Ekran;
using ZalraRix.Motor.Giris;
using ZalraRix.Motor.Pano;
using ZalraRix.Motor.Protokol;
using ZalraRix.Motor.Sifreleme;
using ZalraRix.Motor.Tasima;

namespace ZalraRix.Motor.Oturum;

/// <summary>Paylaşılan çekirdek: şifreli çerçeve döngüsü, sohbet, gecikme, dosya ve pano.</summary>
public abstract class OturumTabani : IAsyncDisposable
{
    /// <summary>
    /// Limit on clipboard text in string Length (UTF-16 units), checked on both receive and send;
    /// longer text is dropped whole, not truncated.
    /// </summary>
    private const int AzamiPanoMetni = 4_000_000;

    /// <summary>
    /// One token source shared by every loop and by file-transfer sends; only SonlandirAsync
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource _iptal = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Tamamlandi does not run inline inside
    /// SonlandirAsync.
    /// </summary>
    private readonly TaskCompletionSource<OturumOzeti> _bitti = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Starts at construction, so the summary's duration also counts the time before Calistir.
    /// </summary>
    private readonly Stopwatch _saat = Stopwatch.StartNew();
    protected readonly GuvenliKanal Kanal;
    /// <summary>
    /// Set from 0 to 1 with Interlocked.Exchange, so teardown runs only once even when the read
    /// loop and DisposeAsync race.
    /// </summary>
    private int _kapandi;
    /// <summary>
    /// Non-null once Calistir has run, which makes later calls no-ops; DisposeAsync waits on this
    /// task.
    /// </summary>
    private Task? _dongu;
    /// <summary>
    /// Last clipboard text sent or received, kept so the same text does not bounce back and forth
    /// between the two sides.
    /// </summary>
    private string? _sonPanoMetni;
    /// <summary>
    /// Clipboard sequence number already handled; the poll loop sends only when PanoErisimi.Sira
    /// differs from it.
    /// </summary>
    private long _sonPanoSira;

    /// <summary>Son ölçülen gecikme (ms); henüz ölçülmediyse negatif.</summary>
    public double SonGecikmeMs { get; private set; } = -1;

    /// <summary>Ping gönderme aralığı.</summary>
    public TimeSpan PingAraligi { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Pano yoklama aralığı.</summary>
    public TimeSpan PanoYoklamaAraligi { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Oturum sonlandığında özetiyle tamamlanır.</summary>
    public Task<OturumOzeti> Tamamlandi => _bitti.Task;

    /// <summary>Gecikme ölçümü geldiğinde (ölçüm anı).</summary>
    public event Action<double>? GecikmeOlculdu;

    /// <summary>Sohbet mesajı geldiğinde.</summary>
    public event Action<string>? SohbetAlindi;

    /// <summary>Karşı tarafın panosundaki dosya listesi geldiğinde.</summary>
    public event Action<string[]>? UzakDosyaListesiAlindi;

    /// <summary>Oturum sonlandığında nedeniyle bildirilir.</summary>
    public event Action<string>? Kapandi;

    /// <summary>Oturum sırasında oluşan hataların iletileri.</summary>
    public event Action<string>? HataOlustu;

    /// <summary>Oturum iptal belirteci.</summary>
    protected CancellationToken Iptal => _iptal.Token;

    /// <summary>Pano erişimi; null ise pano kullanılmaz.</summary>
    protected IPanoErisimi? PanoErisimi { get; set; }

    /// <summary>
    /// ViewerOturumu returns true for both directions.
    /// </summary>
    protected abstract bool PanoGonderebilir { get; }
    protected abstract bool PanoAlabilir { get; }

    /// <summary>Ortak çekirdeğin işlemediği çerçeveleri alt sınıf işler.</summary>
    protected abstract Task OturumaOzelAsync(Cerceve c);

    /// <summary>Dosya aktarım yöneticisi.</summary>
    public DosyaAktarimYoneticisi Dosya { get; }

    protected OturumTabani(GuvenliKanal kanal, DosyaYolKurali dosyaKurali, int idBaslangic, DosyaYazmaKurali? yazmaKurali = null)
    {
        Kanal = kanal;
        // The send lambda reads Iptal each time it is called, so file sends stop once the session
        // is cancelled.
        Dosya = new DosyaAktarimYoneticisi(
            gonder: c => Kanal.GonderAsync(c, Iptal),
            kural: dosyaKurali,
            idBaslangic: idBaslangic,
            yazmaKurali: yazmaKurali);
    }

    /// <summary>Oturumu başlatır (okuma, ping ve pano döngülerini arka planda çalıştırır).</summary>
    public void Calistir()
    {
        if (_dongu != null) return;
        _dongu = Task.Run(OkumaDongusuAsync);
        _ = Task.Run(PingDongusuAsync);
        // The clipboard loop starts only if PanoErisimi was set before Calistir; ViewerOturumu
        // sets it in its constructor.
        if (PanoErisimi != null) _ = Task.Run(PanoDongusuAsync);
        AltBaslat();
    }

    /// <summary>Alt sınıflar ek arka plan döngülerini başlatır.</summary>
    protected virtual void AltBaslat() { }

    private async Task OkumaDongusuAsync()
    {
        var neden = "Bağlantı kapandı";
        try
        {
            while (!Iptal.IsCancellationRequested)
            {
                var c = await Kanal.AlAsync(Iptal);
                // A null frame means the channel ended cleanly, so the default reason is kept.
                if (c is null) break;
                // A Kes frame carries the peer's reason as UTF-8 text.
                if (c.Value.Tip == CerceveTipi.Kes) { neden = "Karşı taraf kesti: " + Metin(c.Value.Veri); break; }
                // A ProtokolHatasi from a handler ends the session. Other exceptions reach the
                // outer catch and end it with a "Hata:" reason.
                try { await CerceveIsleAsync(c.Value); }
                catch (ProtokolHatasi e) { HataOlustu?.Invoke(e.Message); neden = "Protokol hatası: " + e.Message; break; }
            }
        }
        catch (ProtokolHatasi e) { HataOlustu?.Invoke(e.Message); neden = "Protokol hatası: " + e.Message; }
        catch (OperationCanceledException) { neden = "Yerel olarak kapatıldı"; }
        catch (Exception e) { HataOlustu?.Invoke(e.Message); neden = "Hata: " + e.Message; }
        // No Kes is sent from here, because this path runs after the peer closed or sent Kes, the
        // channel failed, or the session was cancelled locally.
        await SonlandirAsync(neden, bildir: false);
    }

    private static string Metin(byte[] v)
    {
        // Falls back to empty text if decoding throws, so a bad reason cannot block teardown.
        try { return Encoding.UTF8.GetString(v); } catch { return ""; }
    }

    private async Task CerceveIsleAsync(Cerceve c)
    {
        switch (c.Tip)
        {
            case CerceveTipi.Ping:
                {
                    var r = new VeriOkuyucu(c.Veri);
                    // 0 marks a request, which is echoed back with flag 1 and the same timestamp;
                    // any other value is a reply to our own request.
                    var istek = r.B();
                    long zaman = r.I64();
                    if (istek == 0)
                    {
                        await Kanal.GonderAsync(CerceveTipi.Ping,
                            new VeriYazici().B(1).I64(zaman).Al(), Iptal);
                    }
                    else
                    {
                        // The timestamp came from this side's own Stopwatch, so the two clocks
                        // need no sync. For example, 250,000 ticks at a Frequency of 10,000,000
                        // gives 25 ms.
                        SonGecikmeMs = (Stopwatch.GetTimestamp() - zaman) * 1000.0 / Stopwatch.Frequency;
                        GecikmeOlculdu?.Invoke(SonGecikmeMs);
                        GecikmeGuncellendi(SonGecikmeMs);
                    }
                    break;
                }
            case CerceveTipi.Sohbet:
                SohbetAlindi?.Invoke(Encoding.UTF8.GetString(c.Veri));
                break;
            case CerceveTipi.Pano:
                PanoAl(c.Veri);
                break;
            // Depends on the file frame types having consecutive enum values from DosyaListeIste
            // through DosyaAlIste.
            case >= CerceveTipi.DosyaListeIste and <= CerceveTipi.DosyaAlIste:
                // Dosya aktarım çerçeveleri
                await Dosya.IsleAsync(c);
                break;
            default:
                // ViewerOturumu throws ProtokolHatasi for types it does not know, which ends the
                // session.
                await OturumaOzelAsync(c);
                break;
        }
    }

    /// <summary>Yeni gecikme ölçümü alt sınıfa bildirilir.</summary>
    protected virtual void GecikmeGuncellendi(double ms) { }

    private async Task PingDongusuAsync()
    {
        // Every exception is swallowed, including cancellation, so the loop stops quietly when the
        // session ends or a send fails.
        try
        {
            while (!Iptal.IsCancellationRequested)
            {
                await Kanal.GonderAsync(CerceveTipi.Ping,
                    new VeriYazici().B(0).I64(Stopwatch.GetTimestamp()).Al(), Iptal);
                await Task.Delay(PingAraligi, Iptal);
            }
        }
        catch { }
    }

    private void PanoAl(byte[] veri)
    {
        if (!PanoAlabilir || PanoErisimi is null) return;
        var r = new VeriOkuyucu(veri);
        // 0 means UTF-8 text and 1 means a JSON array of file names; other values are ignored.
        byte tur = r.B();
        if (tur == 0)
        {
            var metin = Encoding.UTF8.GetString(r.Kalani());
            // Over-limit text is dropped without touching the local clipboard.
            if (metin.Length > AzamiPanoMetni) return;
            // Both the text and the sequence number are recorded after the write, so the poll loop
            // treats this write as already seen and does not send it back.
            _sonPanoMetni = metin;
            PanoErisimi.MetniYaz(metin);
            _sonPanoSira = PanoErisimi.Sira;
        }
        else if (tur == 1)
        {
            // Uzak dosya listesi (bilgi amaçlı)
            var json = Encoding.UTF8.GetString(r.Kalani());
            // Malformed JSON throws JsonException, which is not a ProtokolHatasi, so the outer
            // catch in the read loop ends the session with a "Hata:" reason.
            var liste = JsonSerializer.Deserialize<string[]>(json);
            if (liste != null) UzakDosyaListesiAlindi?.Invoke(liste);
        }
    }

    private async Task PanoDongusuAsync()
    {
        try
        {
            // The starting sequence number is taken as a baseline, so clipboard content that
            // exists before the session is not sent.
            _sonPanoSira = PanoErisimi!.Sira;
            while (!Iptal.IsCancellationRequested)
            {
                await Task.Delay(PanoYoklamaAraligi, Iptal);
                // While sending is disabled the sequence number is not recorded, so a change made
                // in that time is sent once sending is allowed again.
                if (!PanoGonderebilir) continue;
                long sira = PanoErisimi.Sira;
                if (sira == _sonPanoSira) continue;
                _sonPanoSira = sira;

                // Önce dosya listesi dene
                var dosyalar = PanoErisimi.DosyaListesiOku();
                // A non-empty file list takes priority over text for the same clipboard change.
                if (dosyalar is { Length: > 0 })
                {
                    var liste = JsonSerializer.SerializeToUtf8Bytes(dosyalar);
                    await Kanal.GonderAsync(CerceveTipi.Pano,
                        new VeriYazici().B(1).Bayt(liste).Al(), Iptal);
                    continue;
                }
                var metin = PanoErisimi.MetniOku();
                // Empty text, or text equal to the last text received, is skipped; the sequence
                // number is still consumed.
                if (string.IsNullOrEmpty(metin) || metin == _sonPanoMetni) continue;
                if (metin.Length > AzamiPanoMetni) continue;
                _sonPanoMetni = metin;
                await Kanal.GonderAsync(CerceveTipi.Pano,
                    new VeriYazici().B(0).Bayt(Encoding.UTF8.GetBytes(metin)).Al(), Iptal);
            }
        }
        catch { }
    }

    /// <summary>Karşı tarafa sohbet mesajı gönderir.</summary>
    public Task SohbetGonderAsync(string metin)
        => Kanal.GonderAsync(CerceveTipi.Sohbet, Encoding.UTF8.GetBytes(metin), Iptal);

    /// <summary>Bağlantıyı hemen keser; karşı tarafa <c>Kes</c> çerçevesi ile bildirir.</summary>
    public Task BaglantiyiHemenKesAsync(string neden = "Bağlantı kesildi")
        => SonlandirAsync(neden, bildir: true);

    /// <summary>Akan veri sayaçlarıyla oturum özeti üretir.</summary>
    public OturumOzeti Ozet(string neden)
        => new(_saat.Elapsed, Dosya.DosyaSayisi, Dosya.GonderilenBayt, Dosya.AlinanBayt, neden);

    /// <summary>Alt sınıfların özel kaynaklarını serbest bırakma kancası (sonlandırma sırasında çağrılır).</summary>
    protected virtual void Temizle() { }

    private async Task SonlandirAsync(string neden, bool bildir)
    {
        if (Interlocked.Exchange(ref _kapandi, 1) != 0) return;
        if (bildir)
        {
            // Sent with CancellationToken.None before the cancel below, so the session's own token
            // cannot cut off the Kes notice; a failed send is ignored.
            try { await Kanal.GonderAsync(CerceveTipi.Kes, Encoding.UTF8.GetBytes(neden), CancellationToken.None); }
            catch { }
        }
        // The order matters: cancel the loops, abort transfers, close the channel, let the
        // subclass clean up, notify subscribers, and only then complete Tamamlandi.
        _iptal.Cancel();
        Dosya.HepsiniIptalEt();
        try { await Kanal.KapatAsync(); } catch { }
        Temizle();
        // Exceptions thrown by Kapandi subscribers are swallowed so that Tamamlandi is still
        // completed.
        try { Kapandi?.Invoke(neden); } catch { }
        _bitti.TrySetResult(Ozet(neden));
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await SonlandirAsync("Kapatıldı", bildir: true);
        if (_dongu != null)
        {
            // Waits at most 2 seconds for the read loop to finish; a timeout or a loop exception
            // is ignored before the channel is disposed.
            try { await _dongu.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        await Kanal.DisposeAsync();
    }
}

/// <summary>Viewer tarafı oturumu: ekran akışını alır, giriş olaylarını (fare/klavye) gönderir.</summary>
public sealed class ViewerOturumu : OturumTabani
{
    /// <summary>Alınan kare çözücü.</summary>
    public EkranCozucu Cozucu { get; } = new();

    /// <summary>Toplam alınan kare sayısı.</summary>
    public long AlinanKare { get; private set; }

    /// <summary>Toplam alınan kare baytı.</summary>
    public long AlinanEkranBayt { get; private set; }

    /// <summary>Karşı taraftaki ekranlar.</summary>
    public IReadOnlyList<EkranBilgisiOgesi> Ekranlar { get; private set; } = Array.Empty<EkranBilgisiOgesi>();

    /// <summary>Seçili ekran indeksi.</summary>
    public int AktifEkran { get; private set; }

    /// <summary>Ekran listesi alındığında tetiklenir.</summary>
    public event Action<IReadOnlyList<EkranBilgisiOgesi>>? EkranBilgisiAlindi;

    protected override bool PanoGonderebilir => true;
    protected override bool PanoAlabilir => true;
    /// <summary>
    /// Private, so a ViewerOturumu exists only after BaglanAsync has verified the connection; file
    /// ids start from 1.
    /// </summary>
    private ViewerOturumu(GuvenliKanal k, IPanoErisimi? pano) : base(k, null!, 1)
        => PanoErisimi = pano;

    /// <summary>El sıkışır, parola/oturum kodunu sorarak doğrular ve viewer oturumunu oluşturur.</summary>
    public static Task<ViewerOturumu> BaglanAsync(IByteKanali kanal, Func<int, Task<string?>> parolaIste, IPanoErisimi? pano = null, CancellationToken iptal = default)
        => BaglanAsync(kanal, new DogrulamaSecenekleri(i => parolaIste(i.Deneme), true), pano, iptal);

    /// <summary>El sıkışır, verilen seçeneklerle doğrular ve viewer oturumunu oluşturur; doğrulama başarısızsa kanal kapatılır.</summary>
    public static async Task<ViewerOturumu> BaglanAsync(IByteKanali kanal, DogrulamaSecenekleri secenek, IPanoErisimi? pano = null, CancellationToken iptal = default)
    {
        // The handshake runs in the Viewer role first, so verification runs over the encrypted
        // channel.
        var k = await GuvenliKanal.ElSikisAsync(kanal, KanalRolu.Viewer, iptal);
        // Any result other than Basarili disposes the handshaken channel before the exception is
        // thrown, so the caller never receives a half-open channel.
        var d = await ParolaDogrulama.ViewerDogrulaAsync(k, secenek.Iste, secenek.KodsuzKabul, iptal);
        if (d != DogrulamaSonucu.Basarili)
        {
            await k.DisposeAsync();
            // Any result other than the two named rejections, such as the user cancelling input,
            // gets the gave-up message.
            throw new OturumHatasi(d switch
            {
                DogrulamaSonucu.Reddedildi => "Parola/oturum kodu reddedildi; oturum kapatıldı.",
                DogrulamaSonucu.KodsuzReddedildi => "Karşı taraf parola/oturum kodu istemedi; güvenli olmayan bağlantı reddedildi.",
                _ => "Parola/oturum kodu girişinden vazgeçildi."
            });
        }
        return new ViewerOturumu(k, pano);
    }

    protected override Task OturumaOzelAsync(Cerceve c)
    {
        switch (c.Tip)
        {
            case CerceveTipi.EkranCercevesi:
                // The counters are updated only after Uygula returns, so a frame that throws is
                // not counted.
                Cozucu.Uygula(c.Veri);
                AlinanKare++;
                AlinanEkranBayt += c.Veri.Length;
                break;
            case CerceveTipi.EkranBilgisi:
                {
                    var r = new VeriOkuyucu(c.Veri);
                    // Layout: a count byte and an active-index byte, then for each screen an index
                    // byte, x and y as I32, width and height as U16, a primary-flag byte and a
                    // name. The single count byte allows at most 255 screens.
                    int adet = r.B();
                    AktifEkran = r.B();
                    var liste = new List<EkranBilgisiOgesi>();
                    for (int i = 0; i < adet; i++)
                    {
                        int ind = r.B();
                        int x = r.I32(), y = r.I32();
                        int gen = r.U16(), yuk = r.U16();
                        bool bp = r.B() != 0;
                        string ad = r.Metin();
                        liste.Add(new EkranBilgisiOgesi(ind, ad, x, y, gen, yuk, bp));
                    }
                    // The whole list is replaced, not merged, and subscribers get the same
                    // instance.
                    Ekranlar = liste;
                    EkranBilgisiAlindi?.Invoke(liste);
                    break;
                }
            default:
                // The type appears in hex, for example 0x2A; the read loop turns this error into a
                // "Protokol hatası:" reason and ends the session.
                throw new ProtokolHatasi("Viewer için beklenmeyen çerçeve: 0x" + ((byte)c.Tip).ToString("X2"));
        }
        return Task.CompletedTask;
    }

    /// <summary>Karşı tarafa fare olayını gönderir.</summary>
    public Task FareGonderAsync(FareOlayi o)
        => Kanal.GonderAsync(CerceveTipi.Fare, o.Serilestir(), Iptal);

    /// <summary>Karşı tarafa klavye olayını gönderir.</summary>
    public Task KlavyeGonderAsync(KlavyeOlayi o)
        => Kanal.GonderAsync(CerceveTipi.Klavye, o.Serilestir(), Iptal);

    /// <summary>Temsil edilemeyen özel tuş kısayolu gönderir.</summary>
    public Task OzelTusGonderAsync(OzelTus t)
        => Kanal.GonderAsync(CerceveTipi.OzelTus, new[] { (byte)t }, Iptal);

    /// <summary>Ekran akışı denetim komutu: ekran seçimi, anahtar kare isteği, fps sınırı.</summary>
    public Task AkisKomutuGonderAsync(int ekran, bool anahtarKare = false, int azamiFps = 0)
        => Kanal.GonderAsync(CerceveTipi.AkisKomutu,
            new[] { (byte)ekran, (byte)(anahtarKare ? 1 : 0), (byte)azamiFps }, Iptal);
}
