using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

public static class Yollar
{
    /// <summary>
    /// Resolves to the ZalraRix folder under the machine-wide application data folder.
    /// </summary>
    public static string Veri => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalraRix");
    public static string Politika => Path.Combine(Veri, "politika.json");
    public static string HizmetHost => Path.Combine(Veri, "hizmet-host.json");
    public static string PolitikaAnahtari => Path.Combine(Veri, "politika.anahtar");
    public static string GunlukKlasoru => Path.Combine(Veri, "gunluk");
    public static string YardimciOzeti => Path.Combine(Veri, "yardimci.sha256");

    public static void VeriKlasoruHazirla()
    {
        if (Directory.Exists(Veri))
        {
            string? sahip = null;
            // If the owner cannot be read, sahip stays null and the check decides on null.
            try { sahip = new DirectoryInfo(Veri).GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier))?.Value; }
            catch { }
            // Sahip uygun değilse klasör başka bir konuma taşınır ve
            // temiz ACL ile yeniden oluşturulur.
            if (YardimciGuvenligi.VeriKlasoruYenidenOlusturulmali(true, sahip))
            {
                // The suffix is the first 8 hex digits of a new GUID, for example
                // "ZalraRix.supheli.3f9a0c1b".
                var tasinan = Veri + ".supheli." + Guid.NewGuid().ToString("N")[..8];
                // If the move fails, the folder is deleted recursively instead.
                try { Directory.Move(Veri, tasinan); } catch { Directory.Delete(Veri, true); }
            }
        }
        Directory.CreateDirectory(Veri);
        var bilgi = new DirectoryInfo(Veri);
        var guvenlik = new System.Security.AccessControl.DirectorySecurity();
        // Inherited rules are dropped, so only SYSTEM and Administrators get access.
        guvenlik.SetAccessRuleProtection(true, false);
        foreach (var tur in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
        {
            var sid = new System.Security.Principal.SecurityIdentifier(tur, null);
            // Container and object inheritance carry these rules to the log folder and the policy
            // files.
            guvenlik.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        }
        bilgi.SetAccessControl(guvenlik);
        try
        {
            // The owner is written on its own, after the ACL: making SYSTEM the owner can be
            // refused without the needed privilege (ERROR_INVALID_OWNER for an elevated
            // administrator), and then the Administrators owner stays.
            var sahiplik = new System.Security.AccessControl.DirectorySecurity();
            sahiplik.SetOwner(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null));
            bilgi.SetAccessControl(sahiplik);
        }
        catch { }
    }
}
