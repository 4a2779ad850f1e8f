using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalraRix.Oturum;

/// Surface for the remote screen: tile updates are written into a
/// WriteableBitmap of the remote size. The native mode shows the image 1:1 in
/// device pixels; the other modes fill the available space.
public sealed class EkranYuzeyi : FrameworkElement
{
    private WriteableBitmap? _bmp;
    private OlcekModu _mod;

    /// Remote screen size in device pixels.
    public int EkranGenislik { get; private set; }
    public int EkranYukseklik { get; private set; }

    public OlcekModu Mod
    {
        get => _mod;
        set
        {
            if (_mod == value) return;
            _mod = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// At 150% scaling DpiScaleX is 1.5, so one device pixel is about 0.667 DIP.
    /// </summary>
    private double PikselBasinaDip => 1.0 / VisualTreeHelper.GetDpi(this).DpiScaleX;

    public Yerlesim Yerlesim => OlcekMatematigi.Hesapla(
        EkranGenislik, EkranYukseklik, ActualWidth, ActualHeight, _mod, PikselBasinaDip);

    /// Creates a new, black bitmap of the given size; the old image is
    /// dropped. w<=0||h<=0 clears the surface without a new buffer.
    public void Hazirla(int w, int h)
    {
        if (w <= 0 || h <= 0)
        {
            _bmp = null;
            EkranGenislik = EkranYukseklik = 0;
        }
        else
        {
            EkranGenislik = w;
            EkranYukseklik = h;
            _bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        }
        InvalidateMeasure();
        InvalidateVisual();
    }

    public void Uygula(DosemeGuncellemesi d)
    {
        if (_bmp is null) return;
        // The tile is clipped to the screen; the source offset lets a partly outside tile write
        // only its visible part.
        if (!DosemeMatematigi.Kirp(d.X, d.Y, d.Genislik, d.Yukseklik,
                EkranGenislik, EkranYukseklik, out var hedef, out var kaynak)) return;
        // Tiles whose pixel data is shorter than width x height x 4 bytes are skipped, for example
        // 10x10 needs 400 bytes.
        if (d.Bgra.Length < d.Genislik * d.Yukseklik * 4) return; // incomplete tile update
        _bmp.WritePixels(new Int32Rect(kaynak.X, kaynak.Y, hedef.Genislik, hedef.Yukseklik),
            d.Bgra, d.Genislik * 4, hedef.X, hedef.Y);
    }

    protected override Size MeasureOverride(Size kullanilabilir)
    {
        if (EkranGenislik <= 0) return new Size(0, 0);
        // Native mode asks for the remote size in DIPs: 1920 px at 150% gives 1280 DIP, so it
        // shows 1:1 on screen.
        if (_mod == OlcekModu.Yuzde100)
            return new Size(EkranGenislik * PikselBasinaDip,
                EkranYukseklik * PikselBasinaDip);
        // With unbounded space, such as inside a ScrollViewer, the remote pixel size is used so
        // the measure stays finite.
        return new Size(
            double.IsInfinity(kullanilabilir.Width) ? EkranGenislik : kullanilabilir.Width,
            double.IsInfinity(kullanilabilir.Height) ? EkranYukseklik : kullanilabilir.Height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Always black in the background.
        dc.DrawRectangle(Brushes.Black, null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        if (_bmp is null) return;
        var y = Yerlesim;
        // A placement with zero width draws only the black background.
        if (y.Genislik <= 0) return;
        // Nearest neighbour at native scale (1:1 device pixels),
        // high quality when scaled.
        RenderOptions.SetBitmapScalingMode(this,
            _mod == OlcekModu.Yuzde100 ? BitmapScalingMode.NearestNeighbor
                : BitmapScalingMode.Fant);
        dc.DrawImage(_bmp, new Rect(y.Sol, y.Ust, y.Genislik, y.Yukseklik));
    }
}
