namespace ZalraRix.Motor.Sifreleme;

/// <param name="Deneme">Bu pazarlıktaki deneme numarası; ilki 1'dir.</param>
/// <param name="OturumKoduMu">True ise host parola yerine oturum kodu istiyor.</param>
public sealed record DogrulamaIstegi(int Deneme, bool OturumKoduMu);

/// <summary>
/// Görüntüleyici tarafı doğrulama seçenekleri: girdiyi isteyen geri çağrı ve
/// doğrulama istemeyen hostun kabul edilip edilmeyeceği.
/// </summary>
public sealed record DogrulamaSecenekleri(
    Func<DogrulamaIstegi, Task<string?>> Iste,
    bool KodsuzKabul = false);
