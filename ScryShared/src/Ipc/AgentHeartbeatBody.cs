using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// 1 Hz diagnostics emitted by the agent. Lets Electron show a "what is the agent doing right now?"
/// panel in PoC and Phase 2 without spelunking the agent log file.
/// </summary>
public sealed record AgentHeartbeatBody
{
    /// <summary>
    /// Every property is a plain value or string, so each 1 Hz heartbeat serializes to a small
    /// fixed set of fields.
    /// </summary>
    public AgentHeartbeatBody(int Pid, int SessionId, string Desktop, bool Locked, int ActiveDisplayCount)
    {
        this.Pid = Pid;
        this.SessionId = SessionId;
        this.Desktop = Desktop;
        this.Locked = Locked;
        this.ActiveDisplayCount = ActiveDisplayCount;
    }

    public void Deconstruct(out int Pid, out int SessionId, out string Desktop, out bool Locked, out int ActiveDisplayCount)
    {
        Pid = this.Pid;
        SessionId = this.SessionId;
        Desktop = this.Desktop;
        Locked = this.Locked;
        ActiveDisplayCount = this.ActiveDisplayCount;
    }

    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    [JsonPropertyName("sessionId")]
    public int SessionId { get; init; }

    /// <summary>"Default", "Winlogon", "Other".</summary>
    [JsonPropertyName("desktop")]
    public string Desktop { get; init; }

    /// <summary>
    /// Locked and Desktop are carried separately, and the UI reads them independently.
    /// </summary>
    [JsonPropertyName("locked")]
    public bool Locked { get; init; }

    [JsonPropertyName("activeDisplayCount")]
    public int ActiveDisplayCount { get; init; }
}
