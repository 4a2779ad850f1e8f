namespace ZalraRix.Motor.Tasima;

/// <summary>Lisans sahibinin buluta kayıtlı bir cihazı.</summary>
public sealed record LisansCihaziYaniti(string? Id, string MakineAdi, bool Cevrimici, DateTime? SonGorulme,
    bool ParolaVar);

/// <summary>Lisans sahibinin kendi cihazlarından birine bağlanmak için gereken kimlik ve parola.</summary>
public sealed record LisansBaglantiYaniti(string Id, string Parola)
{
    /// <summary>
    /// Overrides the record's generated ToString so the password is masked as *** and only Id
    /// appears in logs or debug output.
    /// </summary>
    public override string ToString() => $"LisansBaglantiYaniti {{ Id = {Id}, Parola = *** }}";
}
