namespace ZalraRix.Ortak;

public sealed record HostDurumu(bool KaliciParolaVar, bool GozetimsizErisim);

public static class HostKarar
{
    /// <summary>
    /// Kalıcı parola ve gözetimsiz erişim birlikte açıksa bağlantı onay
    /// sorulmadan kabul edilir.
    /// </summary>
    public static bool OtomatikKabul(HostDurumu d) => d.KaliciParolaVar && d.GozetimsizErisim;

    public static async Task<bool> KararVerAsync(
        HostDurumu d, Func<Task<bool>> izin)
    {
        // Without both flags the user is asked, and an exception from the prompt counts as a
        // refusal, so a failing prompt never accepts a connection.
        if (OtomatikKabul(d)) return true;
        try { return await izin(); }
        catch (Exception) { return false; }
    }
}
