/*
 * Byte code for each protocol frame, grouped by high nibble: 0x1x screen, 0x2x input, 0x3x
 * clipboard, 0x4x file transfer, 0x5x chat, then ping and disconnect. Handshake and authentication
 * use 1 and 2.
 */
namespace ZalraRix.Motor.Protokol
{
    public enum CerceveTipi : byte
    {
        ElSikisma = 1, Dogrulama = 2,
        EkranCercevesi = 0x10, EkranBilgisi = 0x11, AkisKomutu = 0x12,
        Fare = 0x20, Klavye = 0x21, OzelTus = 0x22,
        Pano = 0x30,
        DosyaListeIste = 0x40, DosyaListe = 0x41, DosyaBaslat = 0x42, DosyaParca = 0x43, DosyaBitir = 0x44, DosyaIptal = 0x45, DosyaSonuc = 0x46, DosyaHazir = 0x47, DosyaParcaOnay = 0x48, DosyaAlIste = 0x49,
        Sohbet = 0x50,
        Ping = 0x60, Kes = 0x70,
    }
}
