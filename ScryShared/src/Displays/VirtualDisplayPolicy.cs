namespace Scry.Shared.Displays;

/// <summary>
/// The virtual second display's device decisions. Pure, so callers
/// answer from one place for size, modes, settings file, ownership and
/// setup status.
/// </summary>
public static class VirtualDisplayPolicy
{
    /// <summary>The driver's device enumerator.</summary>
    public const string Enumerator = "MttVDD";

    /// <summary>Our single device's instance id.</summary>
    public const string InstanceId = "ScrySecondDisplay";

    /// <summary>The device-tree instance path of <see cref="InstanceId"/>.</summary>
    public const string OurDeviceInstanceId =
        @"SWD\" + Enumerator + @"\" + InstanceId;

    /// <summary>The friendly name the user sees; nothing parses it.</summary>
    public const string DisplayName = "Second display";

    /// <summary>The smallest size; anything smaller is scaled up until it
    /// fits these bounds.</summary>
    public const int MinWidth = 640;
    /// <inheritdoc cref="MinWidth"/>
    public const int MinHeight = 480;

    /// <summary>The largest size; anything larger is scaled down
    /// uniformly.</summary>
    public const int MaxWidth = 3840;
    /// <inheritdoc cref="MaxWidth"/>
    public const int MaxHeight = 2400;

    /// <summary>The refresh rate in Hz written for every mode.</summary>
    public const int RefreshHz = 60;

    /// <summary>The last-setup marker's prefix for a setup launch still
    /// pending; the process id follows it.</summary>
    public const string SetupPendingPrefix = "pending:";

    /// <summary>The fixed modes listed beside the requested size.</summary>
    public static readonly IReadOnlyList<PixelSize> FixedModes =
    [
        new(1280, 720), new(1280, 800), new(1366, 768), new(1440, 900),
        new(1512, 982), new(1536, 864), new(1600, 900), new(1680, 1050),
        new(1728, 1117), new(1920, 1080), new(1920, 1200), new(2048, 1152),
        new(2560, 1080), new(2560, 1440), new(2560, 1600), new(3440, 1440),
        new(3840, 2160),
    ];

    /// <summary>The client's screen, scaled uniformly to fit
    /// <see cref="MaxWidth"/> x <see cref="MaxHeight"/>, then grown to at
    /// least <see cref="MinWidth"/> x <see cref="MinHeight"/>, rounded to
    /// whole pixels and clamped. Absent or invalid geometry:
    /// <see cref="DefaultSize"/>.</summary>
    public static PixelSize SizeFor(HostDisplayClientScreen? screen)
    {
        // Zero, negative or absent geometry takes the default size, so the scale factors below
        // never divide by zero.
        if (screen is not { Width: > 0, Height: > 0 } s)
        {
            return DefaultSize;
        }
        double w = s.Width, h = s.Height;

        // Uniform scaling: a per-axis clamp would warp the picture.
        double shrink = Math.Min(1.0,
            Math.Min(MaxWidth / w, MaxHeight / h));
        w *= shrink;
        h *= shrink;

        // Grow is floored at 1.0, so only screens below a minimum are enlarged, again on both axes
        // alike. For 320x240 the factor is max(2.0, 2.0) = 2, which gives 640x480.
        double grow = Math.Max(1.0,
            Math.Max(MinWidth / w, MinHeight / h));
        w *= grow;
        h *= grow;

        // Midpoint values round away from zero, so a scaled 1079.5 becomes 1080.
        int width = (int)Math.Round(w, MidpointRounding.AwayFromZero);
        int height = (int)Math.Round(h, MidpointRounding.AwayFromZero);

        // Clamped after rounding; growing a very narrow or very flat screen
        // can still overshoot a bound.
        int clampedW = Math.Clamp(width, MinWidth, MaxWidth);
        height = Math.Clamp(height, MinHeight, MaxHeight);

        return new PixelSize(clampedW, height);
    }

    /// <summary>The modes one requested size lists: the size itself first,
    /// then <see cref="FixedModes"/> with the repeat skipped.</summary>
    public static IReadOnlyList<PixelSize> ModesFor(PixelSize first) =>
        [first, ..FixedModes.Where(m => m != first)];

    /// <summary>
    /// How the host must move our display to a new size: nothing when the
    /// size is unchanged, <see cref="VirtualResize.InPlace"/> when the size
    /// is among the modes the device was created with, otherwise
    /// <see cref="VirtualResize.Recreate"/>.
    /// </summary>
    public static VirtualResize DecideResize(PixelSize createdFor, PixelSize current,
        PixelSize wanted)
    {
        // An unchanged size wins even when it is not among the created modes.
        if (wanted == current) return VirtualResize.Nothing;
        // Only the modes the device was created with can be switched to without recreating it. Any
        // other size needs a new settings file and a new device.
        return ModesFor(createdFor).Contains(wanted)
            ? VirtualResize.InPlace
            : VirtualResize.Recreate;
    }

    /// <summary>The driver settings file: one monitor, the default GPU,
    /// the global refresh rate, every mode of <see cref="ModesFor"/>, and
    /// the optional features pinned off with the hardware cursor on.</summary>
    public static string SettingsXml(PixelSize first)
    {
        var xml = new System.Text.StringBuilder();
        // Every line ends in CRLF. The literal text, including the fixed option values, is the
        // whole file the driver reads.
        xml.Append("<?xml version='1.0' encoding='utf-8'?>\r\n");
        xml.Append("<vdd_settings>\r\n");
        xml.Append("  <monitors><count>1</count></monitors>\r\n");
        xml.Append("  <gpu><friendlyname>default</friendlyname></gpu>\r\n");
        xml.Append("  <global><g_refresh_rate>").Append(RefreshHz).Append("</g_refresh_rate></global>\r\n");
        xml.Append("  <resolutions>\r\n");
        // Every mode, the requested one first, carries the same refresh rate as the global
        // setting.
        foreach (var mode in ModesFor(first))
        {
            xml.Append("    <resolution><width>").Append(mode.Width)
                .Append("</width><height>").Append(mode.Height)
                .Append("</height><refresh_rate>").Append(RefreshHz)
                .Append("</refresh_rate></resolution>\r\n");
        }
        xml.Append("  </resolutions>\r\n");
        xml.Append("  <options>")
            .Append("<CustomEdid>false</CustomEdid><PreventSpoof>false</PreventSpoof>")
            .Append("<EdidCeaOverride>false</EdidCeaOverride><HardwareCursor>true</HardwareCursor>")
            .Append("<SDR10bit>false</SDR10bit><HDRPlus>false</HDRPlus>")
            .Append("<logging>false</logging><debuglogging>false</debuglogging>")
            .Append("</options>\r\n");
        xml.Append("</vdd_settings>\r\n");
        return xml.ToString();
    }

    /// <summary>Whether an adapter's device interface path belongs to our
    /// device: <c>\\?\a#b#c#{iface-guid}</c> maps back to <c>a\b\c</c>,
    /// which must be <see cref="OurDeviceInstanceId"/>.</summary>
    public static bool IsOurAdapter(string? adapterDevicePath)
    {
        if (string.IsNullOrEmpty(adapterDevicePath)) return false;
        string p = adapterDevicePath;
        // The path prefix is optional. Without it the rest is parsed the same way.
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        // The last "#{" marks the interface class suffix. A path without one is not treated as a
        // device interface path.
        int brace = p.LastIndexOf("#{", StringComparison.Ordinal);
        if (brace < 0) return false;
        // For example, \\?\SWD#MttVDD#ScrySecondDisplay#{...} maps to
        // SWD\MttVDD\ScrySecondDisplay, which matches regardless of case.
        string instance = p[..brace].Replace('#', '\\');
        return string.Equals(instance, OurDeviceInstanceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a device other than ours claims one of the
    /// driver's hardware ids.</summary>
    public static bool IsForeignDevice(string deviceInstanceId,
        IEnumerable<string> hardwareIds)
    {
        // Our own instance is never foreign, even though it carries the driver's hardware ids.
        if (string.Equals(deviceInstanceId, OurDeviceInstanceId,
            StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var id in hardwareIds)
        foreach (var ours in DriverHardwareIds)
        {
            // Any single match among the ids is enough. An empty id list is never foreign.
            if (string.Equals(id, ours, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Who owns the configured driver path: unset when empty,
    /// ours only when it and the recorded path both name our folder,
    /// otherwise foreign.</summary>
    public static VddPathOwner OwnerOf(string? vddPath, string? recordedOurs,
        string ourFolder)
    {
        // Trailing slashes or backslashes and letter case are ignored, so "C:\x\" and "c:\X"
        // compare equal.
        static bool Same(string a, string b) =>
            string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(vddPath)) return VddPathOwner.Unset;
        // Both must name our folder. A matching path with no recorded path counts as foreign, not
        // ours.
        if (Same(vddPath, ourFolder) && recordedOurs is not null && Same(recordedOurs, ourFolder))
            return VddPathOwner.Ours;
        return VddPathOwner.Foreign;
    }

    /// <summary>The setup status: not offered (not x64, or the bundle
    /// absent) beats ready beats declined beats pending (a setup process
    /// named by the marker still alive).</summary>
    public static VirtualDisplaySetupStatus SetupStatusFrom(bool x64,
        bool bundlePresent, bool staged, string? lastSetup,
        Func<int, bool> pendingAlive)
    {
        if (!x64 || !bundlePresent)
            return VirtualDisplaySetupStatus.NotOffered;
        if (staged)
            return VirtualDisplaySetupStatus.Ready;
        // A declined setup outranks a pending marker only because the marker holds one value at a
        // time.
        if (lastSetup == "refused")
            return VirtualDisplaySetupStatus.Declined;
        // A marker whose process id fails to parse is treated as not set up, and the liveness
        // check is never called for it. A pending marker whose process has exited also falls
        // through.
        if (lastSetup is not null &&
            lastSetup.StartsWith(SetupPendingPrefix, StringComparison.Ordinal) &&
            int.TryParse(lastSetup.AsSpan(SetupPendingPrefix.Length),
                out var pid) && pendingAlive(pid))
            return VirtualDisplaySetupStatus.Pending;
        return VirtualDisplaySetupStatus.NotSetUp;
    }

    /// <summary>Whether the pending marker names the setup process this
    /// click started.</summary>
    public static bool PromptStartedByClick(string? lastSetup, int? clickedSetupPid)
    {
        // A missing, zero or negative process id never matches any marker.
        if (clickedSetupPid is { } pid && pid > 0)
        {
            // The id is formatted with invariant culture so the comparison matches the marker text
            // exactly.
            return lastSetup == SetupPendingPrefix +
                pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return false;
    }

    /// <summary>
    /// Returns the first failing check's code in this fixed order, or null when the virtual display
    /// can be used. An unset driver path does not block it.
    /// </summary>
    public static string? WhyUnavailable(VirtualDisplayFacts facts)
    {
        if (!facts.X64)        return "not_x64";
        if (!facts.SoftwareDeviceApi) return "no_swdevice_api";
        if (!facts.BundleIntact)  return "bundle_missing";
        if (!facts.DriverStaged)  return "not_staged";
        if (facts.ForeignDevice)  return "foreign_device";
        if (facts.VddPath == VddPathOwner.Foreign)      return "foreign_vddpath";
        return null;
    }

    /// <summary>The driver's hardware ids.</summary>
    public static readonly IReadOnlyList<string> DriverHardwareIds =
        ["MttVDD", @"Root\MttVDD"];

    /// <summary>The device's grace period.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(5);

    /// <summary>How long a fresh device may take to arrive.</summary>
    public static readonly TimeSpan ArrivalTimeout = TimeSpan.FromSeconds(8);

    /// <summary>The size used when no screen geometry comes along.</summary>
    public static readonly PixelSize DefaultSize = new(1920, 1080);
}

/// <summary>The extent of one <see cref="VirtualDisplayPolicy.SizeFor"/>.</summary>
public readonly record struct PixelSize(int Width, int Height)
{
    public override string ToString() => $"{Width}x{Height}";
}

/// <summary>
/// Immutable virtual display facts.
/// </summary>
public readonly record struct VirtualDisplayFacts(
    bool X64,
    bool SoftwareDeviceApi,
    bool BundleIntact,
    bool DriverStaged,
    bool ForeignDevice,
    VddPathOwner VddPath);
