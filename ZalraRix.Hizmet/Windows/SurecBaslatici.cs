/*
 * Starts the helper executable inside a given Windows session under one of two tokens, and lets
 * callers stop it or ask by process id whether it still runs. Baslat checks the helper and obtains
 * a source token, either the session user's or the service process's own. It duplicates that into
 * a primary token, and in system mode moves it to the target session and strips its privileges.
 * The token and pipe name travel in the new process's environment block, and every handle and
 * buffer opened along the way is released in finally blocks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Yardımcı sürecini kullanıcı oturumunda başlatır.
/// <see cref="YardimciKipi.KullaniciOturumu"/>: oturumun kullanıcı belirteci (kullanıcı hakları).
/// <see cref="YardimciKipi.Sistem"/>: hedef oturuma taşınmış, ayrıcalıkları kısılmış SYSTEM belirteci, winlogon masaüstünde —
/// Ctrl+Alt+Del girişi için.
/// </summary>
public sealed class SurecBaslatici : ISurecBaslatici
{
    private readonly string _yardimciYolu;
    private readonly IYardimciDenetcisi _denetci;

    public SurecBaslatici(string yardimciYolu, IYardimciDenetcisi denetci)
    {
        _yardimciYolu = yardimciYolu;
        _denetci = denetci;
    }

    public const string BelirtecOrtamAdi = "ZALRARIX_BELIRTEC";
    public const string BoruOrtamAdi = "ZALRARIX_BORU";

    /// <summary>
    /// Belirteci ve oturum boru adını yardımcıya komut satırı yerine <b>ortam değişkenleriyle</b> geçirir
    /// (<see cref="BelirtecOrtamAdi"/>, <see cref="BoruOrtamAdi"/>).
    /// </summary>
    public int Baslat(int oturumId, YardimciKipi kip, string boruAdi, string belirtec)
    {
        // The check runs before any token is opened, so an exception from it leaves nothing to
        // release.
        _denetci.Denetle(_yardimciYolu);
        if (!File.Exists(_yardimciYolu))
            throw new FileNotFoundException("Yardımcı bulunamadı.", _yardimciYolu);

        // Handles start at zero so the outer finally closes only those actually obtained.
        var kaynakBelirtec = IntPtr.Zero;
        var birincilBelirtec = IntPtr.Zero;
        var ortam = IntPtr.Zero;
        try
        {
            if (kip == YardimciKipi.KullaniciOturumu)
            {
                if (!Native.WTSQueryUserToken((uint)oturumId, out kaynakBelirtec))
                    throw new Win32Exception();
            }
            else
            {
                if (!Native.OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle,
                        10u /* TOKEN_DUPLICATE | TOKEN_QUERY */, out kaynakBelirtec))
                    throw new Win32Exception();
            }

            // CreateProcessAsUserW needs a primary token, so the source token from either mode is
            // duplicated as TokenPrimary with full access.
            if (!Native.DuplicateTokenEx(kaynakBelirtec, 0xF01FFu /* TOKEN_ALL_ACCESS */, IntPtr.Zero,
                    2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out birincilBelirtec))
                throw new Win32Exception();

            if (kip == YardimciKipi.Sistem)
            {
                // Sistem belirtecine hedef oturum kimliğini ver, sonra ayrıcalıklarını kıs.
                uint oturum = (uint)oturumId;
                if (!Native.SetTokenInformation(birincilBelirtec, 12 /* TokenSessionId */, ref oturum, sizeof(uint)))
                    throw new Win32Exception();
                if (!Native.CreateRestrictedToken(birincilBelirtec, 1u /* DISABLE_MAX_PRIVILEGE */, 0,
                        IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out var daralmis))
                    throw new Win32Exception();
                // The unrestricted token is closed at once and the variable is replaced, so the
                // outer finally closes the restricted one.
                Native.CloseHandle(birincilBelirtec);
                birincilBelirtec = daralmis;
            }

            // Belirteç ve boru adı, belirtecin ortam bloğuna eklenerek geçirilir.
            if (!Native.CreateEnvironmentBlock(out ortam, birincilBelirtec, false))
                throw new Win32Exception();
            // The token's own environment is kept, and the two variables are appended after it.
            var env = EnvBloguEkle(ortam, (BelirtecOrtamAdi, belirtec), (BoruOrtamAdi, boruAdi));
            var ortamPtr = Marshal.StringToHGlobalUni(env);
            try
            {
                var bilgi = new Native.STARTUPINFO
                {
                    cb = Marshal.SizeOf<Native.STARTUPINFO>(),
                    // Sistem kipinde winlogon masaüstü.
                    lpDesktop = kip == YardimciKipi.Sistem ? @"winsta0\winlogon" : @"winsta0\default",
                };
                var satir = $"\"{_yardimciYolu}\" --hizmet-yardimci --kip={(kip == YardimciKipi.Sistem ? "sistem" : "kullanici")}";
                // The Unicode flag matches the UTF-16 block built by EnvBloguEkle; the working
                // directory is the helper's folder.
                if (!Native.CreateProcessAsUserW(birincilBelirtec, null, satir, IntPtr.Zero, IntPtr.Zero, false,
                        0x08000400u /* CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT */,
                        ortamPtr, Path.GetDirectoryName(_yardimciYolu), ref bilgi, out var surec))
                    throw new Win32Exception();
                // Both handles are closed at once; callers track the process only by the returned
                // id.
                Native.CloseHandle(surec.hThread);
                Native.CloseHandle(surec.hProcess);
                return surec.dwProcessId;
            }
            finally { Marshal.FreeHGlobal(ortamPtr); }
        }
        finally
        {
            if (ortam != IntPtr.Zero) Native.DestroyEnvironmentBlock(ortam);
            if (birincilBelirtec != IntPtr.Zero) Native.CloseHandle(birincilBelirtec);
            if (kaynakBelirtec != IntPtr.Zero) Native.CloseHandle(kaynakBelirtec);
        }
    }

    /// <summary>Taban ortamın sonuna ek değişkenleri yazar; CreateProcessAsUserW'nin beklediği UTF-16 düzeni.</summary>
    private static string EnvBloguEkle(IntPtr env, params (string Ad, string Deger)[] ek)
    {
        // Walks the null-separated UTF-16 entries of the source block, where an empty string marks
        // the end. Offsets are in bytes, so each entry advances by its length plus its terminator,
        // times two: "A=1" moves o from 0 to 8.
        var liste = new System.Text.StringBuilder();
        int o = 0;
        while (true)
        {
            var kayit = Marshal.PtrToStringUni(env + o) ?? "";
            if (kayit.Length == 0) break;
            liste.Append(kayit).Append('\0');
            o += (kayit.Length + 1) * 2;
        }
        foreach (var (ad, deger) in ek)
            liste.Append(ad).Append('=').Append(deger).Append('\0');
        // A final empty entry closes the block with the double null that environment blocks end
        // with.
        liste.Append('\0');
        return liste.ToString();
    }

    public void Durdur(int surecId)
    {
        try
        {
            using var surec = System.Diagnostics.Process.GetProcessById(surecId);
            // entireProcessTree also ends any child processes the helper started.
            if (!surec.HasExited) surec.Kill(entireProcessTree: true);
        }
        catch (ArgumentException) { /* Zaten bitmiş. */ }
    }

    public bool CalisiyorMu(int surecId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, and that is
            // reported as not running.
            using var surec = System.Diagnostics.Process.GetProcessById(surecId);
            return !surec.HasExited;
        }
        catch (ArgumentException) { return false; }
    }
}
