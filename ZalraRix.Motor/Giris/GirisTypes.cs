/*
 * Defines the vocabulary for remote mouse and keyboard input and two seams around it: one applies
 * the events, the other reports whether a screen point or the focused window is protected.
 */
using System;
using System.Collections.Generic;
using ZalraRix.Motor.Ekran;

namespace ZalraRix.Motor.Giris
{
    /// <summary>
    /// This is a flags enum, so combinations add up, e.g. Ctrl|Alt is 6.
    /// </summary>
    [Flags] public enum Modifiye : byte { Yok = 0, Shift = 1, Ctrl = 2, Alt = 4, Win = 8 }
    public enum FareEylemi : byte { Hareket = 0, Basma = 1, Birakma = 2, Tekerlek = 3, YatayTekerlek = 4 }
    public enum FareDugmesi : byte { Yok = 0, Sol = 1, Sag = 2, Orta = 3, X1 = 4, X2 = 5 }
    public enum KlavyeEylemi : byte { Basma = 0, Birakma = 1, Karakter = 2 }
    public enum OzelTus : byte { CtrlAltDel = 1, AltTab = 2, CtrlEsc = 3, WinL = 4, AltF4 = 5 }

    public interface IPencereKorumasi { bool NoktaKorunuyor(int x, int y); bool OdakKorunuyor(); }
    public interface IGirisUygulayici { void Uygula(FareOlayi o, IReadOnlyList<EkranBilgisiOgesi> ekranlar); void Uygula(KlavyeOlayi o); void OzelTusUygula(OzelTus tus); }
}
