/*
 * Immutable snapshot of one transfer: identifier, direction, name, total and transferred amounts,
 * status and optional message.
 */
namespace ZalraRix.Motor.Dosya;

/// <summary>
/// Positional record, so instances compare by value and Mesaj defaults to null.
/// </summary>
public sealed record AktarimBilgisi(
    uint Id,
    AktarimYonu Yon,
    string Ad,
    long Toplam,
    long Aktarilan,
    AktarimDurumu Durum,
    string? Mesaj = null);
