using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace ZalraRix.Istemci.Kaynaklar;

/// <summary>
/// Yerelleştirme için merkezi erişim. Arayüz metinleri tek kaynaktan,
/// Kaynaklar/Metinler kaynak dosyasından okunur. Tüm metinlere bu sınıf üzerinden
/// erişilir.
/// </summary>
public static class Metinler
{
    /// <summary>
    /// The base name must match the embedded resource name, or every lookup returns the marked key.
    /// </summary>
    private static readonly ResourceManager Yonetici =
        new("ZalraRix.Istemci.Kaynaklar.Metinler", typeof(Metinler).Assembly);

    /// <summary>Metinlerin gösterileceği dil. <c>null</c> yerel ayar varsayılanını kullanır.</summary>
    public static CultureInfo? Kultur { get; set; }

    /// <summary>Anahtara karşılık gelen metin; anahtar yoksa açık işaret döner.</summary>
    public static string Al(string anahtar) => Yonetici.GetString(anahtar, Kultur) ?? "!" + anahtar + "!";

    /// <summary>Yer tutuculu metin (örn. {0} dosya adı).</summary>
    public static string Bicim(string anahtar, params object[] degerler) =>
        string.Format(CultureInfo.CurrentCulture, Al(anahtar), degerler);
}

/// <summary>
/// XAML'de metin anahtarıyla arayüz metni üretir: <c>Text="{m:Metin HosgeldinBasligi}"</c>.
/// Anahtar bulunamazsa açık işaret döner.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class MetinExtension : MarkupExtension
{
    public MetinExtension(string anahtar)
    {
        Anahtar = anahtar;
    }

    public string Anahtar { get; set; }

    /// <summary>
    /// The text is resolved once when the XAML loads; later changes to Kultur do not update
    /// elements already built.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Metinler.Al(Anahtar);
}
