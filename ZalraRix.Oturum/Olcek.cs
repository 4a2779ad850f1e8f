using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace ZalraRix.Oturum;

/// <summary>Uzak ekran görüntüsünün alan içindeki yerleşimi: ölçek, sol üst köşe ve boyut.</summary>
public readonly record struct Yerlesim(double Olcek, double Sol, double Ust, double Genislik, double Yukseklik);

/// <summary>
/// Ölçekleme ve giriş eşlemesinin tek doğruluk kaynağı.
/// </summary>
public static class OlcekMatematigi
{
    /// <summary>Ekran görüntüsünün alan içinde ortalanmış kutusunu hesaplar; Yuzde100 modunda verilen piksel oranı kullanılır.</summary>
    public static Yerlesim Hesapla(int ekranW, int ekranH, double alanW, double alanH, OlcekModu mod, double pikselBasinaDip = 1.0)
    {
        // Any non-positive size gives an all-zero layout, and Normalize then rejects every point.
        if (ekranW <= 0 || ekranH <= 0 || alanW <= 0 || alanH <= 0) return default;
        // Fit mode takes the smaller ratio so the whole screen fits. For example, 1920×1080 into
        // 960×600 gives 0.5, a 960×540 box, top 30.
        double olcek = mod == OlcekModu.Yuzde100 ? pikselBasinaDip : Math.Min(alanW / ekranW, alanH / ekranH);
        double w = ekranW * olcek, h = ekranH * olcek;
        // When the image is larger than the area (possible in Yuzde100), the offset is held at 0,
        // pinning it to the top-left.
        return new Yerlesim(olcek, Math.Max(0, (alanW - w) / 2), Math.Max(0, (alanH - h) / 2), w, h);
    }

    /// <summary>Alan koordinatını kutuya göre 0–1 aralığına çevirir; nokta kutu içindeyse true döner.</summary>
    public static bool Normalize(Yerlesim y, double px, double py, out double nx, out double ny)
    {
        nx = ny = 0;
        if (y.Genislik <= 0 || y.Yukseklik <= 0) return false;
        nx = (px - y.Sol) / y.Genislik;
        ny = (py - y.Ust) / y.Yukseklik;
        // Inside-ness is decided before clamping, so points outside still map to the nearest edge
        // but report false.
        var icerde = nx is >= 0 and <= 1 && ny is >= 0 and <= 1;
        nx = Math.Clamp(nx, 0, 1);
        ny = Math.Clamp(ny, 0, 1);
        return icerde;
    }

    /// <summary>
    /// Maps 0..1 onto pixel indices 0..W-1, e.g. 1.0 on a width of 1920 gives 1919. A zero width
    /// clamps to 0.
    /// </summary>
    public static (int X, int Y) EkranPikseli(double nx, double ny, int ekranW, int ekranH) =>
        ((int)Math.Clamp(Math.Round(nx * (ekranW - 1)), 0, Math.Max(0, ekranW - 1)),
         (int)Math.Clamp(Math.Round(ny * (ekranH - 1)), 0, Math.Max(0, ekranH - 1)));
}

/// <summary>
/// WPF Key → Windows sanal tuşu ve değiştirici bayrakları; yerel Windows kısayollarını ayırt eder.
/// </summary>
public static class TusCevirici
{
    private static readonly HashSet<int> Genis = new()
    {
        33,34,35,36,37,38,39,40,44,45,46,91,92,93,111,144,163,165
    };

    public static Modifiye Modifiyeler(ModifierKeys m)
    {
        var r = Modifiye.Yok;
        if (m.HasFlag(ModifierKeys.Control)) r |= Modifiye.Ctrl;
        if (m.HasFlag(ModifierKeys.Alt)) r |= Modifiye.Alt;
        if (m.HasFlag(ModifierKeys.Shift)) r |= Modifiye.Shift;
        if (m.HasFlag(ModifierKeys.Windows)) r |= Modifiye.Win;
        return r;
    }

    public static TusOlayi? Cevir(Key tus, Key sistemTusu, bool basili, ModifierKeys mod)
    {
        // Sistem (Alt) tuşu asıl tuş olarak gelebilir; o durumda SystemKey kullanılır.
        var gercek = tus == Key.System ? sistemTusu : tus;
        // Dead-key and IME-processed keys carry no real key, so they produce no event.
        int vk = gercek switch
        {
            Key.None or Key.DeadCharProcessed or Key.ImeProcessed => 0,
            _ => KeyInterop.VirtualKeyFromKey(gercek),
        };
        if (vk == 0) return null;
        // Membership in Genis sets the extended-key flag of the event.
        return new TusOlayi(vk, Genis.Contains(vk), basili, Modifiyeler(mod));
    }

    /// <summary>Win tuşu, Alt+Tab, Alt+Esc ve Ctrl+Esc gibi yerel kısayolları ilgili özel tuşa eşler.</summary>
    public static bool YerelKisayolMu(int vk, bool altBasili, bool ctrlBasili, bool altTabUzaga, out OzelTus? ozel)
    {
        ozel = null;
        // Checked first, regardless of modifiers. The Alt combinations are captured only when
        // altTabUzaga is set, while the Ctrl combination is captured always.
        if (vk is 91 or 92) { ozel = OzelTus.WinTusu; return true; }
        if (altTabUzaga && altBasili && vk == 0x09) { ozel = OzelTus.AltTab; return true; }
        if (altTabUzaga && altBasili && vk == 0x1B) { ozel = OzelTus.AltEsc; return true; }
        if (ctrlBasili && vk == 0x1B) { ozel = OzelTus.CtrlEsc; return true; }
        return false;
    }
}

/// <summary>
/// Bırakma olayı: kaynak taraf ve bırakılan yollar.
/// </summary>
public sealed record BirakmaOlayi(Taraf? Kaynak, IReadOnlyList<string> Yollar);
