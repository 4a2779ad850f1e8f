namespace ZalraRix.Ortak;

/// <summary>
/// İstemcinin kalıcı kimliği: cihaz Id'si, cihaz anahtarı ve bağlı olduğu sunucu.
/// </summary>
public sealed record CihazKimligi(string Id, string CihazAnahtari, string Sunucu);
