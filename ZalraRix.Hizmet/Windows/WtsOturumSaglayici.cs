/*
 * Reports the active console session. It returns null when there is none, the logon screen when no
 * user token or SID is found, and otherwise a locked or active state together with the owner's
 * SID.
 */
using System.Security.Principal;
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>WTS API'siyle etkin konsol oturumunu okur; çekirdeğe <see cref="IOturumSaglayici"/> olarak verilir.</summary>
public sealed class WtsOturumSaglayici : IOturumSaglayici
{
    public OturumBilgisi? EtkinOturum()
    {
        var id = Native.WTSGetActiveConsoleSessionId();
        if (id == uint.MaxValue) return null; // Konsol oturumu yok.

        // Kullanıcı belirteci varsa oturum sahibinin SID'i alınır.
        string? sid = null;
        if (Native.WTSQueryUserToken(id, out var token))
        {
            try
            {
                using var kimlik = new WindowsIdentity(token);
                sid = kimlik.User?.Value;
            }
            finally { Native.CloseHandle(token); }
        }

        // Kullanıcı yok: oturum giriş ekranında.
        if (sid is null)
            return new OturumBilgisi((int)id, OturumDurumu.GirisEkrani, null);

        return new OturumBilgisi((int)id, KilitliMi(id) ? OturumDurumu.Kilitli : OturumDurumu.Etkin, sid);
    }

    private static bool KilitliMi(uint id)
    {
        // The state is read as the 32-bit value at byte offset 16; a failed query or a buffer
        // shorter than 20 bytes counts as unlocked.
        if (!Native.WTSQuerySessionInformationW(IntPtr.Zero, id, 25 /* WTSSessionInfoEx */, out var arabellek, out var boyut) ||
            boyut < 20)
            return false;
        try
        {
            var durum = System.Runtime.InteropServices.Marshal.ReadInt32(arabellek, 16);
            return durum == 0; // WTS_SESSIONSTATE_LOCK
        }
        finally { Native.WTSFreeMemory(arabellek); }
    }
}
