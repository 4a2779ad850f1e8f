using System.Runtime.InteropServices;
using ZalraRix.Motor.Ekran;

namespace ZalraRix.Motor.Giris;

/// <summary>
/// Windows <c>SendInput</c> ile uzaktan gelen fare ve klavye olaylarını uygular. Fare
/// koordinatları seçili ekranın pikselleridir; sanal masaüstüne göre mutlak konuma çevrilir.
/// </summary>
public sealed class SendInputGirisUygulayici : IGirisUygulayici
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x0001, MouseAbsolute = 0x8000, MouseVirtualDesk = 0x4000;
    private const uint MouseWheel = 0x0800, MouseHWheel = 0x1000;
    private const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyUnicode = 0x0004;
    private const int SmXVirtual = 76, SmYVirtual = 77, SmCxVirtual = 78, SmCyVirtual = 79;
    private const ushort VkTab = 0x09, VkControl = 0x11, VkMenu = 0x12, VkEscape = 0x1B, VkF4 = 0x73;

    /// <summary>
    /// These layouts must match the native INPUT structure. The union starts at offset 0 and takes
    /// the size of the larger mouse part, so Marshal.SizeOf&lt;Input&gt;() is the size SendInput
    /// expects. nint keeps the 64-bit layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mi; [FieldOffset(0)] public KeybdInput Ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion U; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool LockWorkStation();
    [DllImport("sas.dll")] private static extern void SendSAS(bool asUser);

    /// <summary>Ekran içi pikseli masaüstü konumuna çevirir; bilinmeyen ekran numarası ilk ekranı alır.</summary>
    internal static (int X, int Y) MasaustuNoktasi(FareOlayi o, IReadOnlyList<EkranBilgisiOgesi> ekranlar)
    {
        // An unknown screen number falls back to the first screen. With an empty list the point is
        // used unchanged.
        var e = ekranlar.FirstOrDefault(x => x.No == o.EkranNo) ?? ekranlar.FirstOrDefault();
        return e is null ? (o.X, o.Y) : (e.X + o.X, e.Y + o.Y);
    }

    private static void Gonder(params Input[] girdiler) =>
        SendInput((uint)girdiler.Length, girdiler, Marshal.SizeOf<Input>());

    private static Input Fare(int dx, int dy, uint veri, uint bayrak) =>
        new() { Type = InputMouse, U = new InputUnion { Mi = new MouseInput { Dx = dx, Dy = dy, MouseData = veri, Flags = bayrak } } };

    private static Input Tus(ushort vk, ushort tarama, uint bayrak) =>
        new() { Type = InputKeyboard, U = new InputUnion { Ki = new KeybdInput { Vk = vk, Scan = tarama, Flags = bayrak } } };

    public void Uygula(FareOlayi o, IReadOnlyList<EkranBilgisiOgesi> ekranlar)
    {
        var (x, y) = MasaustuNoktasi(o, ekranlar);
        int vx = GetSystemMetrics(SmXVirtual), vy = GetSystemMetrics(SmYVirtual);
        // Subtracting 1 maps the last pixel to 65535, and Max(1, …) avoids a division by zero. For
        // example, with a virtual width of 1920, vg is 1919, so x 1919 gives 65535 and x 960 gives
        // 32784. The multiplication is done in long because 40000 × 65535 already exceeds int.
        int vg = Math.Max(1, GetSystemMetrics(SmCxVirtual) - 1), vh = Math.Max(1, GetSystemMetrics(SmCyVirtual) - 1);
        // Mutlak koordinatlar sanal masaüstü boyunca 0..65535 aralığına ölçeklenir.
        int nx = (int)((x - vx) * 65535L / vg), ny = (int)((y - vy) * 65535L / vh);
        // The move is sent ahead of every action, so buttons and the wheel act at the new
        // position.
        var konum = Fare(nx, ny, 0, MouseMove | MouseAbsolute | MouseVirtualDesk);
        switch (o.Eylem)
        {
            case FareEylemi.Hareket:
                Gonder(konum);
                break;
            case FareEylemi.Basma:
            case FareEylemi.Birakma:
                var (bayrak, veri) = DugmeBayragi(o.Dugme, o.Eylem == FareEylemi.Basma);
                // An unknown button only moves the pointer.
                if (bayrak == 0) Gonder(konum);
                else Gonder(konum, Fare(nx, ny, veri, bayrak | MouseAbsolute | MouseVirtualDesk));
                break;
            case FareEylemi.Tekerlek:
                // The unchecked cast keeps a negative delta's bits in mouseData, so -120 scrolls
                // the other way. Without the move flag, dx and dy are ignored here.
                Gonder(konum, Fare(nx, ny, unchecked((uint)o.Tekerlek), MouseWheel));
                break;
            case FareEylemi.YatayTekerlek:
                Gonder(konum, Fare(nx, ny, unchecked((uint)o.Tekerlek), MouseHWheel));
                break;
        }
    }

    /// <summary>Düğmenin SendInput bayrağı (aşağı/yukarı) ve X düğmeleri için mouseData.</summary>
    private static (uint Bayrak, uint Veri) DugmeBayragi(FareDugmesi d, bool basma) => d switch
    {
        FareDugmesi.Sol => (basma ? 0x0002u : 0x0004u, 0),
        FareDugmesi.Sag => (basma ? 0x0008u : 0x0010u, 0),
        FareDugmesi.Orta => (basma ? 0x0020u : 0x0040u, 0),
        FareDugmesi.X1 => (basma ? 0x0080u : 0x0100u, 1),
        FareDugmesi.X2 => (basma ? 0x0080u : 0x0100u, 2),
        _ => (0, 0),
    };

    public void Uygula(KlavyeOlayi o)
    {
        if (o.Eylem == KlavyeEylemi.Karakter)
        {
            // A character goes out as a Unicode down/up pair with virtual key 0, so it arrives
            // whatever the host's keyboard layout. Modifiers are not applied to it.
            Gonder(Tus(0, o.Karakter, KeyUnicode), Tus(0, o.Karakter, KeyUnicode | KeyUp));
            return;
        }
        // Other events send a single key transition. A down is released only when its own release
        // event arrives.
        var bayrak = (o.Genisletilmis ? KeyExtended : 0) | (o.Eylem == KlavyeEylemi.Birakma ? KeyUp : 0);
        Gonder(Tus((ushort)o.SanalTus, 0, bayrak));
    }

    public void OzelTusUygula(OzelTus tus)
    {
        switch (tus)
        {
            // Ctrl+Alt+Del cannot be produced with SendInput, so it goes through SendSAS.
            case OzelTus.CtrlAltDel: SendSAS(false); break;
            case OzelTus.WinL: LockWorkStation(); break;
            case OzelTus.AltTab: Kombinasyon(VkMenu, VkTab); break;
            case OzelTus.CtrlEsc: Kombinasyon(VkControl, VkEscape); break;
            case OzelTus.AltF4: Kombinasyon(VkMenu, VkF4); break;
        }
    }

    /// <summary>
    /// Keys are pressed modifier first and released in reverse order, so the modifier is held for
    /// the whole combination.
    /// </summary>
    private static void Kombinasyon(ushort mod, ushort tus) =>
        Gonder(Tus(mod, 0, 0), Tus(tus, 0, 0), Tus(tus, 0, KeyUp), Tus(mod, 0, KeyUp));
}

/// <summary>
/// Bir noktanın altındaki ya da odaktaki pencerenin korunup korunmadığını söyler. Korunan
/// pencereler: istenirse bu sürecin pencereleri (izin penceresi, bağlantı göstergesi) ve
/// <c>ekPencereler</c>'in verdiği tutamaçlar.
/// </summary>
public sealed class WindowsPencereKorumasi : IPencereKorumasi
{
    private const uint GaRoot = 2;
    [StructLayout(LayoutKind.Sequential)] private struct Nokta { public int X, Y; }
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Nokta p);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint h, uint bayrak);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    private readonly Func<IReadOnlyCollection<nint>>? _ekPencereler;
    private readonly bool _kendiSureci;

    public WindowsPencereKorumasi(Func<IReadOnlyCollection<nint>>? ekPencereler, bool kendiSureci)
    {
        _ekPencereler = ekPencereler;
        _kendiSureci = kendiSureci;
    }

    /// <summary>
    /// GA_ROOT resolves a point over a child control to its top-level window. That is the handle
    /// the process check and the extra list are compared against.
    /// </summary>
    public bool NoktaKorunuyor(int x, int y) => Korunuyor(GetAncestor(WindowFromPoint(new Nokta { X = x, Y = y }), GaRoot));

    public bool OdakKorunuyor() => Korunuyor(GetForegroundWindow());

    private bool Korunuyor(nint h)
    {
        // No window means nothing to protect.
        if (h == 0) return false;
        // A handle that is no longer valid yields 0 here and falls through to the extra list.
        if (_kendiSureci && GetWindowThreadProcessId(h, out var pid) != 0 && pid == (uint)Environment.ProcessId) return true;
        // The list is fetched on every check, so it can change between events. A null factory
        // protects no extra windows.
        return _ekPencereler?.Invoke().Contains(h) == true;
    }
}

/// <summary>
/// Korunan pencerelere giden girişi düşürür: korunan noktadaki fare olayları ve korunan pencere
/// odaktayken tuşlar. Gerisini asıl uygulayıcıya geçirir.
/// </summary>
public sealed class KorumaliGirisUygulayici : IGirisUygulayici
{
    private readonly IGirisUygulayici _ic;
    private readonly IPencereKorumasi _koruma;
    /// <summary>
    /// Incremented with Interlocked so that Engellenen can be read from another thread.
    /// </summary>
    private long _engellenen;

    public KorumaliGirisUygulayici(IGirisUygulayici ic, IPencereKorumasi koruma)
    {
        _ic = ic;
        _koruma = koruma;
    }

    /// <summary>Düşürülen olay sayısı.</summary>
    public long Engellenen => Interlocked.Read(ref _engellenen);

    public void Uygula(FareOlayi o, IReadOnlyList<EkranBilgisiOgesi> ekranlar)
    {
        // This uses the same screen-to-desktop mapping as SendInputGirisUygulayici, so the checked
        // point is exactly where the click would land.
        var (x, y) = SendInputGirisUygulayici.MasaustuNoktasi(o, ekranlar);
        if (_koruma.NoktaKorunuyor(x, y)) Interlocked.Increment(ref _engellenen);
        else _ic.Uygula(o, ekranlar);
    }

    public void Uygula(KlavyeOlayi o)
    {
        // Keys are checked against focus, not the pointer. Release events are dropped too while a
        // protected window has focus.
        if (_koruma.OdakKorunuyor()) Interlocked.Increment(ref _engellenen);
        else _ic.Uygula(o);
    }

    public void OzelTusUygula(OzelTus tus)
    {
        if (_koruma.OdakKorunuyor()) Interlocked.Increment(ref _engellenen);
        else _ic.OzelTusUygula(tus);
    }
}
