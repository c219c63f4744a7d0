using System.Diagnostics;
using System.Runtime.InteropServices;
using ScryLinuxHost.Shared;

namespace ScryLinuxHost.Service.Install;

/// <summary>
/// The *privileged one-time installer* — <c>sudo scry-install-service</c>. The single,
/// deliberately small root step that turns a prebuilt payload into a managed Unix service:
/// it copies the payload into <c>/opt/scry</c> (<see cref="ServiceAssets.InstallDir"/>),
/// installs the systemd unit, the udev <c>/dev/uinput</c> ACL rule, the
/// <c>modules-load.d</c> entry and the polkit policy, enables + (re)starts the service,
/// and adds the invoking user to the service group.
///
/// <para><c>--dry-run</c> and <c>--root &lt;dir&gt;</c> skip systemd / udev / modprobe,
/// so the copy + unit + rule can be validated without root or touching the host.</para>
/// </summary>
public static class ServiceInstaller
{
    /// <summary>The entry point's log prefix.</summary>
    private const string Tag = "scry-install-service:";

    [DllImport("libc", SetLastError = true)]
    private static extern uint geteuid();

    /// <summary>
    /// Parses the arguments and runs the install, the uninstall, or a dry-run.
    /// Returns the process exit code (0 = success).
    /// </summary>
    public static int Run(string[] args)
    {
        // Parse returns null only together with a non-null error, so the null-forgiving operator
        // holds once the error check below passes.
        var options = Parse(args, out var error)!;
        if (error != null)
        {
            Console.Error.WriteLine($"{Tag} {error}");
            // Exit code 2 marks bad arguments; 1 marks a runtime failure, keeping the two apart
            // for the calling wrapper.
            return 2;
        }

        try
        {
            // Isolated runs (dry-run or --root) skip the root check because they touch nothing
            // outside the prefix and run no system commands.
            if (!options.Isolated && geteuid() != 0)
            {
                Console.Error.WriteLine(
                    $"{Tag} must run as root (via pkexec/polkit from the app, or sudo). " +
                    "Re-run with --dry-run or --root <dir> to validate without privilege.");
                return 1;
            }
            if (options.DryRun) Log("DRY RUN — no changes will be made.");
            if (options.RootPrefix.Length > 0)
                Log($"ISOLATED — writing under prefix {options.RootPrefix}; systemd/udev steps skipped.");

            // With both switches given, the last one parsed wins; no switch means install.
            return options.Uninstall ? Uninstall(options) : Install(options);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{Tag} FAILED: {ex.Message}");
            return 1;
        }
    }

    // -------- install --------

    /// <summary>
    /// The install path — copies payload, writes unit/udev/modules assets, enables +
    /// restarts the service.
    /// </summary>
    private static int Install(Options o)
    {
        // Without --from, the payload is taken from the directory this binary runs from, so
        // running the installed copy reinstalls in place.
        var source = o.SourceDir ?? AppContext.BaseDirectory;
        source = Path.GetFullPath(source);
        var srcHost = Path.Combine(source, "Scry.Host");
        var srcAgent = Path.Combine(source, "Scry.HostAgent");
        if (!File.Exists(srcHost) || !File.Exists(srcAgent))
        {
            Console.Error.WriteLine(
                $"{Tag} source payload at {source} is missing " +
                $"{ServiceAssets.HostBinaryName} and/or {ServiceAssets.AgentBinaryName}. " +
                "Point --from at the published service dir.");
            return 1;
        }

        Log($"installing Scry host service from {source}");

        // The group must exist before the udev rule and unit that reference it take effect, so it
        // is created first.
        EnsureGroup(o, ServiceAssets.SocketGroup);
        // Stop before copying so the running binaries in /opt/scry are not overwritten while
        // executing.
        StopExistingServiceForUpdate(o);

        // 1) payload
        var dest = Prefixed(o, ServiceAssets.InstallDir);
        Log($"copy payload -> {dest}");
        CopyDirectory(source, dest, o);
        // Chmod after the copy because the copy is not relied on to keep execute bits.
        Chmod(o, Path.Combine(dest, ServiceAssets.HostBinaryName), "0755");
        Chmod(o, Path.Combine(dest, ServiceAssets.AgentBinaryName), "0755");
        WriteFile(o, Path.Combine(dest, ServiceAssets.WrapperName), ServiceAssets.InstallWrapper, "0755");
        WriteFile(o, Path.Combine(dest, ServiceAssets.RestartWrapperName), ServiceAssets.RestartWrapper, "0755");
        // The payload's version marker, written by the installer.
        WriteFile(o, Path.Combine(dest, ServiceAssets.VersionMarkerName),
            $"{ResolvePayloadVersion(source)}\n", "0644");

        // 2) systemd unit
        WriteFile(o, Prefixed(o, ServiceAssets.UnitPath), ServiceAssets.UnitFile, "0644");

        // 3) /dev/uinput ACL + module load
        WriteFile(o, Prefixed(o, ServiceAssets.UdevRulePath), ServiceAssets.UdevRule, "0644");
        WriteFile(o, Prefixed(o, ServiceAssets.ModulesLoadPath), ServiceAssets.ModulesLoadConf, "0644");

        // 3b) the polkit action the wrapper activates against
        WriteFile(o, Prefixed(o, ServiceAssets.PolkitPolicyPath), ServiceAssets.PolkitPolicy, "0644");

        // Everything above only writes files under the prefix; everything below changes live
        // system state, so isolated runs stop here with success.
        if (o.Isolated)
        {
            Log("skipping modprobe / udevadm / systemctl (isolated validation).");
            Log("install staged OK.");
            return 0;
        }

        // 4) make the uinput module available for this boot
        Run("modprobe", ServiceAssets.KernelModule);

        // 5) re-apply the ACL on the (now-present) /dev/uinput and reload udev
        Run("udevadm", "control", "--reload-rules");
        // Trigger only the uinput misc device so the freshly installed ACL rule applies now, not
        // just at next boot.
        Run("udevadm", "trigger", "--subsystem-match=misc", $"--sysname-match={ServiceAssets.KernelModule}");

        // 6) systemd picks up the new unit
        Run("systemctl", "daemon-reload");

        // 7) put the invoking (human) user in the scry group.
        AddInvokingUserToGroup(ServiceAssets.SocketGroup);

        // 8) enable + (re)start
        Log("enabling + (re)starting scry-host …");
        Run("systemctl", "enable", ServiceAssets.ServiceName);
        var installedHost = Path.Combine(dest, ServiceAssets.HostBinaryName);
        // An empty or non-executable host would make systemd retry and fail with 203/EXEC
        // repeatedly, so restart is refused instead.
        if (!IsRunnableFile(installedHost))
        {
            Console.Error.WriteLine(
                $"{Tag} installed host binary at {installedHost} is missing, empty, or not executable — " +
                "refusing to start a service that would loop on status=203/EXEC. Re-run the install.");
            return 1;
        }
        // Clears any earlier start-limit failure so the restart below is not rejected by systemd's
        // rate limit.
        Run("systemctl", "reset-failed", ServiceAssets.ServiceName);
        var restartOk = Run("systemctl", "restart", ServiceAssets.ServiceName);

        // Missing tools only produce notes; they never change the exit code.
        WarnMissingRuntimeDeps();

        Log(restartOk
            ? $"done. {ServiceAssets.ServiceName} is enabled and running. `systemctl status {ServiceAssets.ServiceName}` to inspect."
            : $"files installed, but `systemctl restart {ServiceAssets.ServiceName}` reported a problem — check `systemctl status {ServiceAssets.ServiceName}`.");
        // Files stay installed even when restart fails; the exit code alone signals the problem.
        return restartOk ? 0 : 1;
    }

    // -------- uninstall --------

    /// <summary>
    /// Removes the service, unit, udev rule, modules-load, polkit policy, <c>/opt/scry</c>
    /// payload and machine state directory.
    /// </summary>
    private static int Uninstall(Options o)
    {
        Log("removing Scry host service");
        // Stop and disable before removing the unit so systemd is not left with a running service
        // whose unit file is gone.
        if (!o.Isolated)
            Run("systemctl", "disable", "--now", ServiceAssets.ServiceName);

        Remove(o, Prefixed(o, ServiceAssets.UnitPath));
        Remove(o, Prefixed(o, ServiceAssets.UdevRulePath));
        Remove(o, Prefixed(o, ServiceAssets.ModulesLoadPath));
        Remove(o, Prefixed(o, ServiceAssets.PolkitPolicyPath));
        // Removes the whole payload directory, including the wrappers and version marker.
        RemoveTree(o, Prefixed(o, ServiceAssets.InstallDir));
        RemoveTree(o, Prefixed(o, ServiceAssets.MachineStateDir));

        if (!o.Isolated)
        {
            Run("systemctl", "daemon-reload");
            Run("udevadm", "control", "--reload-rules");
        }
        Log("done. Scry host service removed.");
        return 0;
    }

    // -------- options / steps --------

    private static Options? Parse(string[] args, out string? error)
    {
        error = null;
        var o = new Options();
        // Unknown arguments are ignored rather than rejected.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--install-service":
                    o.Uninstall = false;
                    break;
                case "--uninstall-service":
                    o.Uninstall = true;
                    break;
                case "--dry-run":
                    o.DryRun = true;
                    break;
                case "--root":
                    if (i + 1 >= args.Length) { error = "--root requires a directory"; return null; }
                    // The prefix is made absolute so Prefixed can simply concatenate it, e.g.
                    // "/tmp/r" + "/opt/scry" gives "/tmp/r/opt/scry".
                    o.RootPrefix = Path.GetFullPath(args[++i]);
                    break;
                case "--from":
                    if (i + 1 >= args.Length) { error = "--from requires a directory"; return null; }
                    // Left relative here; Install resolves it with GetFullPath.
                    o.SourceDir = args[++i];
                    break;
            }
        }
        return o;
    }

    /// <summary>Resolves an absolute installed path under the isolated prefix (if any).</summary>
    private static string Prefixed(Options o, string absolutePath) =>
        o.RootPrefix.Length == 0 ? absolutePath : o.RootPrefix + absolutePath;

    /// <summary>
    /// The version this install stamps into <see cref="ServiceAssets.VersionMarkerName"/>:
    /// the payload's own marker when present and non-empty, else the executing assembly's
    /// version. A missing marker is logged, never fatal.
    /// </summary>
    private static string ResolvePayloadVersion(string source)
    {
        var marker = Path.Combine(source, ServiceAssets.VersionMarkerName);
        if (File.Exists(marker))
        {
            var v = File.ReadAllText(marker).Trim();
            if (v.Length > 0) return v;
        }
        // Falls back to "0.0.0" when the assembly carries no version.
        var version = typeof(ServiceInstaller).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        Log($"warning: payload {source} carries no {ServiceAssets.VersionMarkerName}; " +
            $"stamping the assembly version {version} instead");
        return version;
    }

    /// <summary>
    /// Creates the system group if absent (<c>groupadd -rf</c>). Skipped in isolated runs.
    /// </summary>
    private static void EnsureGroup(Options o, string group)
    {
        if (o.Isolated) { Log($"(isolated) would ensure group {group}"); return; }
        // -r makes a system group; -f makes it succeed when the group already exists, so
        // reinstalling is harmless.
        Run("groupadd", "-rf", group);
    }

    /// <summary>
    /// Stops the running unit before the payload is copied over <c>/opt/scry</c>.
    /// No-op when the unit is not active; isolated runs skip it.
    /// </summary>
    private static void StopExistingServiceForUpdate(Options o)
    {
        if (o.Isolated) return;
        if (!IsServiceActiveOrStarting(ServiceAssets.ServiceName)) return;
        Log("stopping scry-host before copying payload …");
        Run("systemctl", "stop", ServiceAssets.ServiceName);
    }

    private static bool IsServiceActiveOrStarting(string serviceName)
    {
        try
        {
            var psi = new ProcessStartInfo("systemctl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("show");
            psi.ArgumentList.Add(serviceName);
            psi.ArgumentList.Add("-p");
            psi.ArgumentList.Add("ActiveState");
            psi.ArgumentList.Add("--value");
            using var p = Process.Start(psi);
            if (p is null) return false;
            var stateText = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            // "deactivating" still counts, so a unit mid-stop is stopped fully before the copy.
            // Any failure to query counts as not running.
            return p.ExitCode == 0 && (
                stateText == "active"
                || stateText == "activating"
                || stateText == "deactivating");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the human user who invoked the install (recovered from <c>PKEXEC_UID</c>/<c>SUDO_UID</c>)
    /// to <paramref name="group"/> — best-effort; membership takes effect at their next login.
    /// </summary>
    private static void AddInvokingUserToGroup(string group)
    {
        // PKEXEC_UID is preferred over SUDO_UID; with neither set (e.g. a root login), no user is
        // added.
        var uid = Environment.GetEnvironmentVariable("PKEXEC_UID")
            ?? Environment.GetEnvironmentVariable("SUDO_UID");
        if (string.IsNullOrEmpty(uid)) return;
        var name = ResolveUserName(uid);
        if (string.IsNullOrEmpty(name)) return;
        Log($"adding {name} to group {group} (re-login required to take effect)");
        Run("usermod", "-aG", group, name);
    }

    private static string? ResolveUserName(string uid)
    {
        try
        {
            foreach (var line in File.ReadLines("/etc/passwd"))
            {
                var parts = line.Split(':');
                // Matches the uid as a string against the third passwd field; the first match
                // wins. Unreadable passwd yields null and the step is skipped.
                if (parts.Length >= 3 && parts[2] == uid) return parts[0];
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Warns when runtime external tools the host shells out to are absent, so a
    /// missing dependency is named at install time.
    /// </summary>
    private static void WarnMissingRuntimeDeps()
    {
        foreach (var bin in new[] { "ffmpeg", "xdotool" })
            if (!OnPath(bin))
                Log($"NOTE: '{bin}' not found on PATH. The capture/input agent needs it — run scripts/install-deps.sh once.");

        // Any one of the three clipboard helpers is enough.
        if (!OnPath("xclip") && !OnPath("xsel") && !OnPath("wl-copy"))
            Log("NOTE: no clipboard helper (xclip/xsel/wl-clipboard) found on PATH. Cross-device copy/paste will be disabled — run scripts/install-deps.sh once.");
    }

    private static bool OnPath(string bin)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            try { if (File.Exists(Path.Combine(dir, bin))) return true; }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Copies the payload tree from <paramref name="source"/> into <paramref name="dest"/>;
    /// logs when the payload is already in place.
    /// </summary>
    private static void CopyDirectory(string source, string dest, Options o)
    {
        if (o.DryRun)
        {
            Log($"(dry-run) copy tree {source} -> {dest}");
            return;
        }
        // CopyTree returning false is treated as the payload already being at the destination.
        if (!ScryLinuxHost.Shared.PayloadTree.CopyTree(source, dest, (Action<string>?)null))
            Log($"payload is already at {dest}; nothing to copy");
    }

    private static void WriteFile(Options o, string path, string content, string mode)
    {
        if (o.DryRun)
        {
            Log($"(dry-run) write {path} ({mode}, {content.Length}B)");
            return;
        }
        // Parent directories are created so a fresh --root prefix works without preparation.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        Chmod(o, path, mode);
        Log($"wrote {path}");
    }

    private static void Chmod(Options o, string path, string mode)
    {
        // Missing files and chmod errors are ignored; IsRunnableFile later catches a host binary
        // left without execute bits.
        if (o.DryRun || OperatingSystem.IsWindows() || !File.Exists(path)) return;
        try { File.SetUnixFileMode(path, ParseMode(mode)); } catch { }
    }

    /// <summary>
    /// True when <paramref name="path"/> is a non-empty file with at least one execute
    /// bit set.
    /// </summary>
    private static bool IsRunnableFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length == 0) return false;
            if (OperatingSystem.IsWindows()) return true;
            var mode = File.GetUnixFileMode(path);
            return (mode & (UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute)) != 0;
        }
        catch { return true; }
    }

    /// <summary>
    /// Modes are octal text: "0755" parses to 493, i.e. rwxr-xr-x.
    /// </summary>
    private static UnixFileMode ParseMode(string octal) => (UnixFileMode)Convert.ToInt32(octal, 8);

    private static void Remove(Options o, string path)
    {
        if (o.DryRun) { Log($"(dry-run) rm {path}"); return; }
        try { if (File.Exists(path)) { File.Delete(path); Log($"removed {path}"); } }
        catch (Exception ex) { Log($"could not remove {path}: {ex.Message}"); }
    }

    private static void RemoveTree(Options o, string path)
    {
        if (o.DryRun) { Log($"(dry-run) rm -rf {path}"); return; }
        try { if (Directory.Exists(path)) { Directory.Delete(path, true); Log($"removed {path}/"); } }
        catch (Exception ex) { Log($"could not remove {path}: {ex.Message}"); }
    }

    /// <summary>
    /// Runs an external command and returns whether it exited 0. Standard output is
    /// forwarded verbatim, failures are logged with exit code plus stderr.
    /// A command that cannot be started returns <c>false</c>.
    /// </summary>
    private static bool Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) { Log($"could not start {file}"); return false; }

            // stdout is read to the end before stderr; a command writing a lot to stderr first
            // could block both sides.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (!string.IsNullOrWhiteSpace(stdout)) Console.Write(stdout);
            if (p.ExitCode != 0)
            {
                Log($"{file} {string.Join(' ', args)} -> exit {p.ExitCode}" +
                    (string.IsNullOrWhiteSpace(stderr) ? "" : $": {stderr.Trim()}"));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log($"{file} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Writes one line to stdout, prefixed with the entry point's log tag.</summary>
    private static void Log(string message) => Console.WriteLine($"{Tag} {message}");

    /// <summary>The parsed command-line switches.</summary>
    private sealed class Options
    {
        /// <summary>When true, the run is an uninstall rather than an install.</summary>
        public bool Uninstall;

        /// <summary>When true, the run makes no writes and runs no system commands.</summary>
        public bool DryRun;

        /// <summary>An optional directory all installed paths are placed under (isolated validation).</summary>
        public string RootPrefix = string.Empty;

        /// <summary>An optional alternate payload source (defaults to the executing assembly's own directory).</summary>
        public string? SourceDir;

        /// <summary>True when any isolation switch was given — skips systemd, udev, modprobe, and the root check.</summary>
        public bool Isolated => DryRun || RootPrefix.Length > 0;
    }
}
