/*
 * Defines four group kinds: Yetkililer, Firma, CalismaArkadaslari and Musteriler.
 */
namespace ZalraRix.Istemci.Sozlesmeler;
public enum GrupTuru { Yetkililer, Firma, CalismaArkadaslari, Musteriler }
