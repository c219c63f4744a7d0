/*
 * Lists DRM connectors and drives their sysfs and debugfs control files. ListConnectors scans the
 * sysfs root for card*-* directories. For each one it combines the connector's status and enabled
 * files, the name of the card's driver symlink, the debugfs force value and the size of the EDID
 * override. Writes go to debugfs edid_override, which takes either raw EDID bytes or "reset", and
 * to the sysfs status file. A card's debugfs directory is its name without "card", so card0 maps
 * to dri/0. I/O errors are turned into false, null, an empty string or -1 instead of being thrown.
 */
using ScryLinuxHost.Services;

namespace ScryLinuxHost.Service.Services;

/// DRM connectors via sysfs and debugfs. DebugfsWritable reports whether THIS
/// process can write the root-owned override file. Roots injectable; every call
/// checks the card/connector names with VirtualConnectorChoice.SafeNames.
public sealed class SysfsDrmControl : IDrmControl
{
    private readonly string sysDrm;
    private readonly string debugDri;
    private readonly Func<bool> isRoot;

    public SysfsDrmControl(string sysDrm = "/sys/class/drm",
                           string debugDri = "/sys/kernel/debug/dri",
                           Func<bool>? isRoot = null)
    {
        this.sysDrm = sysDrm;
        this.debugDri = debugDri;
        // By default the process privilege flag is used. Tests can inject an alternative.
        this.isRoot = isRoot ?? (() => Environment.IsPrivilegedProcess);
    }

    public bool DebugfsWritable
    {
        get
        {
            try
            {
                // Only the first edid_override found is probed, and its result stands for all
                // cards.
                if (!isRoot() || !Directory.Exists(debugDri)) return false;
                foreach (var card in Directory.GetDirectories(debugDri))
                    foreach (var conn in Directory.GetDirectories(card))
                    {
                        var p = Path.Combine(conn, "edid_override");
                        if (File.Exists(p)) return CanOpenForWrite(p);
                    }
                return false;
            }
            catch { return false; }
        }
    }

    /// Write-open probe without retaining the handle.
    internal static bool CanOpenForWrite(string path)
    {
        try
        {
            // FileMode.Open throws when the file is missing, which yields false. The handle is
            // disposed as soon as the method returns.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            return true;
        }
        catch { return false; }
    }

    public IReadOnlyList<DrmConnectorInfo> ListConnectors()
    {
        var list = new List<DrmConnectorInfo>();
        try
        {
            foreach (var path in Directory.GetDirectories(sysDrm, "card*-*"))
            {
                var name = Path.GetFileName(path);
                // The name is split at the first dash, so "card0-HDMI-A-1" gives card "card0" and
                // connector "HDMI-A-1". A name that starts with a dash is skipped.
                var dash = name.IndexOf('-');
                if (dash <= 0) continue;
                var card = name[..dash];
                var connector = name[(dash + 1)..];
                // Entries whose names fail the check are left out of the list without any error.
                if (!VirtualConnectorChoice.SafeNames(card, connector)) continue;
                var status = Read(Path.Combine(path, "status")) ?? string.Empty;
                // The connector counts as enabled only when the trimmed file text is exactly
                // "enabled".
                var enabled = string.Equals(Read(Path.Combine(path, "enabled")), "enabled", StringComparison.Ordinal);
                list.Add(new DrmConnectorInfo(card, connector, status, enabled, Driver(card), ReadForce(card, connector), OverrideBytes(card, connector)));
            }
        }
        catch { }
        // If enumeration throws partway through, the connectors gathered before the failure are
        // still returned.
        return list;
    }

    public string? ReadForce(string card, string connector)
    {
        if (!VirtualConnectorChoice.SafeNames(card, connector)) return null;
        return Read(Path.Combine(DebugDir(card), connector, "force"));
    }

    public bool WriteEdid(string card, string connector, byte[] edid)
        => VirtualConnectorChoice.SafeNames(card, connector)
            && Write(Path.Combine(DebugDir(card), connector, "edid_override"), edid);

    public bool ResetEdid(string card, string connector)
        => VirtualConnectorChoice.SafeNames(card, connector)
            && Write(Path.Combine(DebugDir(card), connector, "edid_override"), "reset"u8.ToArray());

    /// <summary>
    /// Only these four status strings are written. Any other value returns false without touching
    /// the file.
    /// </summary>
    public bool WriteStatus(string card, string connector, string value)
        => VirtualConnectorChoice.SafeNames(card, connector)
            && value is "on" or "off" or "detect" or "on-digital"
            && Write(Path.Combine(sysDrm, card + "-" + connector, "status"), System.Text.Encoding.ASCII.GetBytes(value));

    private string DebugDir(string card) => Path.Combine(debugDri, card["card".Length..]);

    private int OverrideBytes(string card, string connector)
    {
        try
        {
            var p = Path.Combine(DebugDir(card), connector, "edid_override");
            // Returns -1 when the file is absent or unreadable, so a missing file is distinguished
            // from an empty one, which returns 0.
            return File.Exists(p) ? File.ReadAllBytes(p).Length : -1;
        }
        catch { return -1; }
    }

    private string Driver(string card)
    {
        try
        {
            // Only the last component of the driver symlink target is kept, so ".../drivers/xyz"
            // gives "xyz".
            var target = new FileInfo(Path.Combine(sysDrm, card, "device", "driver")).LinkTarget;
            return target is null ? string.Empty : Path.GetFileName(target);
        }
        catch { return string.Empty; }
    }

    private static string? Read(string path)
    {
        // Trimming removes the trailing newline that these files end with.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    // FileShare.ReadWrite + not FileMode.Create: sysfs/debugfs knobs must be opened
    // in place, never truncated/replaced.
    private static bool Write(string path, byte[] bytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            // The whole buffer is written in a single call, then flushed before the stream is
            // disposed.
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            return true;
        }
        catch { return false; }
    }
}
