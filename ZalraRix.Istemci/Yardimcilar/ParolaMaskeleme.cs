/*
 * Returns one dot per character; null gives an empty string.
 */
namespace ZalraRix.Istemci.Yardimcilar;

/// <summary>Parola görünürlük maskesi.</summary>
public static class ParolaMaskeleme
{
    public const char Nokta = '•';

    public static string Maskele(string parola) => new(Nokta, parola?.Length ?? 0);
}
