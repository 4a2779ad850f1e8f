/*
 * Declares an async contract to connect by id and password, transfer files, set or refresh
 * passwords, and raise events for incoming connections and Bekleme changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Istemci.Sozlesmeler;

public interface IBaglantiYoneticisi
{
    BeklemeBilgisi? Bekleme { get; }
    Task<string> GeciciParolaYenileAsync(CancellationToken iptal = default);

    Task<BaglantiSonucu> BaglanAsync(string id, string parola, BaglantiModu mod,
                                     CancellationToken iptal = default);

    Task<BaglantiSonucu> DosyaAktarAsync(string id, string parola, CancellationToken iptal = default);

    Task KaliciParolaBelirleAsync(string parola, CancellationToken iptal = default);

    event EventHandler<GelenBaglantiOlayi>? GelenBaglanti;

    /// <summary>
    /// Carries no event data; the new state is read from Bekleme.
    /// </summary>
    event EventHandler? BeklemeDegisti;
    Task BaslatAsync();

    bool KaliciParolaVar { get; }

    void GozetimsizUygula(bool acik);
}
