using System.Windows;
using System.Windows.Interop;

namespace ZalraRix.Oturum;

/// Registry of this process's window handles. Each window registers itself
/// once its handle exists and is removed again when it closes.
public static class KorunanPencereKaydi
{
    private static readonly HashSet<nint> _tutamaclar = [];
    private static readonly object _kilit = new();

    public static IReadOnlyCollection<nint> Pencereler
    {
        get { lock (_kilit) return _tutamaclar.ToArray(); }
    }

    public static void Kaydet(Window w)
    {
        nint tutamac = 0;
        void TutamaciEkle()
        {
            // The handle is kept in a captured variable so that Closed removes the same value that
            // was added.
            tutamac = new WindowInteropHelper(w).Handle;
            if (tutamac != 0) lock (_kilit) _tutamaclar.Add(tutamac);
        }
        // Before SourceInitialized the handle is 0, so registration waits for that event in that
        // case.
        if (new WindowInteropHelper(w).Handle != 0) TutamaciEkle();
        else w.SourceInitialized += (_, _) => TutamaciEkle();

        // If the handle was never created this removes 0, which was never added, so nothing
        // changes.
        w.Closed += (_, _) => { lock (_kilit) _tutamaclar.Remove(tutamac); };
    }
}
