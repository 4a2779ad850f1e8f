namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>Uygulama ayarları: sunucu ve sayfa adresleri ile yerel tercihler.</summary>
public sealed class Ayarlar
{
    /// <summary>Sunucu adresi.</summary>
    public string SunucuAdresi { get; set; } = "https://uzak-destek.example/uzak";

    /// <summary>Pencere kapatılınca sistem tepsisine gitsin mi?</summary>
    public bool HizmetOlarakCalis { get; set; } = false;

    /// <summary>Gözetimsiz erişim açık mı?</summary>
    public bool GozetimsizErisim { get; set; } = false;

    /// <summary>Sürekli destek açık mı?</summary>
    public bool SurekliDestek { get; set; } = false;

    /// <summary>Bağlantı açılınca/kapanınca bildirim gösterilsin mi?</summary>
    public bool BaglantiBildirimi { get; set; } = true;

    /// <summary>Arayüz dil kodu.</summary>
    public string Dil { get; set; } = "tr-TR";

    /// <summary>Hesap talep sayfasının adresi.</summary>
    public string HesapTalepAdresi { get; set; } = "https://uzak-destek.example/uzak/hesap-talep";

    /// <summary>
    /// Address of the password-reset page. Every property is a string or a bool, so the shallow
    /// copy from Kopya is already a fully independent settings object. A property of a mutable
    /// reference type would be shared between copies.
    /// </summary>
    public string SifreSifirlamaAdresi { get; set; } = "https://uzak-destek.example/uzak/sifre-sifirla";

    /// <summary>Destek sayfasının adresi.</summary>
    public string DestekAdresi { get; set; } = "https://uzak-destek.example/destek";

    /// <summary>Video eğitimi adresi; boşsa henüz tanımlı değildir.</summary>
    public string VideoAdresi { get; set; } = "";

    /// <summary>Ayarların sığ bir kopyasını döndürür.</summary>
    public Ayarlar Kopya() => (Ayarlar)MemberwiseClone();
}
