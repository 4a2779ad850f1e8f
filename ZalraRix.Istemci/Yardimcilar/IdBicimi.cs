/*
 * Converts between a freely typed ID and its 9-digit form. `Rakamlar` keeps only ASCII digits, and
 * `Bicimle` cuts those to nine and groups them in threes. `Gecerli` accepts only digits and
 * whitespace that add up to exactly nine digits, and `Dogrula` combines the check with the digit
 * extraction.
 */
namespace ZalraRix.Istemci.Yardimcilar;

/// <summary>9 haneli kimliğin 3-3-3 grup biçimi ve doğrulaması.</summary>
public static class IdBicimi
{
    public const int Hane = 9;

    /// <summary>Yalnız rakamlar (görüntüdeki boşluk/ayırıcılar atılır).</summary>
    public static string Rakamlar(string metin)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in metin ?? string.Empty)
        {
            if (char.IsAsciiDigit(c)) { sb.Append(c); }
        }
        return sb.ToString();
    }

    /// <summary>9 haneye kırpıp "570 201 844" biçimine getirir (görüntü/kopyalama için).</summary>
    public static string Bicimle(string metin)
    {
        var r = Rakamlar(metin);
        // Short input is not padded: "12-3456" becomes "123456" and is shown as "123 456".
        if (r.Length > Hane) { r = r[..Hane]; }
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < r.Length; i++)
        {
            if (i > 0 && i % 3 == 0) { sb.Append(' '); }
            sb.Append(r[i]);
        }
        return sb.ToString();
    }

    public static bool Gecerli(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) { return false; }
        // Separators other than whitespace are rejected, so "570-201-844" fails here even though
        // it holds nine digits.
        if (!metin.All(c => char.IsAsciiDigit(c) || char.IsWhiteSpace(c))) { return false; }
        return Rakamlar(metin).Length == Hane;
    }

    /// <summary>Geçerliyse yalnız rakamlarını verir; değilse false ve null.</summary>
    public static bool Dogrula(string metin, out string? duzeltilmis)
    {
        duzeltilmis = Gecerli(metin) ? Rakamlar(metin) : null;
        return duzeltilmis is not null;
    }
}
