using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ScryLinuxHost.Services;

/// <summary>The physical kind of a DRM connector, which bounds the pixel clock it can carry.</summary>
public enum ConnectorKind { Hdmi, DisplayPort, Dvi, Other }

/// <summary>One DRM connector as sysfs/debugfs show it. OverrideBytes is -1 without an EDID override file.</summary>
public sealed record DrmConnectorInfo(string Card, string Name, string Status, bool Enabled, string Driver, string? Force, int OverrideBytes)
{
    public ConnectorKind Kind => Name.StartsWith("HDMI", StringComparison.Ordinal) ? ConnectorKind.Hdmi
        : Name.StartsWith("DP", StringComparison.Ordinal) ? ConnectorKind.DisplayPort
        : Name.StartsWith("DVI", StringComparison.Ordinal) ? ConnectorKind.Dvi
        : ConnectorKind.Other;
}

/// <summary>Which connector a virtual display may take over.</summary>
public static class VirtualConnectorChoice
{
    private static readonly Regex CardName = new("^card[0-9]+$");
    private static readonly Regex ConnectorName = new("^[A-Za-z]+(-[A-Za-z0-9]+)*$");

    /// <summary>Only plain "cardN" / "HDMI-A-1"-style names may be put into a sysfs path.</summary>
    public static bool SafeNames(string card, string connector) =>
        CardName.IsMatch(card) && ConnectorName.IsMatch(connector);

    /// <summary>True when a connected output is driven by the proprietary NVIDIA driver, which ignores debugfs forcing.</summary>
    public static bool DesktopOnNvidia(IReadOnlyList<DrmConnectorInfo> connectors) =>
        connectors.Any(c => c.Driver == "nvidia" && c.Status == "connected");

    /// <summary>The first external connector that is disconnected, off and not already overridden.</summary>
    public static DrmConnectorInfo? Pick(IReadOnlyList<DrmConnectorInfo> connectors) =>
        connectors.FirstOrDefault(c => c.Kind != ConnectorKind.Other && c.Status == "disconnected" && !c.Enabled && c.OverrideBytes <= 0);
}

/// <summary>Whether a virtual display can be added on this machine right now.</summary>
public static class VirtualDisplayListing
{
    public static bool CanAdd(bool workerSupports, bool debugfsWritable, bool statusWritable,
        IReadOnlyList<DrmConnectorInfo> connectors, bool failedThisSession) =>
        workerSupports && debugfsWritable && statusWritable && !failedThisSession
        && !VirtualConnectorChoice.DesktopOnNvidia(connectors) && VirtualConnectorChoice.Pick(connectors) is not null;
}

/// <summary>A detailed timing (pixels, lines, kHz pixel clock).</summary>
public readonly record struct DisplayTiming(int HActive, int HFront, int HSync, int HBlank, int VActive, int VFront, int VSync, int VBlank, int PixelClockKhz);

/// <summary>VESA CVT reduced-blanking (v1) timing.</summary>
public static class CvtReducedBlanking
{
    public static DisplayTiming Compute(int width, int height, double refreshHz)
    {
        const int hBlank = 160, hSync = 32, hFront = 48, vFront = 3, minVBack = 6;
        const double minVBlankUs = 460.0;
        var hActive = width / 8 * 8;
        var vSync = ((double)hActive / height) switch
        {
            var a when Math.Abs(a - 4.0 / 3) < 0.01 => 4,
            var a when Math.Abs(a - 16.0 / 9) < 0.01 => 5,
            var a when Math.Abs(a - 16.0 / 10) < 0.01 => 6,
            var a when Math.Abs(a - 5.0 / 4) < 0.01 || Math.Abs(a - 15.0 / 9) < 0.01 => 7,
            _ => 10,
        };
        var hPeriodUs = (1_000_000.0 / refreshHz - minVBlankUs) / height;
        var vBlank = Math.Max((int)(minVBlankUs / hPeriodUs) + 1, vFront + vSync + minVBack);
        var totalH = hActive + hBlank;
        var clockKhz = (int)(refreshHz * (height + vBlank) * totalH / 250_000.0) * 250;
        return new DisplayTiming(hActive, hFront, hSync, hBlank, height, vFront, vSync, vBlank, clockKhz);
    }
}

/// <summary>Builds the 128-byte EDID that describes a virtual display of one timing.</summary>
public static class VirtualDisplayEdid
{
    /// <summary>The pixel clock the connector kind carries (single-link DVI, HDMI 1.4, DP HBR2).</summary>
    public static int MaxPixelClockKhz(ConnectorKind kind) => kind switch
    {
        ConnectorKind.Hdmi => 340_000,
        ConnectorKind.DisplayPort => 540_000,
        _ => 165_000,
    };

    /// <summary>
    /// The largest size of the same aspect, at most the requested one, whose 60 Hz reduced-blanking
    /// clock fits; null for an empty request or one that never fits.
    /// </summary>
    public static (int Width, int Height)? FitToClock(int width, int height, int maxPixelClockKhz)
    {
        if (width < 320 || height < 200) return null;
        for (var scale = 1.0; scale > 0.2; scale -= 0.05)
        {
            int w = (int)(width * scale) / 8 * 8, h = (int)(height * scale) / 2 * 2;
            if (w >= 320 && h >= 200 && w <= 4095 && h <= 4095 && CvtReducedBlanking.Compute(w, h, 60.0).PixelClockKhz <= maxPixelClockKhz)
                return (w, h);
        }
        return null;
    }

    public static byte[] Build(DisplayTiming t, ConnectorKind kind)
    {
        var e = new byte[128];
        new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 }.CopyTo(e, 0);
        e[8] = 0x4E; e[9] = 0x52;                    // manufacturer "SCR"
        e[10] = 0x01; e[16] = 1; e[17] = 34;         // product 1, week 1 of 2024
        e[18] = 1; e[19] = 4;                        // EDID 1.4
        e[20] = (byte)(0xA0 | (kind == ConnectorKind.DisplayPort ? 5 : kind == ConnectorKind.Hdmi ? 2 : 1));
        int wMm = t.HActive * 254 / 960, hMm = t.VActive * 254 / 960;
        e[21] = (byte)Math.Clamp(wMm / 10, 1, 255); e[22] = (byte)Math.Clamp(hMm / 10, 1, 255);
        e[23] = 0x78; e[24] = 0x06;                  // gamma 2.2; sRGB, preferred timing native
        new byte[] { 0xEE, 0x91, 0xA3, 0x54, 0x4C, 0x99, 0x26, 0x0F, 0x50, 0x54 }.CopyTo(e, 25);
        for (var i = 38; i < 54; i++) e[i] = 1;      // no standard timings
        var d = 54;
        var clock = t.PixelClockKhz / 10;
        e[d] = (byte)clock; e[d + 1] = (byte)(clock >> 8);
        e[d + 2] = (byte)t.HActive; e[d + 3] = (byte)t.HBlank; e[d + 4] = (byte)((t.HActive >> 8) << 4 | (t.HBlank >> 8));
        e[d + 5] = (byte)t.VActive; e[d + 6] = (byte)t.VBlank; e[d + 7] = (byte)((t.VActive >> 8) << 4 | (t.VBlank >> 8));
        e[d + 8] = (byte)t.HFront; e[d + 9] = (byte)t.HSync; e[d + 10] = (byte)((t.VFront & 0xF) << 4 | (t.VSync & 0xF));
        e[d + 11] = (byte)(((t.HFront >> 8) & 3) << 6 | ((t.HSync >> 8) & 3) << 4 | ((t.VFront >> 4) & 3) << 2 | ((t.VSync >> 4) & 3));
        e[d + 12] = (byte)wMm; e[d + 13] = (byte)hMm; e[d + 14] = (byte)((wMm >> 8) << 4 | (hMm >> 8));
        e[d + 17] = 0x1A;                            // digital separate sync, H+ V-
        Descriptor(e, 72, 0xFC, "Scry Virtual");
        Descriptor(e, 90, 0x10, "");
        Descriptor(e, 108, 0x10, "");
        e[127] = (byte)(256 - e.Take(127).Sum(b => b) % 256);
        return e;
    }

    private static void Descriptor(byte[] e, int at, byte tag, string text)
    {
        e[at + 3] = tag;
        if (tag != 0xFC) return;
        var bytes = Encoding.ASCII.GetBytes(text + "\n");
        for (var i = 0; i < 13; i++) e[at + 5 + i] = i < bytes.Length ? bytes[i] : (byte)0x20;
    }

    public static string ToHex(byte[] edid) => Convert.ToHexString(edid).ToLowerInvariant();
}

/// <summary>How long a virtual display outlives the session that asked for it.</summary>
public static class VirtualDisplayGrace
{
    public static TimeSpan Period { get; set; } = TimeSpan.FromSeconds(30);
}

public enum VirtualDisplayRelease { Now, AfterGrace }

/// <summary>The outcome of asking for a virtual display: its display id and size when Ok.</summary>
public sealed record VirtualDisplayResult(bool Ok, int DisplayId, int Width, int Height)
{
    public static readonly VirtualDisplayResult Failed = new(false, 0, 0, 0);
}

/// <summary>
/// The on-disk promise to put a forced connector back: written before the kernel is touched,
/// deleted once it is restored.
/// </summary>
public sealed record VirtualDisplayMarker(string Card, string Connector, string PreviousForce, string? Output = null,
    int ScreenWidth = 0, int ScreenHeight = 0, int ScreenWidthMm = 0, int ScreenHeightMm = 0)
{
    /// <summary>
    /// The status to write back for a connector whose debugfs force read <paramref name="previousForce"/>;
    /// null when it was already forced on (nothing of ours to undo, so it is not taken).
    /// </summary>
    public static string? StatusToRestore(string previousForce) => previousForce.Trim() switch
    {
        "unspecified" or "" => "detect",
        "off" => "off",
        _ => null,
    };
}

public interface IVirtualDisplayMarkerStore
{
    VirtualDisplayMarker? Load();
    void Save(VirtualDisplayMarker marker);
    void Delete();
}

/// <summary>The marker as a JSON file beside the host's other state.</summary>
public sealed class FileVirtualDisplayMarkerStore(string path) : IVirtualDisplayMarkerStore
{
    /// <summary>/var/lib/scry/virtual-display.json, or the runtime fallback dir when not root.</summary>
    public static FileVirtualDisplayMarkerStore Default()
    {
        var dir = "/var/lib/scry";
        if (Environment.UserName != "root" && !Directory.Exists(dir))
            dir = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } r ? r : Path.Combine(Path.GetTempPath(), "scry-run"), "scry");
        return new FileVirtualDisplayMarkerStore(Path.Combine(dir, "virtual-display.json"));
    }

    public VirtualDisplayMarker? Load()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<VirtualDisplayMarker>(File.ReadAllText(path)) : null; }
        catch (Exception) { return null; }
    }

    public void Save(VirtualDisplayMarker marker)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(marker));
    }

    public void Delete()
    {
        try { File.Delete(path); } catch (Exception) { }
    }
}
