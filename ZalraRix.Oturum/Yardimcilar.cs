using System;
using System.Globalization;

namespace ZalraRix.Oturum;

/// <summary>
/// Boyut ve süre metinleri: baytlar 1024'lük birimlerle, oturum süresi saat:dakika:saniye.
/// </summary>
public static class Bicim
{
    private static readonly string[] Birimler = ["B", "KB", "MB", "GB", "TB"];
    private static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = "," };

    /// <summary>
    /// For example 1536 gives "1,5 KB"; below 1024 the plain count is shown, "512 B".
    /// </summary>
    public static string Bayt(long bayt)
    {
        double d = bayt;
        var i = 0;
        while (d >= 1024 && i < Birimler.Length - 1) { d /= 1024; i++; }
        return i == 0 ? $"{bayt} B" : d.ToString("0.#", Sayi) + " " + Birimler[i];
    }

    /// <summary>
    /// Hours run past 24, e.g. 26:03:09. A negative span (start later than now) keeps its sign:
    /// "-00:00:05".
    /// </summary>
    public static string OturumSuresi(TimeSpan sure)
    {
        var s = sure.Duration();
        return $"{(sure < TimeSpan.Zero ? "-" : "")}{(int)s.TotalHours:00}:{s.Minutes:00}:{s.Seconds:00}";
    }
}

/// <summary>
/// Uzak ekrandan gelen döşemenin ekran sınırlarına kırpılması.
/// </summary>
public static class DosemeMatematigi
{
    /// <summary>
    /// hedef is the visible part in screen pixels; kaynak is where that part starts inside the
    /// tile. False when no pixel of the tile lies on the screen.
    /// </summary>
    public static bool Kirp(int x, int y, int w, int h, int ekranW, int ekranH,
        out (int X, int Y, int Genislik, int Yukseklik) hedef, out (int X, int Y) kaynak)
    {
        int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
        int x1 = Math.Min(x + w, ekranW), y1 = Math.Min(y + h, ekranH);
        hedef = (x0, y0, x1 - x0, y1 - y0);
        kaynak = (x0 - x, y0 - y);
        return x1 > x0 && y1 > y0;
    }
}

/// <summary>
/// Gösterge penceresini çalışma alanı içinde tutan kural.
/// </summary>
public static class PencereKonumKurali
{
    public readonly record struct Dikdortgen(double X, double Y, double Genislik, double Yukseklik);

    /// <summary>
    /// Returns the nearest position with the window inside the area. A window larger than the
    /// area is pinned to the area's left or top edge.
    /// </summary>
    public static (double X, double Y) IcerideTut(Dikdortgen pencere, Dikdortgen alan) =>
        (Math.Max(alan.X, Math.Min(pencere.X, alan.X + alan.Genislik - pencere.Genislik)),
         Math.Max(alan.Y, Math.Min(pencere.Y, alan.Y + alan.Yukseklik - pencere.Yukseklik)));
}
