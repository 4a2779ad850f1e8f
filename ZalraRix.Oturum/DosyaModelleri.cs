using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Oturum;

/// <summary>
/// Bir tarafın klasör listesi: yol, öğeler, yükleniyor ve hata durumu. Yollar Windows yollarıdır;
/// boş yol en üst listedir ("Bu bilgisayar").
/// </summary>
public sealed class DosyaPaneliModeli : ModelTabani
{
    private readonly IDosyaAktarici _aktarici;
    private string _yol = "";
    private string? _hata;
    private bool _yukleniyor;
    private IReadOnlyList<DosyaOgesi> _ogeler = Array.Empty<DosyaOgesi>();

    public DosyaPaneliModeli(IDosyaAktarici aktarici, Taraf taraf)
    {
        _aktarici = aktarici;
        Taraf = taraf;
    }

    public Taraf Taraf { get; }

    public string Yol
    {
        get => _yol;
        private set { if (Ayarla(ref _yol, value)) Bildir(nameof(YolMetni)); }
    }

    public string YolMetni => Yol.Length == 0 ? Metinler.KokListesi : Yol;
    public string? Hata { get => _hata; private set => Ayarla(ref _hata, value); }
    public bool Yukleniyor { get => _yukleniyor; private set => Ayarla(ref _yukleniyor, value); }
    public IReadOnlyList<DosyaOgesi> Ogeler { get => _ogeler; private set => Ayarla(ref _ogeler, value); }

    /// <summary>
    /// Top-level entries (drives, shared roots) already carry their full path as the name.
    /// </summary>
    public string TamYol(DosyaOgesi o) => Yol.Length == 0 ? o.Ad : Yol.TrimEnd('\\') + "\\" + o.Ad;

    /// <summary>
    /// A failed listing keeps the current path and items and shows the error.
    /// </summary>
    public async Task GitAsync(string yol)
    {
        Yukleniyor = true;
        try
        {
            var liste = await _aktarici.ListeleAsync(Taraf, yol, CancellationToken.None);
            Yol = yol;
            Ogeler = liste;
            Hata = null;
        }
        catch (Exception e)
        {
            Hata = e.Message;
        }
        finally
        {
            Yukleniyor = false;
        }
    }

    public Task YenileAsync() => GitAsync(Yol);

    /// <summary>Only folders open; a file does nothing.</summary>
    public Task AcAsync(DosyaOgesi o) => o.Dizin ? GitAsync(TamYol(o)) : Task.CompletedTask;

    /// <summary>
    /// C:\a\b goes to C:\a, C:\a to C:\ and a drive root to the top list.
    /// </summary>
    public Task YukariAsync()
    {
        if (Yol.Length == 0) return Task.CompletedTask;
        var s = Yol.TrimEnd('\\', '/');
        var i = s.LastIndexOfAny(['\\', '/']);
        if (i < 0) return GitAsync("");
        var ust = s[..i];
        return GitAsync(ust.EndsWith(':') ? ust + "\\" : ust);
    }
}

/// <summary>
/// Dosya aktarım penceresinin modeli: iki panelin modelleri, aktarım ve durum satırı.
/// </summary>
public sealed class DosyaAktarimModeli : ModelTabani
{
    private readonly IDosyaAktarici _aktarici;
    private readonly Stopwatch _saat = Stopwatch.StartNew();
    private CancellationTokenSource _iptal = new();
    private IlerlemeHesaplayici? _hesap;
    private string? _hesapDosyasi;
    private string? _hata;
    private string _durum = Metinler.Hazir;
    private double _yuzde;

    public DosyaAktarimModeli(IDosyaAktarici aktarici)
    {
        _aktarici = aktarici;
        Yerel = new DosyaPaneliModeli(aktarici, Taraf.Yerel);
        Uzak = new DosyaPaneliModeli(aktarici, Taraf.Uzak);
        aktarici.IlerlemeDegisti += IlerlemeGeldi;
    }

    public DosyaPaneliModeli Yerel { get; }
    public DosyaPaneliModeli Uzak { get; }
    public string Durum { get => _durum; private set => Ayarla(ref _durum, value); }
    /// <summary>Percent of the current file, 0-100.</summary>
    public double Yuzde { get => _yuzde; private set => Ayarla(ref _yuzde, value); }

    public Task BaslatAsync() => Task.WhenAll(Yerel.GitAsync(""), Uzak.GitAsync(""));

    /// <summary>Cancels every running transfer; the next transfer gets a new token.</summary>
    public void Iptal() => _iptal.Cancel();

    /// <summary>Only files are sent; selected folders are left out.</summary>
    public Task GonderAsync(IReadOnlyList<DosyaOgesi> secili) =>
        AktarAsync(AktarimYonu.Gonder, secili.Where(o => !o.Dizin).Select(Yerel.TamYol).ToList());

    public Task AlAsync(IReadOnlyList<DosyaOgesi> secili) =>
        AktarAsync(AktarimYonu.Al, secili.Where(o => !o.Dizin).Select(Uzak.TamYol).ToList());

    public Task GonderYollarAsync(IReadOnlyList<string> yollar) => AktarAsync(AktarimYonu.Gonder, yollar);

    public Task AlYollarAsync(IReadOnlyList<string> yollar) => AktarAsync(AktarimYonu.Al, yollar);

    /// <summary>
    /// Sends into the other pane's open folder, which must not be the top list, then refreshes it.
    /// </summary>
    private async Task AktarAsync(AktarimYonu yon, IReadOnlyList<string> yollar)
    {
        var hedef = yon == AktarimYonu.Gonder ? Uzak : Yerel;
        if (yollar.Count == 0) { Durum = Metinler.DosyaSecin; return; }
        if (hedef.Yol.Length == 0) { Durum = Metinler.HedefKlasorSec; return; }
        if (_iptal.IsCancellationRequested) _iptal = new CancellationTokenSource();
        var iptal = _iptal.Token;
        _hata = null;
        try
        {
            if (yon == AktarimYonu.Gonder) await _aktarici.GonderAsync(yollar, hedef.Yol, iptal);
            else await _aktarici.AlAsync(yollar, hedef.Yol, iptal);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _hata = e.Message; }
        Durum = iptal.IsCancellationRequested ? Metinler.AktarimIptalEdildi : _hata ?? Metinler.AktarimTamam;
        await hedef.YenileAsync();
    }

    /// <summary>
    /// Each file gets its own rate calculator; the status shows direction, file and, once the rate
    /// is known, the time left. A reported error stays as the status.
    /// </summary>
    private void IlerlemeGeldi(object? s, AktarimIlerlemesi e)
    {
        if (!string.IsNullOrEmpty(e.Hata)) { Durum = _hata = e.Hata; return; }
        if (_hesap is null || _hesapDosyasi != e.GecerliDosya)
        {
            _hesap = new IlerlemeHesaplayici(e.ToplamBayt);
            _hesapDosyasi = e.GecerliDosya;
        }
        _hesap.Ekle(e.AktarilanBayt, _saat.Elapsed);
        Yuzde = _hesap.Yuzde;
        var metin = string.Format(Metinler.AktarimBaslikBicimi,
            e.Yon == AktarimYonu.Gonder ? Metinler.GonderYonu : Metinler.AlYonu, e.GecerliDosya);
        Durum = _hesap.Kalan is { } kalan
            ? metin + " · " + string.Format(Metinler.KalanBicimi, Bicim.OturumSuresi(kalan))
            : metin;
        if (e.Bitti) _hesap = null;
    }
}
