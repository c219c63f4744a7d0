using ScryLinuxHost.Services;

namespace ScryLinuxHost.Service.Services;

/// <summary>Control of the compositor's DRM connector state.</summary>
public interface IDrmControl
{
    /// <summary>Whether the DRM debugfs surfaces this control reads and writes are mounted and writable.</summary>
    bool DebugfsWritable { get; }

    /// <summary>Enumerates the connectors revealed by the DRM debugfs surfaces.</summary>
    IReadOnlyList<DrmConnectorInfo> ListConnectors();

    /// <summary>Reads a connector's <c>force</c> state verbatim using its card/connector identity (null when absent).</summary>
    string? ReadForce(string card, string connector);

    /// <summary>Writes an EDID blob to a connector's debugfs node using its card/connector identity.</summary>
    bool WriteEdid(string card, string connector, byte[] edid);

    /// <summary>Clears the connector's EDID override — the inverse of <see cref="WriteEdid"/>.</summary>
    bool ResetEdid(string card, string connector);

    /// <summary>Writes a connector's <c>status</c> switch — e.g. <c>"on"</c>, <c>"off"</c>, or <c>"auto"</c>.</summary>
    bool WriteStatus(string card, string connector, string value);
}
