/*
 * Collects the user-facing Turkish texts of the session windows as constants, so the views and
 * code-behind share one wording. Because they are const, the values are copied into callers at
 * compile time, and any assembly that uses them must be rebuilt after a change.
 */
namespace ZalraRix.Oturum;

public static class Metinler
{
    public const string SifreliBaglanti = "Şifreli bağlantı";
    public const string SifresizBaglanti = "Şifresiz bağlantı";
    public const string TamEkran = "Tam ekran";
    public const string TamEkrandanCik = "Tam ekrandan çık";
    public const string Olcek = "Ölçek";
    public const string OlcekSigdir = "Sığdır";
    public const string OlcekYuzde100 = "%100";
    public const string Pano = "Pano";
    public const string PanoEsitle = "Panoyu eşitle";
    public const string Dosya = "Dosya";
    public const string DosyaAktar = "Dosya aktar";
    public const string Sohbet = "Sohbet";
    public const string CtrlAltDel = "Ctrl+Alt+Del";
    public const string BaglantiyiKes = "Bağlantıyı kes";
    public const string AraciCubugunuAc = "Araç çubuğunu aç/kapat";
    public const string Ekran = "Ekran";
    public const string SistemTuslariUzaga = "Win ve Alt+Tab uzağa gitsin";
    public const string KlavyeNotu = "Tuşlar uzak bilgisayarın klavye düzeniyle yorumlanır. IME ile yazılan metin hazır karakter olarak gönderilir; uzak bilgisayarda aynı dil/düzenin seçili olması gerekir.";
    /// <summary>
    /// UzakOturumPenceresi.DurumYaz concatenates OturumBaslik, Gecikme and Baglanan with session
    /// values. For example, Gecikme with a delay of 42 gives "Gecikme 42 ms".
    /// </summary>
    public const string Gecikme = "Gecikme";
    public const string OturumBaslik = "ZalraRix";
    public const string Baglanan = "Bağlanan";
    public const string EkranBekleniyor = "Uzak ekran bekleniyor...";
    public const string DosyaAktarimBaslik = "ZalraRix · Dosya aktarımı";
    /// <summary>
    /// BenimBilgisayarim and MusteriBilgisayari become the pane titles in DosyaAktarimPenceresi.
    /// The remote title also gets " · " and the customer name appended.
    /// </summary>
    public const string BenimBilgisayarim = "Benim bilgisayarım";
    public const string MusteriBilgisayari = "Müşteri bilgisayarı";
    public const string Gonder = "Gönder";
    public const string Al = "Al";
    public const string Iptal = "İptal";
    public const string Yukari = "Üst klasör";
    public const string Yenile = "Yenile";
    public const string Ad = "Ad";
    public const string Boyut = "Boyut";
    public const string Degisim = "Değişiklik";
    public const string KokListesi = "Bu bilgisayar";
    public const string HedefKlasorSec = "Önce hedef klasörü açın.";
    public const string DosyaSecin = "Aktarmak için dosya seçin.";
    public const string Hazir = "Hazır";
    public const string AktarimTamam = "Aktarım tamamlandı.";
    public const string AktarimIptalEdildi = "Aktarım iptal edildi.";
    public const string SurukleIpucu = "Dosyaları karşı panele sürükleyip bırakabilirsiniz.";
    /// <summary>
    /// The format strings from here on take their values by position, so callers must supply as
    /// many arguments as there are placeholders. For example, string.Format(KalanBicimi, "00:12")
    /// gives "kalan 00:12".
    /// </summary>
    public const string KalanBicimi = "kalan {0}";
    /// <summary>
    /// Takes two values, so formatting it with "a" and "b" gives "a → b".
    /// </summary>
    public const string AktarimBaslikBicimi = "{0} → {1}";
    public const string GonderYonu = "Müşteriye gönderiliyor";
    public const string AlYonu = "Müşteriden alınıyor";
    public const string GostergeBaslik = "ZalraRix · Destek bağlantısı";
    public const string GostergeBaslikBicimi = "ValroZa · {0} şu anda bilgisayarınıza bağlı.";
    public const string Sure = "Süre";
    public const string DosyaIzni = "Dosya aktarımına izin";
    public const string DosyaIzniAciklama = "Kapatırsanız dosya gönderilip alınamaz";
    public const string PanoPaylas = "Panoyu paylaş";
    public const string BaglantiyiHemenKes = "Bağlantıyı hemen kes";
    public const string KapatilamazIpucu = "Bağlantı sürerken bu pencere kapatılamaz. Bağlantıyı kesmek için kırmızı düğmeyi kullanın.";
    public const string BaglantiSonlandi = "Bağlantı sonlandı.";
    public const string IzinPencereBaslik = "ZalraRix · Bağlantı isteği";
    /// <summary>
    /// The single {0} slot takes a name, and a missing argument makes string.Format throw a
    /// FormatException.
    /// </summary>
    public const string IzinBaslikBicimi = "ValroZa · {0} bilgisayarınıza bağlanmak istiyor";
    public const string IzinAciklama = "İzin verirseniz ekranınızı görebilir ve bilgisayarı kullanabilir. Tanımıyorsanız Reddet'i seçin.";
    public const string IzinVer = "İzin ver";
    public const string Reddet = "Reddet";
    /// <summary>
    /// Takes a number of seconds. With the prompt's default of 30 it reads "30 sn içinde yanıt
    /// verilmezse istek reddedilir".
    /// </summary>
    public const string IzinKalanBicimi = "{0} sn içinde yanıt verilmezse istek reddedilir";
    public const string IzinKodEtiketi = "Teknisyen bu kodu girmelidir";
    /// <summary>
    /// States that the code is valid for two minutes and works once. KodGirisAciklama repeats the
    /// two-minute limit, so the two texts must change together.
    /// </summary>
    public const string IzinKodUyarisi = "Kodu yalnız bağlanan teknisyenle, telefonla ya da yüz yüze paylaşın. Kod 2 dakika geçerlidir ve bir kez kullanılır.";
    /// <summary>
    /// Describes the guard set up in BaglantiIzniPenceresi, where GirisKorumasi.Koru is given a
    /// predicate that matches IzinDugme.
    /// </summary>
    public const string IzinFizikselUyari = "Bu düğme yalnız fiziksel fare/klavye ile çalışır; uzaktan tıklama kabul edilmez.";
    public const string KodGirisPencereBaslik = "ZalraRix · Oturum kodu";
    public const string KodGirisBaslik = "Müşterinin ekranındaki oturum kodunu girin";
    public const string KodGirisAciklama = "Müşteri bilgisayarında bağlantı izni penceresinde gösterilen rakamlar. Kod 2 dakika geçerlidir.";
    /// <summary>
    /// Takes the current attempt and the allowed maximum, so 2 and 3 give "Deneme 2 / 3".
    /// </summary>
    public const string KodDenemeBicimi = "Deneme {0} / {1}";
    /// <summary>
    /// OturumKoduGirisPenceresi.KodIste falls back to this text on any attempt after the first when
    /// no error text is given.
    /// </summary>
    public const string KodYanlis = "Kod yanlış. Müşterinin ekranındaki kodu yeniden kontrol edin.";
    public const string Baglan = "Bağlan";
}
