/*
 * Reports the current Windows session as "locked", "unlocked", "screensaver" or "unknown".
 * Describe asks the Terminal Services API for extended information on the caller's session, copies
 * the returned native buffer into WTSINFOEX, and reads SessionFlags to decide whether the session
 * is locked. When it is unlocked but no window has the foreground, it reports "screensaver"
 * instead. Any failure along the way yields "unknown", and the native buffer is released on every
 * exit path.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Scry.Utilities;

/// <summary>
/// Reports whether the current Windows session is locked, unlocked or
/// showing the screensaver. Any failure collapses to <c>unknown</c>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SessionStateProbe
{
    /// <summary>
    /// The zero server handle selects the local machine, and the -1 session id selects the caller's
    /// own session.
    /// </summary>
    private const int WTS_CURRENT_SERVER_HANDLE = 0;
    private const int WTS_CURRENT_SESSION = -1;
    private const int WTSSessionInfoEx = 25;

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(
        nint hServer,
        int sessionId,
        int infoClass,
        out nint pBuffer,
        out int bytesReturned);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint pointer);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    public static string Describe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "unknown";
        }

        // Starts at zero so the finally block frees only a buffer the query actually handed back.
        nint buffer = IntPtr.Zero;
        try
        {
            if (!WTSQuerySessionInformationW(
                    WTS_CURRENT_SERVER_HANDLE,
                    WTS_CURRENT_SESSION,
                    WTSSessionInfoEx,
                    out buffer,
                    out _))
            {
                return "unknown";
            }

            var info = Marshal.PtrToStructure<WTSINFOEX>(buffer);
            // A SessionFlags value of 0 counts as locked; any other value counts as unlocked.
            var locked = info.Data.SessionFlags == 0;

            // This check has its own try so that a failure here still yields locked or unlocked
            // instead of "unknown".
            try
            {
                // No foreground window while the session is unlocked is taken to mean the
                // screensaver is showing.
                if (GetForegroundWindow() == IntPtr.Zero && !locked)
                {
                    return "screensaver";
                }
            }
            catch
            {
            }

            return locked ? "locked" : "unlocked";
        }
        catch
        {
            return "unknown";
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                try
                {
                    WTSFreeMemory(buffer);
                }
                catch
                {
                }
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOEX
    {
        public int Level;
        public WTSINFOEX_LEVEL1 Data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOEX_LEVEL1
    {
        public int SessionId;
        public int SessionState;
        public int SessionFlags;
        /// <summary>
        /// With CharSet.Unicode, SizeConst counts UTF-16 characters, so these fixed fields must
        /// match the native layout exactly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
        public string DomainName;
        public long LogonTime;
        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long CurrentTime;
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;
    }
}
