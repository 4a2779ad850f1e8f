namespace ZalraRix.Istemci.Yardimcilar;

/// <summary>
/// Lisans (grup) kodu — kimlik ya da geçici parola deseni değil, harf içerir.
/// Yalnız rakamdan oluşan girdi normal kimliktir (9 hane). Biçim/uzunluk denetimi.
/// </summary>
public static class LisansKodu
{
    public static bool Mu(string metin)
    {
        var k = metin?.Trim();
        // Trims before checking, and the length must be 3 to 40 characters.
        if (string.IsNullOrEmpty(k) || k.Length is < 3 or > 40) { return false; }
        var harfVar = false;
        foreach (var c in k)
        {
            if (char.IsAsciiLetter(c)) { harfVar = true; }
            else if (!char.IsAsciiDigit(c) && c is not ('-' or '_')) { return false; }
        }
        // Text with only digits, hyphens or underscores is not a code, so a plain nine-digit ID
        // never matches here.
        return harfVar;
    }

    public static string Normalle(string metin) => (metin ?? "").Trim().ToUpperInvariant();
}
