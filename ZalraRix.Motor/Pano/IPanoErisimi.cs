/*
 * Abstracts clipboard access: reading and writing text, reading a file list, and a long sequence
 * value Sira.
 */
namespace ZalraRix.Motor.Pano
{
    public interface IPanoErisimi
    {
        long Sira { get; }
        string? MetniOku();
        void MetniYaz(string metin);
        string[]? DosyaListesiOku();
    }
}
