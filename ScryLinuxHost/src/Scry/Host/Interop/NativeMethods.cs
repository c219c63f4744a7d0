using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Scry.Host.Interop;

/// <summary>A Win32 job object handle; closing it kills the job's processes (kill-on-close).</summary>
public sealed class SafeJobHandle() : SafeHandleZeroOrMinusOneIsInvalid(ownsHandle: true)
{
    internal SafeJobHandle(IntPtr handle) : this() => SetHandle(handle);

    protected override bool ReleaseHandle() => Wts.CloseHandle(handle);
}

public enum WtsConnectState { Active, Connected, ConnectQuery, Shadow, Disconnected, Idle, Listen, Reset, Down, Init }

public readonly record struct WtsSession(int SessionId, WtsConnectState State);

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct PROFILEINFO
{
    public uint dwSize;
    public uint dwFlags;
    public string lpUserName;
    public string? lpProfilePath;
    public string? lpDefaultPath;
    public string? lpServerName;
    public string? lpPolicyPath;
    public IntPtr hProfile;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct STARTUPINFO
{
    public uint cb;
    public string? lpReserved;
    public string? lpDesktop;
    public string? lpTitle;
    public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    public ushort wShowWindow, cbReserved2;
    public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
}

[StructLayout(LayoutKind.Sequential)]
public struct PROCESS_INFORMATION
{
    public IntPtr hProcess;
    public IntPtr hThread;
    public uint dwProcessId;
    public uint dwThreadId;
}

/// <summary>Terminal Services session queries (wtsapi32).</summary>
[SupportedOSPlatform("windows")]
public static class Wts
{
    /// <summary>The signed-in user's primary token for a session (the service must run as SYSTEM).</summary>
    public static SafeAccessTokenHandle QueryUserToken(int sessionId) =>
        WTSQueryUserToken((uint)sessionId, out var token)
            ? token
            : throw new Win32Exception(Marshal.GetLastWin32Error(), $"WTSQueryUserToken({sessionId}) failed");

    /// <summary>The session user's token, for running I/O impersonated as that user.</summary>
    public static SafeAccessTokenHandle QueryUserAccessToken(int sessionId) => QueryUserToken(sessionId);

    public static string? TryQuerySessionUserName(int sessionId)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, (uint)sessionId, 5 /* WTSUserName */, out var buffer, out _)) return null;
        try { return Marshal.PtrToStringUni(buffer) is { Length: > 0 } name ? name : null; }
        finally { WTSFreeMemory(buffer); }
    }

    public static IReadOnlyList<WtsSession> EnumerateSessions()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out uint count))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSEnumerateSessions failed");
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            return Enumerable.Range(0, (int)count)
                .Select(i => Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size))
                .Select(s => new WtsSession((int)s.SessionId, (WtsConnectState)s.State))
                .ToList();
        }
        finally { WTSFreeMemory(buffer); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO { public uint SessionId; public IntPtr pWinStationName; public int State; }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle phToken);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, int wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, uint reserved, uint version, out IntPtr ppSessionInfo, out uint pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);
}

/// <summary>Token duplication for launching processes in another session (advapi32).</summary>
[SupportedOSPlatform("windows")]
public static class Tokens
{
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;

    public static SafeAccessTokenHandle DuplicateTokenAsPrimary(SafeAccessTokenHandle token) =>
        DuplicateTokenEx(token, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary)
            ? primary
            : throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");

    /// <summary>A SYSTEM primary token (this service's own) moved into <paramref name="sessionId"/>.</summary>
    public static SafeAccessTokenHandle CreateSystemPrimaryTokenForSession(int sessionId)
    {
        if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, TOKEN_ALL_ACCESS, out var own))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken failed");
        using (own)
        {
            var primary = DuplicateTokenAsPrimary(own);
            int sid = sessionId;
            if (!SetTokenInformation(primary, TokenSessionId, ref sid, sizeof(int)))
            {
                var err = Marshal.GetLastWin32Error();
                primary.Dispose();
                throw new Win32Exception(err, $"SetTokenInformation(TokenSessionId={sessionId}) failed");
            }
            return primary;
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle phNewToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(SafeAccessTokenHandle tokenHandle, int tokenInformationClass, ref int tokenInformation, int tokenInformationLength);
}

/// <summary>Process creation, user profiles and kill-on-close job objects.</summary>
[SupportedOSPlatform("windows")]
public static class Processes
{
    public const uint CREATE_NO_WINDOW = 0x08000000;
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const int JobObjectExtendedLimitInformation = 9;
    private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUser(IntPtr hToken, string? lpApplicationName, string? lpCommandLine,
        IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
        IntPtr lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool LoadUserProfile(IntPtr hToken, ref PROFILEINFO lpProfileInfo);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    /// <summary>A job whose processes die when its last handle closes (this service exiting included).</summary>
    public static SafeJobHandle CreateKillOnCloseJob()
    {
        var job = new SafeJobHandle(CreateJobObject(IntPtr.Zero, null));
        if (job.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateJobObject failed");
        var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        info.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref info, (uint)Marshal.SizeOf(info)))
        {
            var err = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new Win32Exception(err, "SetInformationJobObject failed");
        }
        return job;
    }

    public static void AssignProcessToJob(SafeJobHandle job, IntPtr process)
    {
        if (!AssignProcessToJobObject(job, process))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "AssignProcessToJobObject failed");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_BASIC_LIMIT_INFORMATION
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IO_COUNTERS { public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
    {
        public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
        public IO_COUNTERS IoInfo;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr lpJobAttributes, string? lpName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeJobHandle hJob, int infoClass, ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION lpInfo, uint cbInfoLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeJobHandle hJob, IntPtr hProcess);
}

/// <summary>User environment blocks (userenv) and merging our own variables into one.</summary>
[SupportedOSPlatform("windows")]
public static class EnvironmentBlock
{
    public static IntPtr Create(IntPtr token, bool inherit) =>
        CreateEnvironmentBlock(out var block, token, inherit)
            ? block
            : throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");

    /// <summary>
    /// A new Unicode block holding <paramref name="block"/>'s variables (none when it is zero) with
    /// <paramref name="overrides"/> set on top, sorted as Windows expects. Free with <see cref="FreeMergedBlock"/>.
    /// </summary>
    public static IntPtr Merge(IntPtr block, IReadOnlyDictionary<string, string> overrides)
    {
        var vars = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (IntPtr p = block; p != IntPtr.Zero;)
        {
            var entry = Marshal.PtrToStringUni(p);
            if (string.IsNullOrEmpty(entry)) break;
            int eq = entry.IndexOf('=', 1);
            if (eq > 0) vars[entry[..eq]] = entry[(eq + 1)..];
            p += (entry.Length + 1) * 2;
        }
        foreach (var (name, value) in overrides) vars[name] = value;
        var text = new StringBuilder();
        foreach (var (name, value) in vars) text.Append(name).Append('=').Append(value).Append('\0');
        text.Append('\0');
        return Marshal.StringToHGlobalUni(text.ToString());
    }

    public static void FreeMergedBlock(IntPtr block) => Marshal.FreeHGlobal(block);

    public static void DestroyEnvironmentBlockPtr(IntPtr block) => DestroyEnvironmentBlock(block);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);
}
