using System.Drawing;
using System.IO;
using ZalraRix.Istemci.Gercek;
using ZalraRix.Motor.Oturum;
using ZalraRix.Oturum;
using MD = ZalraRix.Motor.Dosya;
using ME = ZalraRix.Motor.Ekran;
using MG = ZalraRix.Motor.Giris;

namespace ZalraRix.Istemci.Hizmetler;

// Motor (ZalraRix.Motor) ile oturum pencereleri (ZalraRix.Oturum) arasındaki uyarlayıcılar. İki tarafın numaralandırmaları
// aynı adları başka değerlerle taşır; her biri adıyla eşlenir, değeriyle asla.

/// <summary>Oturumun dosya aktarım yöneticisini dosya aktarım penceresine sunar.</summary>
public sealed class ViewerDosyaAktarici : IDosyaAktarici
{
    private readonly MD.DosyaAktarimYoneticisi _d;

    public ViewerDosyaAktarici(MD.DosyaAktarimYoneticisi d)
    {
        _d = d;
        _d.Ilerleme += b => IlerlemeDegisti?.Invoke(this, new AktarimIlerlemesi(
            b.Yon == MD.AktarimYonu.Gonder ? AktarimYonu.Gonder : AktarimYonu.Al, b.Ad, b.Toplam, b.Aktarilan,
            b.Durum is MD.AktarimDurumu.Tamamlandi or MD.AktarimDurumu.Hata or MD.AktarimDurumu.Iptal,
            b.Durum == MD.AktarimDurumu.Hata ? b.Mesaj ?? "" : ""));
    }

    public event EventHandler<AktarimIlerlemesi>? IlerlemeDegisti;

    /// <summary>Uzak liste hostun yollarıdır (Windows); boş yol en üst listedir (sürücüler).</summary>
    public async Task<IReadOnlyList<DosyaOgesi>> ListeleAsync(Taraf taraf, string yol, CancellationToken iptal)
    {
        if (taraf == Taraf.Yerel) return await Task.Run(() => YerelListe(yol), iptal);
        var l = await _d.ListeleAsync(yol, iptal);
        if (l.Hata is not null) throw new IOException(l.Hata);
        return l.Ogeler.Select(o => new DosyaOgesi(o.Ad, o.Klasor, o.Boyut,
            o.Zaman == default ? null : o.Zaman.ToLocalTime())).ToList();
    }

    private static IReadOnlyList<DosyaOgesi> YerelListe(string yol) => yol.Length == 0
        ? DriveInfo.GetDrives().Where(s => s.IsReady).Select(s => new DosyaOgesi(s.Name, true, 0, null)).ToList()
        : new DirectoryInfo(yol).EnumerateFileSystemInfos().Select(g => g is FileInfo f
            ? new DosyaOgesi(f.Name, false, f.Length, f.LastWriteTime)
            : new DosyaOgesi(g.Name, true, 0, g.LastWriteTime)).ToList();

    public async Task GonderAsync(IReadOnlyList<string> yerelYollar, string uzakKlasor, CancellationToken iptal)
    {
        foreach (var yol in yerelYollar)
            Denetle(await _d.GonderAsync(yol, uzakKlasor.TrimEnd('\\') + "\\" + Path.GetFileName(yol), iptal), iptal);
    }

    public async Task AlAsync(IReadOnlyList<string> uzakYollar, string yerelKlasor, CancellationToken iptal)
    {
        // Uzak yol hostun (Windows) yoludur; dosya adı son bölüden sonrasıdır.
        foreach (var yol in uzakYollar)
            Denetle(await _d.AlAsync(yol, Path.Combine(yerelKlasor, yol[(yol.LastIndexOfAny(['\\', '/']) + 1)..]), iptal), iptal);
    }

    /// <summary>Bitmeyen aktarım, sıradakilere geçmeden hata ya da iptal olarak atılır.</summary>
    private static void Denetle(MD.AktarimBilgisi b, CancellationToken iptal)
    {
        if (b.Durum == MD.AktarimDurumu.Tamamlandi) return;
        iptal.ThrowIfCancellationRequested();
        throw new IOException(b.Mesaj ?? b.Durum.ToString());
    }
}

/// <summary>
/// Uzak ekranı döşemeler hâlinde sunar: ekran listesi <see cref="ViewerOturumu.EkranBilgisiAlindi"/>
/// ile gelir, her güncellemede değişen dikdörtgenler tuvalden kopyalanır.
/// </summary>
public sealed class ViewerEkranKaynagi : ZalraRix.Oturum.IEkranKaynagi
{
    private readonly ViewerOturumu _v;

    public ViewerEkranKaynagi(ViewerOturumu v)
    {
        _v = v;
        v.EkranBilgisiAlindi += _ => EkranlarDegisti?.Invoke(this, EventArgs.Empty);
        v.Cozucu.TuvalGuncellendi += DortgenlerGeldi;
    }

    /// <summary>Ekran kimliği hostun ekran numarasıdır; motorda bu, listedeki sırasıdır.</summary>
    public IReadOnlyList<EkranBilgisi> Ekranlar =>
        _v.Ekranlar.Select(e => new EkranBilgisi(e.No, e.Ad, e.Genislik, e.Yukseklik, e.Birincil)).ToList();

    public int SeciliEkran => _v.AktifEkran;

    public event EventHandler<DosemeGuncellemesi>? DosemeGeldi;
    public event EventHandler? EkranlarDegisti;

    /// <summary>Host ekranı değiştirince yeni ekran bilgisini gönderir; seçim onunla görünür.</summary>
    public void EkranSec(int ekranKimlik) => _ = Gonder(() => _v.AkisKomutuGonderAsync(ekranKimlik, true));

    /// <summary>
    /// Runs on the session's read loop right after the frame was drawn, so the canvas does not
    /// change while the rows are copied.
    /// </summary>
    private void DortgenlerGeldi(IReadOnlyList<Rectangle> dortgenler)
    {
        var t = _v.Cozucu.Tuval;
        foreach (var r in dortgenler)
        {
            var bgra = new byte[r.Width * r.Height * 4];
            for (var s = 0; s < r.Height; s++)
                Buffer.BlockCopy(t.Piksel, (r.Y + s) * t.Stride + r.X * 4, bgra, s * r.Width * 4, r.Width * 4);
            DosemeGeldi?.Invoke(this, new DosemeGuncellemesi(_v.Cozucu.EkranNo, r.X, r.Y, r.Width, r.Height, bgra));
        }
    }

    /// <summary>Kapanmış oturuma gönderim hatası yutulur.</summary>
    internal static async Task Gonder(Func<Task> gonder)
    {
        try { await gonder(); }
        catch (Exception) { /* oturum kapanmış olabilir */ }
    }
}

/// <summary>
/// Penceredeki girişi hosta gönderir. Fare konumu 0..1 aralığında gelir, etkin ekranın
/// piksellerine çevrilir. Yalnız izlerken ya da bırakıldıktan sonra hiçbir şey gönderilmez.
/// </summary>
public sealed class ViewerGirisGondericisi : IGirisGondericisi, IDisposable
{
    private readonly ViewerOturumu _v;
    private readonly bool _izleyici;
    private volatile bool _birakildi;

    public ViewerGirisGondericisi(ViewerOturumu v, bool izleyici)
    {
        _v = v;
        _izleyici = izleyici;
    }

    private bool Gonderilir => !_izleyici && !_birakildi;

    public void FareGonder(FareOlayi olay)
    {
        if (!Gonderilir || Cevir(olay, _v.Ekranlar, _v.AktifEkran) is not { } o) return;
        _ = ViewerEkranKaynagi.Gonder(() => _v.FareGonderAsync(o));
    }

    public void TusGonder(TusOlayi olay)
    {
        if (!Gonderilir) return;
        _ = ViewerEkranKaynagi.Gonder(() => _v.KlavyeGonderAsync(Cevir(olay)));
    }

    /// <summary>IME ile oluşan metin karakter karakter gider.</summary>
    public void MetinGonder(string metin)
    {
        if (!Gonderilir) return;
        foreach (var c in metin)
            _ = ViewerEkranKaynagi.Gonder(() => _v.KlavyeGonderAsync(
                new MG.KlavyeOlayi(MG.KlavyeEylemi.Karakter, 0, false, MG.Modifiye.Yok, c)));
    }

    public void OzelTusGonder(OzelTus tus)
    {
        if (!Gonderilir || Cevir(tus) is not { } t) return;
        _ = ViewerEkranKaynagi.Gonder(() => _v.OzelTusGonderAsync(t));
    }

    public void Dispose() => _birakildi = true;

    /// <summary>Etkin ekran henüz bilinmiyorsa (ekran bilgisi gelmeden) fare olayı düşer.</summary>
    private static MG.FareOlayi? Cevir(FareOlayi o, IReadOnlyList<ME.EkranBilgisiOgesi> ekranlar, int aktif)
    {
        if (ekranlar.FirstOrDefault(e => e.No == aktif) is not { } ekran) return null;
        var (x, y) = OlcekMatematigi.EkranPikseli(o.X, o.Y, ekran.Genislik, ekran.Yukseklik);
        var eylem = o.Eylem switch
        {
            FareEylemi.Asagi => MG.FareEylemi.Basma,
            FareEylemi.Yukari => MG.FareEylemi.Birakma,
            FareEylemi.Tekerlek => MG.FareEylemi.Tekerlek,
            FareEylemi.YatayTekerlek => MG.FareEylemi.YatayTekerlek,
            _ => MG.FareEylemi.Hareket,
        };
        var dugme = o.Dugme switch
        {
            FareDugmesi.Sol => MG.FareDugmesi.Sol,
            FareDugmesi.Sag => MG.FareDugmesi.Sag,
            FareDugmesi.Orta => MG.FareDugmesi.Orta,
            FareDugmesi.X1 => MG.FareDugmesi.X1,
            FareDugmesi.X2 => MG.FareDugmesi.X2,
            _ => MG.FareDugmesi.Yok,
        };
        return new MG.FareOlayi(ekran.No, eylem, dugme, Cevir(o.Modifiye), x, y, o.Tekerlek);
    }

    private static MG.KlavyeOlayi Cevir(TusOlayi o) =>
        new(o.Basili ? MG.KlavyeEylemi.Basma : MG.KlavyeEylemi.Birakma, o.SanalTus, o.Genisletilmis, Cevir(o.Modifiye));

    private static MG.Modifiye Cevir(Modifiye m) =>
        (m.HasFlag(Modifiye.Shift) ? MG.Modifiye.Shift : 0) | (m.HasFlag(Modifiye.Ctrl) ? MG.Modifiye.Ctrl : 0)
        | (m.HasFlag(Modifiye.Alt) ? MG.Modifiye.Alt : 0) | (m.HasFlag(Modifiye.Win) ? MG.Modifiye.Win : 0);

    /// <summary>Motorda karşılığı olmayan tuş (Win, Alt+Esc, Print Screen) için null: gönderilmez.</summary>
    private static MG.OzelTus? Cevir(OzelTus t) => t switch
    {
        OzelTus.CtrlAltDel => MG.OzelTus.CtrlAltDel,
        OzelTus.AltTab => MG.OzelTus.AltTab,
        OzelTus.CtrlEsc => MG.OzelTus.CtrlEsc,
        _ => null,
    };
}

/// <summary>Oturum penceresinin durum satırı: bağlantı bilgisi, çözünürlük ve ölçülen gecikme.</summary>
public sealed class ViewerOturumBilgisi : IOturumBilgisi, IDisposable
{
    private readonly ViewerOturumu _v;
    private readonly ViewerBilgisi _b;
    private readonly Action<double> _gecikme;
    private readonly Action<IReadOnlyList<ME.EkranBilgisiOgesi>> _ekranlar;

    public ViewerOturumBilgisi(ViewerOturumu v, ViewerBilgisi b)
    {
        _v = v;
        _b = b;
        _gecikme = ms => { GecikmeMs = (int)Math.Round(ms); Degisti?.Invoke(this, EventArgs.Empty); };
        _ekranlar = _ => Degisti?.Invoke(this, EventArgs.Empty);
        v.GecikmeOlculdu += _gecikme;
        v.EkranBilgisiAlindi += _ekranlar;
    }

    public string MusteriAdi => _b.MusteriAdi;
    public string UzakKimlik => _b.UzakKimlik;
    public string TeknisyenAdi => _b.TeknisyenAdi;
    public DateTime Baslangic => _b.Baslangic;

    public string Cozunurluk => _v.Ekranlar.FirstOrDefault(e => e.No == _v.AktifEkran) is { } e
        ? $"{e.Genislik}×{e.Yukseklik}" : "";

    public int GecikmeMs { get; private set; }

    /// <summary>Oturum her zaman şifreli kanaldan (GuvenliKanal) geçer.</summary>
    public bool Sifreli => true;

    public event EventHandler? Degisti;

    public void Dispose()
    {
        _v.GecikmeOlculdu -= _gecikme;
        _v.EkranBilgisiAlindi -= _ekranlar;
    }
}
