/*
 * Defines the request and response shapes that the transport layer exchanges, from device
 * registration and login through connection setup to grouped address lists. System.Text.Json
 * attributes rename or hide some properties on the wire.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalraRix.Motor.Tasima;

public sealed record KayitIstegi(
    string KurulumAnahtari,
    string MakineAdi,
    string DonanimParmakIzi,
    string? Surum = null,
    string? CihazAnahtari = null);

public sealed record KayitSonucu(
    string Id,
    string CihazAnahtari,
    bool Eslesmis = false,
    string? MusteriId = null);

public sealed class GirisSonucu
{
    /// <summary>
    /// The JSON key is "jwt", not the property name; the empty-string default leaves Jeton non-null
    /// when that key is absent.
    /// </summary>
    [JsonPropertyName("jwt")]
    public string Jeton { get; set; } = "";

    public DateTime? JwtBitis { get; set; }

    public string? YenilemeBelirteci { get; set; }

    public string? AdSoyad { get; set; }

    public string? AnaKullanici { get; set; }

    public string? AltKullanici { get; set; }

    /// <summary>Geriye dönük uyumluluk. Artık AnaKullanici/AltKullanici
    /// alanlarını kullanın.</summary>
    [JsonIgnore]
    public string? Firma => AnaKullanici;
}

/// <summary>
/// The property: target puts the rename on the record's generated property, so Belirtec is read and
/// written as "rolBelirteci".
/// </summary>
public sealed record BaglanSonucu(
    string OturumId,
    [property: JsonPropertyName("rolBelirteci")] string Belirtec,
    string? KayitliParola = null);

public sealed record AdresKaydi(
    long Id,
    string Ad,
    string CihazId,
    long? GrupId,
    string? Not,
    string? Yetkili,
    string? Telefon,
    string? Surum,
    bool Cevrimici,
    DateTime? SonGorulme,
    bool ParolaKayitli,
    bool BaglanirkenParolaSorma);

/// <summary>
/// Each group carries its own list of address records alongside an integer Sira value.
/// </summary>
public sealed record AdresGrubu(
    long Id,
    string Ad,
    int Sira,
    List<AdresKaydi> Kayitlar);
