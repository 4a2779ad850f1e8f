using Microsoft.Win32;

namespace ZalraRix.Hizmet.Windows;

/// <summary>SAS gönderilebilir mi; değilse engelin müşteri politikası mı Windows ilkesi mi olduğu.</summary>
public enum SasDurumu { Hazir, PoliticaIzinsiz, IlkeKapali }

/// <summary>Ctrl+Alt+Del (SAS) gönderiminin denetim sonucu.</summary>
public sealed record SasDenetimi(SasDurumu Durum, string Aciklama);

public static class Sas
{
    private const string Anahtar = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Deger = "SoftwareSASGeneration";

    /// <param name="politikaIzni">Müşteri ayarlarında Ctrl+Alt+Del gönderimine izin verilip verilmediği.</param>
    /// <param name="ilkeOku">İlke değerini okuyan işlev; verilmezse değer HKLM kayıt defterinden okunur.</param>
    public static SasDenetimi Denetle(bool politikaIzni, Func<int?>? ilkeOku = null)
    {
        // Customer policy is checked first; the registry is not read when it denies.
        if (!politikaIzni)
            return new SasDenetimi(SasDurumu.PoliticaIzinsiz,
                "Ctrl+Alt+Del gönderme, müşteri ayarlarında (gözetimsiz erişim politikası) açılmamış.");

        // GPO «Yazılım güvenli dikkat dizisi oluşturmayı devre dışı bırak»: Hizmetler (1) ya da Hizmetler ve Uygulamalar (3).
        var deger = (ilkeOku ?? IlkeOku)();
        // Only 1 and 3 allow sending. A missing value, 0, 2 or any other number gives IlkeKapali.
        if (deger is 1 or 3)
            return new SasDenetimi(SasDurumu.Hazir, "Ctrl+Alt+Del gönderilebilir.");

        return new SasDenetimi(SasDurumu.IlkeKapali,
            "Windows, hizmetlerin Ctrl+Alt+Del göndermesine izin vermiyor. Yerel Grup İlkesi'nde (gpedit.msc) " +
            "«Yazılım güvenli dikkat dizisi oluşturmayı devre dışı bırak» ayarını «Etkin → Hizmetler» yapın ya da " +
            $@"kayıt defterinde HKLM\{Anahtar}\{Deger} değerini 1 yapın (yönetici gerekir); sonra hizmeti yeniden başlatın.");
    }

    /// <summary>Politika ve ilke izin veriyorsa SAS gönderir; her durumda denetim sonucunu döndürür.</summary>
    public static SasDenetimi Gonder(bool politikaIzni)
    {
        // Gonder always reads the policy from the registry; the injectable reader is used only
        // when Denetle is called directly.
        var bildirim = Denetle(politikaIzni);
        if (bildirim.Durum == SasDurumu.Hazir)
            Native.SendSAS(false);
        return bildirim;
    }

    private static int? IlkeOku()
    {
        using var anahtar = Registry.LocalMachine.OpenSubKey(Anahtar);
        // A value that is not a DWORD becomes null through "as int?", which counts as not allowed.
        return anahtar?.GetValue(Deger) as int?;
    }
}
