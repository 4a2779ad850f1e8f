namespace ZalraRix.Motor.Ekran
{
    /// <summary>
    /// Yakala fills the given image for the chosen screen, waiting up to bekleMs milliseconds.
    /// </summary>
    public interface IEkranKaynagi : System.IDisposable { string Ad { get; } System.Collections.Generic.IReadOnlyList<EkranBilgisiOgesi> Ekranlar(); bool Yakala(int ekranNo, Goruntu hedef, int bekleMs = 100); }
}
