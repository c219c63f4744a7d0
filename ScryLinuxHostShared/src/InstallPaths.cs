namespace ScryLinuxHost.Shared;

/// <summary>
/// Cross-project install-layout constants: where the host's own artifacts,
/// service unit, wrappers and state live on disk.
/// </summary>
public static class InstallPaths
{
    /// <summary>Standard install prefix.</summary>
    public const string InstallDir = "/opt/scry";

    /// <summary>Host daemon executable name.</summary>
    public const string HostBinaryName = "Scry.Host";

    /// <summary>Capture/injector agent executable name.</summary>
    public const string AgentBinaryName = "Scry.HostAgent";

    /// <summary>Polkit-bound privileged wrapper for install/uninstall/setup
    /// actions.</summary>
    public const string WrapperName = "scry-install-service";

    /// <summary>Smaller polkit wrapper for the explicit live-service restart
    /// action.</summary>
    public const string RestartWrapperName = "scry-restart-service";

    /// <summary>File inside <see cref="InstallDir"/> that stamps which host
    /// version the wrapper laid down.</summary>
    public const string VersionMarkerName = ".version";

    /// <summary>systemd unit filename.</summary>
    public const string UnitName = "scry-host.service";

    /// <summary>systemd service name (without the `.service` suffix).</summary>
    public const string ServiceName = "scry-host";

    /// <summary>Absolute path to the systemd unit file the wrapper writes.</summary>
    public const string UnitPath = $"/etc/systemd/system/{UnitName}";

    /// <summary>udev rule path for uinput.</summary>
    public const string UdevRulePath = "/etc/udev/rules.d/70-scry-uinput.rules";

    /// <summary>modules-load.d entry that auto-loads uinput on every boot.</summary>
    public const string ModulesLoadPath = "/etc/modules-load.d/scry-uinput.conf";

    /// <summary>polkit policy file.</summary>
    public const string PolkitPolicyPath = "/usr/share/polkit-1/actions/dev.bravely.scry.install-service.policy";

    /// <summary>Absolute path to the polkit wrapper.</summary>
    public const string WrapperPath = "/opt/scry/scry-install-service";

    /// <summary>Absolute path to the live-service restart wrapper.</summary>
    public const string RestartWrapperPath = "/opt/scry/scry-restart-service";

    /// <summary>Absolute path to the host binary the systemd unit invokes.</summary>
    public const string HostBinaryPath = "/opt/scry/Scry.Host";

    /// <summary>Absolute path to the .version marker the host reads at startup.</summary>
    public const string VersionMarkerPath = "/opt/scry/.version";

    /// <summary>Group that grants Unix-socket access.</summary>
    public const string SocketGroup = "scry";

    /// <summary>Absolute path to the host's writable state directory.</summary>
    public const string MachineStateDir = "/var/lib/scry";

    /// <summary>Kernel module used for input injection.</summary>
    public const string KernelModule = "uinput";

    /// <summary>Subdirectory holding the bundled service files.</summary>
    public const string BundledServiceSubdir = "service";
}
