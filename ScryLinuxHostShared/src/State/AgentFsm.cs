namespace ScryLinuxHost.Shared.State;

/// <summary>
/// Agent lifecycle phases:
///
///   spawn agent -> Starting
///   socket connect -> HandshakePending
///   HelloAck status ok -> Idle
///   StartSession -> SessionActive
///   StopSession -> Idle
///   agent unresponsive/tempfail burst -> Degrading
///   session/logoff/service shutdown -> ShuttingDown
///   agent exits/socket lost -> Dead
/// </summary>
public enum AgentPhase
{
    /// <summary>
    /// Starting is the first member, so a default-initialized AgentPhase reads as Starting.
    /// </summary>
    Starting,
    HandshakePending,
    Idle,
    SessionActive,
    Degrading,
    ShuttingDown,
    Dead,
}

/// <summary>
/// Actions the host carries out after a phase transition; None means the transition needs no action
/// beyond changing phase.
/// </summary>
public enum AgentSideEffect
{
    None,
    SendStopSession,
    EmitUnexpectedSessionDeath,
    AttemptCaptureRecovery,
    KillAgent,
    Respawn,
}

/// <summary>
/// Events that drive the agent lifecycle. The ordinals are part of the
/// contract and must not be reordered.
/// </summary>
public enum AgentEvent
{
    /// <summary>
    /// Appending new events at the end keeps existing ordinals valid; inserting anywhere above
    /// shifts every later value.
    /// </summary>
    SocketConnected,
    HandshakeOk,
    HandshakeFailed,
    HandshakeTimeout,
    StartSession,
    StopSession,
    CaptureStall,
    InputFailureBurst,
    DegradingRecovered,
    CaptureBackendFailed,
    SocketLost,
    SessionLogoff,
    ServiceShutdown,
}
