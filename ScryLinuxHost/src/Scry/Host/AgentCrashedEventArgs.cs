namespace Scry.Host;

/// <summary>
/// Event args raised when an agent process exits unexpectedly.
/// </summary>
public sealed record AgentCrashedEventArgs(
    int SessionId,
    int? ExitCode,
    string? Reason);
