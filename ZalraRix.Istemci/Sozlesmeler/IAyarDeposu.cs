namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>
/// Ayar ve yerel hesap durumunun kaynağı.
/// </summary>
public interface IAyarDeposu
{
    Ayarlar AyarlariYukle();
    void AyarlariKaydet(Ayarlar ayarlar);

    /// <summary>
    /// The stored login has its own load, save and delete, separate from the settings.
    /// </summary>
    KayitliGiris KayitliGirisYukle();
    void KayitliGirisKaydet(KayitliGiris giris);
    void KayitliGirisSil();
}
