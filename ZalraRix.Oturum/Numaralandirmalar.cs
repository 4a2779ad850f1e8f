/*
 * Defines the small enums shared by the session windows and interfaces, and gives every member an
 * explicit numeric value.
 */
using System;

namespace ZalraRix.Oturum;

public enum AktarimYonu
{
    Gonder = 0,
    Al = 1,
}

public enum FareDugmesi
{
    Yok = 0,
    Sol = 1,
    Sag = 2,
    Orta = 3,
    X1 = 4,
    X2 = 5,
}

public enum FareEylemi
{
    Hareket = 0,
    Asagi = 1,
    Yukari = 2,
    Tekerlek = 3,
    YatayTekerlek = 4,
}

public enum IzinSonucu
{
    Bekliyor = 0,
    IzinVerildi = 1,
    Reddedildi = 2,
    ZamanAsimi = 3,
}

/// <summary>
/// Values combine bitwise, so Ctrl | Shift is 5 and Ctrl | Alt | Shift | Win is 15. Yok, with value
/// 0, means no modifier.
/// </summary>
[Flags]
public enum Modifiye
{
    Yok = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}

public enum OlcekModu
{
    Sigdir = 0,
    Yuzde100 = 1,
}

public enum OzelTus
{
    CtrlAltDel = 0,
    WinTusu = 1,
    AltTab = 2,
    CtrlEsc = 3,
    AltEsc = 4,
    PrintScreen = 5,
}

public enum Taraf
{
    Yerel = 0,
    Uzak = 1,
}
