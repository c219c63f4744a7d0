namespace Scry.Services;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Scry.Shared.Displays;
using Scry.Shared.Logging;
using Scry.Utilities;

/// <summary>
/// The "Second display" card: whether the virtual display is set up on this PC,
/// and running its setup with Windows' approval. Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecondDisplaySetupService
{
    public const string CardTitle = "Second display";
    public const string CardBody =
        "Let people who connect open a second screen of this PC, even when it has one monitor. Windows asks you to approve this once.";
    public const string AllowLabel = "Allow";
    public const string NotNowLabel = "Not now";

    public const string RowNotSetUp = "Not set up";
    public const string RowSetUp = "Set up…";
    public const string RowReady = "Ready";
    public const string RowPending = "Waiting for your approval";

    public const string ReadyBody = "Set up. People who connect can open a second screen of this PC, even with one monitor.";
    public const string PendingBody = "Approve the Windows Security window to finish setting up Second display.";
    public const string PendingNotFoundBody =
        "Approve the Windows Security window to finish setting up Second display. Click its flashing button in the taskbar.";
    public const string ShowItLabel = "Show it";
    const string DismissedMarker = "second-display-card-dismissed";
    const string ClickedSetupMarker = "second-display-setup-pid";

    /// <summary>
    /// 0 when idle, 1 while a setup runs. It is only changed through Interlocked.
    /// </summary>
    static int _running;
    public static string InfPath =>
        Path.Combine(VirtualDisplayBundle.FolderIn(AppContext.BaseDirectory), "MttVDD.inf");
    public static string HostExe => Path.Combine(AppContext.BaseDirectory, "Scry.Host.exe");

    delegate bool EnumProc(IntPtr hwnd, IntPtr data);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, IntPtr data);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr hwnd, System.Text.StringBuilder name, int max);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);

    public static event Action Changed;

    public static VirtualDisplaySetupStatus Status()
    {
        // Any failure to read the status is reported as Unavailable, not thrown.
        try { return VirtualDisplaySetup.Status(InfPath); }
        catch (Exception) { return VirtualDisplaySetupStatus.Unavailable; }
    }

    /// Whether Not now was pressed; kept as a marker file in the app data folder.
    public static bool CardDismissed
    {
        // A marker that can't be checked counts as not dismissed, so the card may show again.
        get { try { return File.Exists(Path.Combine(AppPaths.AppDataDirectory, DismissedMarker)); } catch (Exception) { return false; } }
    }

    /// Shown while an approval is pending, and for a setup not yet run when the card
    /// was not dismissed and the host is present to run it.
    public static bool ShouldShowCard() => ShouldShowCard(Status(), CardDismissed, File.Exists(HostExe));

    public static bool ShouldShowCard(VirtualDisplaySetupStatus status, bool dismissed, bool hostPresent) =>
        status == VirtualDisplaySetupStatus.Pending
        || status == VirtualDisplaySetupStatus.NotSetUp && !dismissed && hostPresent;

    /// Finds Windows' visible approval prompt, a #32770 dialog owned by rundll32.
    /// Zero when no such window exists.
    public static IntPtr FindPromptWindow()
    {
        var found = IntPtr.Zero;
        try
        {
            // Returning true continues the enumeration. Returning false stops it at the first
            // match.
            EnumWindows((hwnd, _) =>
            {
                if (!IsWindowVisible(hwnd)) return true;
                var name = new System.Text.StringBuilder(64);
                // A class name longer than the buffer is truncated and cannot equal "#32770", so
                // such windows are skipped.
                GetClassNameW(hwnd, name, name.Capacity);
                if (name.ToString() != "#32770") return true;
                GetWindowThreadProcessId(hwnd, out var pid);
                try
                {
                    // The owning process may have exited already. The exception below then skips
                    // that window.
                    using var p = Process.GetProcessById((int)pid);
                    if (!string.Equals(p.ProcessName, "rundll32", StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception) { return true; }
                found = hwnd;
                return false;
            }, IntPtr.Zero);
        }
        catch (Exception) { }
        return found;
    }

    /// <summary>
    /// Restores Windows' approval prompt and asks for it to come to the foreground.
    /// False when there is no prompt or Windows refused the foreground request.
    /// </summary>
    public static bool BringPromptForward()
    {
        var prompt = FindPromptWindow();
        if (prompt == IntPtr.Zero) return false;
        // ShowWindow's return value is whether the window was visible BEFORE the
        // call, not whether the call succeeded — the result below is what decides.
        ShowWindow(prompt, 9); // SW_RESTORE
        return SetForegroundWindow(prompt);
    }

    /// The pid of the setup this app last started. Null when none was recorded or
    /// the marker can't be read.
    public static int? ClickedSetupPid()
    {
        try
        {
            var path = Path.Combine(AppPaths.AppDataDirectory, ClickedSetupMarker);
            // A missing file, unparsable text or a read error all yield null.
            return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out var pid) ? pid : null;
        }
        catch (Exception) { return null; }
    }

    static void RecordClickedSetupPid(int pid)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            // The invariant culture keeps the digits parseable by int.TryParse in ClickedSetupPid.
            File.WriteAllText(Path.Combine(AppPaths.AppDataDirectory, ClickedSetupMarker), pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception e) { DiagnosticLogBuffer.Shared.Warn("SecondDisplaySetup", "Saving the setup pid failed", e); }
    }

    /// <summary>
    /// At launch, brings a still-pending setup's Windows prompt in front, but only
    /// when the prompt was started by this app's own setup click. Tries every two
    /// seconds, at most 30 times, and stops once the prompt came forward.
    /// </summary>
    public static void BringPromptForwardAtLaunch(System.Windows.Threading.Dispatcher dispatcher)
    {
        int tries = 0;
        // Background priority keeps these checks behind input and rendering. 30 tries at 2s is
        // about one minute in all.
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        timer.Tick += (_, _) =>
        {
            tries++;
            // && short-circuits, so the prompt is only brought forward when setup is pending and
            // the policy check passes.
            if (Status() == VirtualDisplaySetupStatus.Pending
                && VirtualDisplayPolicy.PromptStartedByClick(VirtualDisplaySetup.LastSetup(), ClickedSetupPid())
                && BringPromptForward())
            {
                DiagnosticLogBuffer.Shared.Info("SecondDisplaySetup", "brought Windows' prompt in front of the app");
                timer.Stop();
                Changed?.Invoke();
            }
            else if (tries >= 30)
                timer.Stop();
        };
        timer.Start();
    }

    public static void DismissCard()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            File.WriteAllText(Path.Combine(AppPaths.AppDataDirectory, DismissedMarker), DateTime.UtcNow.ToString("O"));
        }
        catch (Exception e) { DiagnosticLogBuffer.Shared.Warn("SecondDisplaySetup", "Saving Not now failed", e); }
        Changed?.Invoke();
    }

    /// <summary>One at a time: a second click while the install runs was a second
    /// instance competing for the same driver package.
    /// </summary>
    public static async Task<VirtualDisplaySetupStatus> RunSetupAsync()
    {
        // Exchange returns the old value, so only the caller that flipped 0 to 1 runs the setup.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            // A second click reads like a dead button while the first prompt waits off
            // to the side — bringing it up says what is actually going on.
            BringPromptForward();
            return Status();
        }
        try
        {
            // UseShellExecute is needed for the runas verb, which makes Windows ask for elevation.
            var info = new ProcessStartInfo(HostExe, "--install-display")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = StartElevated(info);
            if (process != null)
            {
                // The pid is recorded before waiting, so a relaunch during approval can tell that
                // this click started the prompt.
                RecordClickedSetupPid(process.Id);
                // After 10 minutes WaitAsync throws a TimeoutException, which the general catch
                // logs while the process keeps running. ConfigureAwait(true) resumes on the
                // caller's context, so Changed fires there.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(10)).ConfigureAwait(true);
                DiagnosticLogBuffer.Shared.Info("SecondDisplaySetup", $"setup exit={process.ExitCode}");
            }
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // They clicked No at the UAC prompt.
            DiagnosticLogBuffer.Shared.Info("SecondDisplaySetup", "UAC declined");
        }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn("SecondDisplaySetup", "Running setup failed", e);
        }
        finally { Interlocked.Exchange(ref _running, 0); }
        // Changed is raised whatever the outcome, so the card re-reads Status.
        Changed?.Invoke();
        return Status();
    }

    /// Starts the setup elevated (Verb runas); replaceable so tests get a process
    /// back without UAC.
    internal static Func<ProcessStartInfo, Process> StartElevated = Process.Start;
}
