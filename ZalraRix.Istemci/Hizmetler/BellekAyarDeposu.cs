/*
 * Keeps settings and one saved login in fields only for the life of the instance. Loading settings
 * returns the stored object's Kopya(), while saving stores the given object itself.
 */
using ZalraRix.Istemci.Sozlesmeler;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>Ayarları yalnız çalışma süresince bellekte tutan yer tutucu depo.</summary>
public sealed class BellekAyarDeposu : IAyarDeposu
{
    private Ayarlar _ayarlar = new();
    private KayitliGiris? _giris;

    public Ayarlar AyarlariYukle() => _ayarlar.Kopya();

    public void AyarlariKaydet(Ayarlar ayarlar) => _ayarlar = ayarlar;

    public KayitliGiris? KayitliGirisYukle() => _giris;

    public void KayitliGirisKaydet(KayitliGiris giris) => _giris = giris;

    public void KayitliGirisSil() => _giris = null;
}
