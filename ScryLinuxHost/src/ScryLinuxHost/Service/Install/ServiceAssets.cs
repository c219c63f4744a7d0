namespace ScryLinuxHost.Service.Install;

/// <summary>
/// Literal text the privileged installer writes. Loaded from plain files under
/// <c>Packaging/</c> via the assembly manifest resources the project embeds,
/// so the assets are a verifiable part of the binary.
/// </summary>
public static class ServiceAssets
{
    /// <summary>The directory the payload installs into.</summary>
    public const string InstallDir = "/opt/scry";

    /// <summary>
    /// These names must match the files the payload actually ships; Install checks for both before
    /// copying.
    /// </summary>
    public const string HostBinaryName = "Scry.Host";
    public const string AgentBinaryName = "Scry.HostAgent";

    /// <summary>The privileged installer wrapper's filename inside <see cref="InstallDir"/>.</summary>
    public const string WrapperName = "scry-install-service";

    /// <summary>The privileged restart wrapper's filename inside <see cref="InstallDir"/>.</summary>
    public const string RestartWrapperName = "scry-restart-service";

    /// <summary>The payload's version marker inside <see cref="InstallDir"/>, written at install.</summary>
    public const string VersionMarkerName = ".version";

    /// <summary>The systemd unit's filename.</summary>
    public const string UnitName = "scry-host.service";

    /// <summary>The service name (without the <c>.service</c> suffix).</summary>
    public const string ServiceName = "scry-host";

    /// <summary>The unit's full installed path.</summary>
    public const string UnitPath = "/etc/systemd/system/scry-host.service";

    /// <summary>The udev ACL rule for <c>/dev/uinput</c>.</summary>
    public const string UdevRulePath = "/etc/udev/rules.d/70-scry-uinput.rules";

    /// <summary>The <c>modules-load.d</c> entry for the uinput kernel module.</summary>
    public const string ModulesLoadPath = "/etc/modules-load.d/scry-uinput.conf";

    /// <summary>The polkit policy the installer wrapper activates against.</summary>
    public const string PolkitPolicyPath =
        "/usr/share/polkit-1/actions/dev.bravely.scry.install-service.policy";

    /// <summary>The persistent install wrapper path.</summary>
    public const string WrapperPath = InstallDir + "/" + WrapperName;

    /// <summary>The persistent root host binary path.</summary>
    public const string HostBinaryPath = InstallDir + "/" + HostBinaryName;

    /// <summary>The payload's recorded version marker.</summary>
    public const string VersionMarkerPath = InstallDir + "/" + VersionMarkerName;

    /// <summary>The group the installer manages; the invoking user is added to it.</summary>
    public const string SocketGroup = "scry";

    /// <summary>The machine-wide state directory, removed on uninstall.</summary>
    public const string MachineStateDir = "/var/lib/scry";

    /// <summary>The kernel module the uinput device requires (normally built in, but can't be assumed).</summary>
    public const string KernelModule = "uinput";

    /// <summary>The embedded <c>scry-host.service</c> unit text (from <c>Packaging/scry-host.service</c>).</summary>
    public static string UnitFile => Read("scry.packaging.scry-host.service");

    /// <summary>The embedded udev ACL rule for <c>/dev/uinput</c> (from <c>Packaging/70-scry-uinput.rules</c>).</summary>
    public static string UdevRule => Read("scry.packaging.70-scry-uinput.rules");

    /// <summary>The embedded <c>modules-load.d</c> entry for the uinput module (from <c>Packaging/scry-uinput.conf</c>).</summary>
    public static string ModulesLoadConf => Read("scry.packaging.scry-uinput.conf");

    /// <summary>The embedded polkit policy the installer wrapper activates against (from <c>Packaging/*.policy</c>).</summary>
    public static string PolkitPolicy =>
        Read("scry.packaging.dev.bravely.scry.install-service.policy");

    /// <summary>The embedded privileged installer wrapper (from <c>Packaging/scry-install-service</c>).</summary>
    public static string InstallWrapper => Read("scry.packaging.scry-install-service");

    /// <summary>The embedded privileged restart wrapper (from <c>Packaging/scry-restart-service</c>).</summary>
    public static string RestartWrapper => Read("scry.packaging.scry-restart-service");

    private static string Read(string logicalName)
    {
        // Load from the current assembly's manifest resources.
        var asm = typeof(ServiceAssets).Assembly;
        // The exception lists every embedded name so a renamed or unembedded resource shows up
        // directly in the failure text.
        using var stream = asm.GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException(
                $"Embedded packaging resource '{logicalName}' is missing. " +
                $"Names: {string.Join(", ", asm.GetManifestResourceNames())}");
        using var reader = new StreamReader(stream);
        // Each property access re-reads the resource; nothing is cached.
        return reader.ReadToEnd();
    }
}
