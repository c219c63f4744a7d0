namespace Scry.Client;

/// <summary>
/// Identifies one connection attempt: the session id plus a monotonic attempt
/// counter. Callbacks, WebSocket messages, and timers are fenced by comparing
/// against this generation before mutating, so stale messages from an abandoned
/// attempt no-op.
/// </summary>
internal sealed record SignalGeneration(string SessionId, int AttemptId)
{
    /// <summary>
    /// Not part of the equality fence by intent alone: as a record property it takes part in value
    /// equality, so two generations differing only here compare unequal.
    /// </summary>
    public int LifeConnection { get; init; }
}
