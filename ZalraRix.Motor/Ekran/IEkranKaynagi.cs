/*
 * Frame source contract: lists the displays and fills a Goruntu for one display per call.
 */
namespace ZalraRix.Motor.Ekran;

public interface IEkranKaynagi : IDisposable
{
    string Ad { get; }
    IReadOnlyList<EkranBilgisiOgesi> Ekranlar();
    bool Yakala(int ekranNo, Goruntu hedef, int bekleMs = 100);
}
