namespace Scry.Shared.State;

/// <summary>Canonical helper streaming state labels (human-readable: "starting", "handshake_pending", "idle", "session_active", "degrading", "shutting_down", "dead").</summary>
public enum HelperPhase
{
    Starting,
    HandshakePending,
    Idle,
    SessionActive,
    Degrading,
    ShuttingDown,
    Dead
}

/// <summary>Events that drive state transitions.</summary>
public enum HelperEvent
{
    HandshakeOk, HandshakeFailed, HandshakeTimeout,
    StartSession, StopSession,
    CaptureStall, InputFailureBurst,
    DegradingRecovered, CaptureBackendFailed,
    PipeLost, SessionLogoff, ServiceShutdown,
}
