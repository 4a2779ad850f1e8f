using System.Runtime.InteropServices;

namespace ZalraRix.Hizmet.Windows;

/// <summary>Hizmetin kullandığı Win32 çağrıları (WTS, belirteç, süreç, ortam bloğu, SAS). Yalnız Windows'ta çağrılır.</summary>
internal static class Native
{
    /// <summary>
    /// Strings marshal as UTF-16 pointers to match CreateProcessAsUserW. The caller must set cb to
    /// the struct size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// hProcess and hThread are handles owned by the caller and must be closed with CloseHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Returns 0xFFFFFFFF when no session is attached to the physical console.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Needs the caller to run as LocalSystem. The returned token belongs to the caller and must be
    /// closed.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    /// <summary>
    /// The buffer it returns must be released with WTSFreeMemory, not with CloseHandle.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CreateRestrictedToken(IntPtr existingToken, uint flags, int disableSidCount, IntPtr sidsToDisable,
        int deletePrivilegeCount, IntPtr privilegesToDelete, int restrictedSidCount, IntPtr sidsToRestrict, out IntPtr newToken);

    /// <summary>
    /// The block must be freed with DestroyEnvironmentBlock. It is Unicode, so process creation
    /// needs CREATE_UNICODE_ENVIRONMENT.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// The commandLine string is marshalled as a copy, so the callee may write to it without
    /// touching the managed string.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUserW(IntPtr token, string? applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    /// <summary>
    /// With asUser false the request is made as a service, which is how this process runs.
    /// </summary>
    [DllImport("sas.dll")]
    public static extern void SendSAS(bool asUser);
}
