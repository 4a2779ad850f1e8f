/*
 * Lists the attached monitors. It collects each monitor's bounds, device name and primary flag
 * from a synchronous enumeration callback. Then it sorts the list with the primary monitor first,
 * then by X and Y, and rewrites each entry's number and display name to match its position.
 */
namespace ZalraRix.Motor.Ekran;

using System.Runtime.InteropServices;

/// <summary>
/// Windows'ta bağlı monitörleri sıralar.
/// </summary>
internal static class Monitorler
{
    private delegate bool MonitorEnumProc(IntPtr hMon, IntPtr hdc, ref Rect r, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int L, T, R, B; }

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc cb, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern bool GetMonitorInfo(IntPtr h, ref MonitorInfoEx mi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor, Work;
        public int Flags;       // MONITORINFOF_PRIMARY = 1
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    public static List<(EkranBilgisiOgesi Ekran, string Aygit)> Listele()
    {
        var l = new List<(EkranBilgisiOgesi Ekran, string Aygit)>();
        // The callback runs during this call, so the list it fills is complete when
        // EnumDisplayMonitors returns.
        EnumDisplayMonitors(0, 0, (IntPtr h, IntPtr dc, ref Rect r, IntPtr d) =>
        {
            var mi = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(h, ref mi))
            {
                // Width and height are derived from the right/left and bottom/top edges; No is set
                // later by the renumbering.
                l.Add((new EkranBilgisiOgesi(0, mi.Device,
                    mi.Monitor.L, mi.Monitor.T,
                    mi.Monitor.R - mi.Monitor.L, mi.Monitor.B - mi.Monitor.T,
                    (mi.Flags & 1) != 0), mi.Device));
            }
            // Returning true continues the enumeration to the next monitor.
            return true;
        }, 0);

        // Birincil ekran her zaman Ekran 1; sonra soldan sağa, yukarıdan aşağı sıra.
        l = l.OrderByDescending(x => x.Ekran.Birincil)
             .ThenBy(x => x.Ekran.X).ThenBy(x => x.Ekran.Y).ToList();
        // No is zero-based but the name is one-based: with the primary at x=0 and another monitor
        // at x=−1920, they become "Ekran 1 (ana)" and "Ekran 2".
        for (int i = 0; i < l.Count; i++)
            l[i] = (l[i].Ekran with { No = i, Ad = $"Ekran {i + 1}" + (l[i].Ekran.Birincil ? " (ana)" : "") }, l[i].Aygit);
        return l;
    }
}
