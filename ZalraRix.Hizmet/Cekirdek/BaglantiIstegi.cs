namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>Gözetimsiz bağlantı isteğinin özeti.</summary>
public sealed record BaglantiIstegi(string OturumId, string Teknisyen, string Firma, bool KalicParolaDogrulandi);
