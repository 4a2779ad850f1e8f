namespace ZalraRix.Istemci.Sozlesmeler;

/// <summary>İstemcideki paylaşılan 9 haneli ID ve geçici parola.</summary>
public sealed record BeklemeBilgisi(string Id, string GeciciParola);
