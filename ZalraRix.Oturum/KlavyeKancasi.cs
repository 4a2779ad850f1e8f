/*
 * Installs a global low-level keyboard hook that, while the etkin callback returns true, checks
 * each key with TusCevirici.YerelKisayolMu. Keys it flags are forwarded through the gonder
 * callback as TusOlayi and kept from the local system. Every other key goes on to the next hook
 * unchanged. Dispose removes the hook.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalraRix.Oturum;

/// Low-level keyboard hook. While active, local shortcuts are swallowed and
/// handed on as key events for the remote side.
internal sealed class KlavyeKancasi : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int LLKHF_ALTDOWN = 0x20;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;

    private readonly KancaIslevi _islev;
    private readonly Func<bool> _etkin;
    private readonly Func<bool> _altTabUzaga;
    private readonly Action<TusOlayi> _gonder;
    private nint _kanca;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, KancaIslevi fn, nint mod, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint h);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint h, int kod, nint w, nint l);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string ad);

    public KlavyeKancasi(Func<bool> etkin, Func<bool> altTabUzaga,
        Action<TusOlayi> gonder)
    {
        _etkin = etkin;
        _altTabUzaga = altTabUzaga;
        _gonder = gonder;
        // The delegate is held in a field so the garbage collector cannot free it while native
        // code still calls it.
        _islev = Cagri;
        using var p = Process.GetCurrentProcess();
        using var m = p.MainModule!;
        // Thread 0 makes the hook global; if installation fails the handle stays 0 and Dispose
        // skips the unhook.
        _kanca = SetWindowsHookEx(WH_KEYBOARD_LL, _islev, GetModuleHandle(m.ModuleName), 0);
    }

    private nint Cagri(int kod, nint wParam, nint lParam)
    {
        if (kod >= 0 && _etkin())
        {
            var s = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            bool down = wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
            // Alt counts as pressed if either the event flag or the live key state says so; Ctrl
            // comes only from the live state.
            bool altBasili = (s.flags & LLKHF_ALTDOWN) != 0
                || (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
            bool ctrlGercek = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            if (TusCevirici.YerelKisayolMu(s.vkCode, altBasili, ctrlGercek,
                    _altTabUzaga(), out _))
            {
                var mod = (altBasili ? Modifiye.Alt : 0)
                    | (ctrlGercek ? Modifiye.Ctrl : 0);
                // Bit 0 of flags is the extended-key flag; key releases are forwarded too, with
                // down false.
                _gonder(new TusOlayi(s.vkCode, (s.flags & 1) != 0, down, mod));
                // A nonzero return swallows the key, so neither later hooks nor the focused window
                // receive it.
                return 1;
            }
        }
        return CallNextHookEx(_kanca, kod, wParam, lParam);
    }

    public void Dispose()
    {
        if (_kanca != 0) { UnhookWindowsHookEx(_kanca); _kanca = 0; }
    }

    private struct KBDLLHOOKSTRUCT
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public nint extra;
    }

    private delegate nint KancaIslevi(int kod, nint wParam, nint lParam);
}
