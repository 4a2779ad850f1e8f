namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Komut satırından çözülen istek türü.</summary>
public enum KomutTuru { Calistir, Gecersiz, Yardim, Kur, Kaldir, Baslat, Durdur, SasDurum }

/// <summary>Bağlantı kararının sonucu.</summary>
public enum KararSonucu { Kabul, Reddet }

/// <summary>Yardımcının hangi belirteçle çalıştığı: oturum kullanıcısı ya da kısıtlı SYSTEM.</summary>
public enum YardimciKipi { KullaniciOturumu, Sistem }

/// <summary>Konsol oturumunun durumu.</summary>
public enum OturumDurumu { Etkin, Kilitli, GirisEkrani }
