/*
 * Holds the settings sent to the user-agent when a primary capture session starts.
 */
namespace ScryLinuxHost.Service.Ipc;

public sealed record AgentSessionStart(int TargetFps, int MaxDimension, string? PreferredOutput = null, int? MaxBitrateKbps = null, int? MinBitrateKbps = null);
