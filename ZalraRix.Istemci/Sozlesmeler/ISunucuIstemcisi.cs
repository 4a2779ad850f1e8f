/*
 * Declares the async contract with a server. It covers logging in with a main user, a sub user and
 * a password, and listing, adding, updating and deleting CihazKaydi records. It also covers
 * querying license data and license devices, requesting sessions and sending file-count and byte
 * summaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRix.Istemci.Sozlesmeler;

public interface ISunucuIstemcisi
{
    /// <summary>
    /// Nullable, so callers must handle the case where no session value is held.
    /// </summary>
    OturumBilgisi? Oturum { get; }

    Task<GirisSonucu> GirisYapAsync(string anaKullanici, string altKullanici, string parola,
                                    CancellationToken iptal = default);

    Task CikisYapAsync();
    Task<IReadOnlyList<CihazKaydi>> CihazlariGetirAsync(CancellationToken iptal = default);
    Task<CihazKaydi> CihazEkleAsync(CihazKaydi cihaz, string kaliciParola,
                                    CancellationToken iptal = default);

    Task<CihazKaydi> CihazGuncelleAsync(CihazKaydi cihaz, string yeniKaliciParola,
                                        CancellationToken iptal = default);

    Task CihazSilAsync(string id, CancellationToken iptal = default);

    /// <summary>
    /// The tuple holds the device id and whether it is online.
    /// </summary>
    event EventHandler<(string CihazId, bool Cevrimici)>? CevrimiciDegisti;

    Task<LisansBilgisi> LisansBilgisiAsync(CancellationToken iptal = default);

    Task<OturumIstegiSonucu> OturumIstegiAsync(string hedefId,
                                               CancellationToken iptal = default);

    /// <summary>
    /// The file count is an int but the byte total is a long, so totals past int.MaxValue
    /// (2,147,483,647) still fit.
    /// </summary>
    Task OzetGonderAsync(string oturumId, int dosyaSayisi, long dosyaBayt,
                         CancellationToken iptal = default);

    Task<IReadOnlyList<LisansCihazi>> LisansCihazlariAsync(string lisansKodu,
                                                           CancellationToken iptal = default);

    /// <summary>
    /// Needs the same lisansKodu as LisansCihazlariAsync plus a device id.
    /// </summary>
    Task<LisansBaglantiBilgisi> BaglantiBilgisiAsync(
        string lisansKodu, string cihazId,
        CancellationToken iptal = default);
}
