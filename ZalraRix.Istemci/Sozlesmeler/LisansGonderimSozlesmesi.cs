namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>Lisans hesabına bağlı bir cihazın bilgisi.</summary>
public sealed record LisansCihazi(string Id, string MakineAdi, bool Cevrimici, DateTime? SonGorulme);

/// <summary>Lisans bağlantı ID'si ve parolası; metin gösteriminde parola gizlenir.</summary>
public sealed record LisansBaglantiBilgisi(string Id, string Parola)
{
    /// <summary>
    /// Replaces the default record text, which would list Parola, so the password never shows up in
    /// text.
    /// </summary>
    public override string ToString() => $"LisansBaglantiBilgisi {{ Id = {Id}, Parola = *** }}";
}
