namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Etkin oturumun kimliği, durumu ve (varsa) oturum sahibinin SID'i.</summary>
public sealed record OturumBilgisi(int OturumId, OturumDurumu Durum, string? KullaniciSid);
