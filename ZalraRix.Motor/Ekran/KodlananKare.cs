namespace ZalraRix.Motor.Ekran;

using ZalraRix.Motor.Protokol;

/// <summary>
/// Tek bir ekran için bir kodlama turunun sonucu.
/// </summary>
public sealed class KodlananKare
{
    /// <summary>
    /// Defaults to an empty array, never null; the encoder fills it with the frame header followed
    /// by each rectangle and its JPEG.
    /// </summary>
    public byte[] Yuk { get; init; } = [];

    /// <summary>Bu kare bütün tuvali içeriyor mu? (İstemci yeniden bağlanınca gerek.)</summary>
    public bool Anahtar { get; init; }

    /// <summary>Değişen dosemelerin dikdörtgenlere birleştirilmiş sayısı.</summary>
    public int DortgenSayisi { get; init; }

    /// <summary>Kodlanan toplam piksel (istatistik).</summary>
    public int DegisenPiksel { get; init; }
}
