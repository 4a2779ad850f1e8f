using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalraRix.Oturum;

/// Records whether the last mouse press or key press was physical. Global
/// low-level hooks tell injected input (SendInput) apart by its flags. The
/// hooks only observe and always pass the event on to the next hook.
public static class FizikselGirisKaydi
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_XBUTTONDOWN = 0x020B;
    private const uint LLMHF_INJECTED = 1u;
    private const int LLKHF_INJECTED = 16;

    /// <summary>
    /// The 1000 passed with the millisecond tick source is handed to the checker; its use is
    /// decided inside FizikselGirisDenetcisi.
    /// </summary>
    public static FizikselGirisDenetcisi Denetci { get; } =
        new(() => Environment.TickCount64, 1000);

    /// <summary>
    /// The delegates are held in static fields so the garbage collector cannot free them while
    /// native code still calls them.
    /// </summary>
    private static readonly KancaIslevi _fareIslev = FareCagri;
    private static readonly KancaIslevi _klavyeIslev = KlavyeCagri;
    private static nint _fare;
    private static nint _klavye;
    private static int _abone;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, KancaIslevi fn, nint mod, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint h);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint h, int kod, nint w, nint l);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string ad);

    public static bool SonGirisFizikselMi => Denetci.SonGirisFizikselMi();

    /// First subscriber installs the global low-level hooks, the last one
    /// removes them.
    public static IDisposable Abone()
    {
        // The counter is not locked, so Abone and Dispose are expected on one thread, the UI
        // thread whose message loop drives the hooks.
        if (_abone++ == 0)
        {
            try
            {
                using var p = Process.GetCurrentProcess();
                using var m = p.MainModule!;
                // Low-level hooks with thread 0 are global and need a module handle, so the main
                // module's handle is passed.
                var mod = GetModuleHandle(m.ModuleName);
                _fare = SetWindowsHookEx(WH_MOUSE_LL, _fareIslev, mod, 0);
                _klavye = SetWindowsHookEx(WH_KEYBOARD_LL, _klavyeIslev, mod, 0);
            }
            catch
            {
                // hooks are best effort
            }
        }
        return new Abonelik();
    }

    private sealed class Abonelik : IDisposable
    {
        private bool _bitti;

        public void Dispose()
        {
            if (_bitti) return;
            _bitti = true;
            // Each subscription counts down only once; the hooks are removed only when the count
            // reaches 0.
            if (--_abone > 0) return;
            if (_fare != 0)
            {
                UnhookWindowsHookEx(_fare);
                _fare = 0;
            }
            if (_klavye != 0)
            {
                UnhookWindowsHookEx(_klavye);
                _klavye = 0;
            }
        }
    }

    private static nint FareCagri(int kod, nint w, nint l)
    {
            try
            {
                // Only presses are recorded; moves, wheel and button releases leave the last
                // recorded state unchanged.
                if (kod >= 0 && w is WM_LBUTTONDOWN or WM_RBUTTONDOWN
                    or WM_MBUTTONDOWN or WM_XBUTTONDOWN)
                {
                    var st = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(l);
                    // LLMHF_INJECTED is bit 0 of the mouse flags; any injected press marks the
                    // last input as not physical.
                    Denetci.BasmaKaydet((st.flags & LLMHF_INJECTED) != 0);
                }
            }
            catch
            {
                // hook chain must never be interrupted
            }
            // The call is passed on even after an exception so that other hooks and the system
            // still receive the event.
            return CallNextHookEx(_fare, kod, w, l);
        }

    private static nint KlavyeCagri(int kod, nint w, nint l)
    {
            try
            {
                if (kod >= 0 && w is WM_KEYDOWN or WM_SYSKEYDOWN)
                {
                    var st = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(l);
                    // LLKHF_INJECTED is bit 4 of the keyboard flags.
                    Denetci.BasmaKaydet((st.flags & LLKHF_INJECTED) != 0);
                }
            }
            catch
            {
                // hook chain must never be interrupted
            }
            return CallNextHookEx(_klavye, kod, w, l);
        }

    private delegate nint KancaIslevi(int kod, nint w, nint l);

    private struct KBDLLHOOKSTRUCT
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public nint extra;
    }

    private struct MSLLHOOKSTRUCT
    {
        public int x;
        public int y;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint extra;
    }
}

/// <summary>
/// Son basmanın fiziksel olup olmadığını ve zamanını tutar; son basma enjekte değilse ve
/// sureMs içinde olduysa giriş fiziksel sayılır. Saat dışarıdan verilir.
/// </summary>
public sealed class FizikselGirisDenetcisi(Func<long> saatMs, int sureMs)
{
    private long _zaman;
    private bool _fiziksel;

    public void BasmaKaydet(bool enjekte)
    {
        _zaman = saatMs();
        _fiziksel = !enjekte;
    }

    /// <summary>
    /// False until a press is recorded, so without working hooks the guarded controls stay shut.
    /// </summary>
    public bool SonGirisFizikselMi() => _fiziksel && saatMs() - _zaman <= sureMs;
}
