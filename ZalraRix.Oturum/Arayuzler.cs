/*
 * Declares the contracts a session window relies on. They cover listing and moving files between
 * the local and remote side with progress events, choosing a remote display and receiving tile
 * updates, and sending mouse, key, text and special-key input. They also cover reading session
 * status, which raises Degisti when it changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Oturum;

public interface IDosyaAktarici
{
    /// <summary>
    /// Taraf chooses whether yol is read on this machine or on the remote one.
    /// </summary>
    Task<IReadOnlyList<DosyaOgesi>> ListeleAsync(Taraf taraf, string yol, CancellationToken iptal);
    Task GonderAsync(IReadOnlyList<string> yerelYollar, string uzakKlasor, CancellationToken iptal);
    Task AlAsync(IReadOnlyList<string> uzakYollar, string yerelKlasor, CancellationToken iptal);
    event EventHandler<AktarimIlerlemesi> IlerlemeDegisti;
}

public interface IEkranKaynagi
{
    IReadOnlyList<EkranBilgisi> Ekranlar { get; }
    int SeciliEkran { get; }
    void EkranSec(int ekranKimlik);
    event EventHandler<DosemeGuncellemesi> DosemeGeldi;
    event EventHandler EkranlarDegisti;
}

public interface IGirisGondericisi
{
    void FareGonder(FareOlayi olay);
    void TusGonder(TusOlayi olay);
    void MetinGonder(string metin);
    void OzelTusGonder(OzelTus tus);
}

public interface IOturumBilgisi
{
    string MusteriAdi { get; }
    string UzakKimlik { get; }
    string TeknisyenAdi { get; }
    string Cozunurluk { get; }
    int GecikmeMs { get; }
    DateTime Baslangic { get; }
    bool Sifreli { get; }
    event EventHandler Degisti;
}
