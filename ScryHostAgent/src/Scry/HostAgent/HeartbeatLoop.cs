using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;

namespace Scry.HostAgent;

/// <summary>
/// Sends an AgentHeartbeat every few seconds while the pipe is up: pid, session, the name of the
/// input desktop ("Default", or "Winlogon" while locked / at UAC), and the monitor count.
/// </summary>
public sealed class HeartbeatLoop(ILogger<HeartbeatLoop> log, AgentArgs args)
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    public async Task RunAsync(PipeClient pipe, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var desktop = InputDesktopName() ?? "unknown";
                var body = new AgentHeartbeatBody(Environment.ProcessId, args.SessionId, desktop,
                    Locked: !string.Equals(desktop, "Default", StringComparison.OrdinalIgnoreCase),
                    System.Windows.Forms.Screen.AllScreens.Length);
                await pipe.WriteEnvelopeAsync(IpcEnvelopeFactory.Build("AgentHeartbeat", body, args.SessionId), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            log.LogDebug(ex, "Heartbeat loop ended");
        }
    }

    private static string? InputDesktopName()
    {
        IntPtr desk = OpenInputDesktop(0, false, 0x0001 /* DESKTOP_READOBJECTS */);
        if (desk == IntPtr.Zero) return null;
        try
        {
            var buffer = new byte[256];
            return GetUserObjectInformation(desk, 2 /* UOI_NAME */, buffer, buffer.Length, out int needed)
                ? Encoding.Unicode.GetString(buffer, 0, Math.Max(0, needed - 2))
                : null;
        }
        finally
        {
            CloseDesktop(desk);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, byte[] pvInfo, int nLength, out int lpnLengthNeeded);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr hDesktop);
}
