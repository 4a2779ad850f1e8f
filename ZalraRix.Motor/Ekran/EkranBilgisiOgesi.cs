namespace ZalraRix.Motor.Ekran;

/// <summary>
/// X and Y are the screen's top-left corner on the virtual desktop. MasaustuNoktasi adds them to
/// in-screen pixels.
/// </summary>
public sealed record EkranBilgisiOgesi(int No, string Ad, int X, int Y,
    int Genislik, int Yukseklik, bool Birincil);
