/*
 * Maps a helper phase and an incoming event to the next phase plus a side-effect hint, using one
 * tuple switch with no I/O or shared state. Callers keep the current phase themselves, pass it in
 * with each event, store the returned NewPhase and act on the Effect. Pairs that no arm names
 * return the same phase with no effect, so unexpected events can be fed in without changing state.
 */
using Scry.Shared;

namespace Scry.Shared.State;

/// <summary>Pure helper streaming-state transitions. No I/O; no Win32. Invalid transitions leave the phase unchanged.</summary>
public static class HelperStateMachine
{
    /// <summary>
    /// Arms are tried top to bottom. SessionLogoff and ServiceShutdown appear in no specific pair,
    /// so their wildcard arms match in every phase, including Dead. For example, (Dead,
    /// SessionLogoff) returns ShuttingDown with SendStopSession. PipeLost differs by phase: (Idle,
    /// PipeLost) returns Dead with Respawn, while (SessionActive, PipeLost) returns Dead with
    /// EmitUnexpectedSessionDeath. (Dead, PipeLost) reaches the final discard and stays Dead with
    /// None.
    /// </summary>
    public static HelperTransition Transition(HelperPhase current, HelperEvent ev) =>
        (current, ev) switch
        {
            // Handshake success.
            (HelperPhase.Starting, HelperEvent.HandshakeOk) => new(HelperPhase.HandshakePending, HelperSideEffect.None),

            // Handshake OK → Idle.
            (HelperPhase.HandshakePending, HelperEvent.HandshakeOk) => new(HelperPhase.Idle, HelperSideEffect.None),

            // Handshake failure.
            (HelperPhase.HandshakePending, HelperEvent.HandshakeFailed) => new(HelperPhase.Dead, HelperSideEffect.KillAgent),
            (HelperPhase.HandshakePending, HelperEvent.HandshakeTimeout) => new(HelperPhase.Dead, HelperSideEffect.KillAgent),

            // StartSession.
            (HelperPhase.Idle, HelperEvent.StartSession) => new(HelperPhase.SessionActive, HelperSideEffect.None),

            // StopSession from SessionActive.
            (HelperPhase.SessionActive, HelperEvent.StopSession) => new(HelperPhase.ShuttingDown, HelperSideEffect.SendStopSession),

            // Capture stall/burst from SessionActive → Degrading.
            (HelperPhase.SessionActive, HelperEvent.CaptureStall) => new(HelperPhase.Degrading, HelperSideEffect.AttemptCaptureRecovery),
            (HelperPhase.SessionActive, HelperEvent.InputFailureBurst) => new(HelperPhase.Degrading, HelperSideEffect.AttemptCaptureRecovery),

            // Degrading recovery paths.
            (HelperPhase.Degrading, HelperEvent.DegradingRecovered) => new(HelperPhase.SessionActive, HelperSideEffect.None),
            (HelperPhase.Degrading, HelperEvent.CaptureBackendFailed) => new(HelperPhase.ShuttingDown, HelperSideEffect.EmitUnexpectedSessionDeath),

            // Degrading StopSession.
            (HelperPhase.Degrading, HelperEvent.StopSession) => new(HelperPhase.ShuttingDown, HelperSideEffect.SendStopSession),

            // PipeLost edge cases.
            (HelperPhase.Idle, HelperEvent.PipeLost) => new(HelperPhase.Dead, HelperSideEffect.Respawn),
            (HelperPhase.SessionActive, HelperEvent.PipeLost) => new(HelperPhase.Dead, HelperSideEffect.EmitUnexpectedSessionDeath),
            (HelperPhase.Degrading, HelperEvent.PipeLost) => new(HelperPhase.Dead, HelperSideEffect.EmitUnexpectedSessionDeath),
            (HelperPhase.ShuttingDown, HelperEvent.PipeLost) => new(HelperPhase.Dead, HelperSideEffect.Respawn),
            (HelperPhase.HandshakePending, HelperEvent.PipeLost) => new(HelperPhase.Dead, HelperSideEffect.Respawn),

            // SessionLogoff / ServiceShutdown in any phase are recorded as ShuttingDown + SendStopSession.
            (_, HelperEvent.SessionLogoff) => new(HelperPhase.ShuttingDown, HelperSideEffect.SendStopSession),
            (_, HelperEvent.ServiceShutdown) => new(HelperPhase.ShuttingDown, HelperSideEffect.SendStopSession),

            // Unknown → no state change.
            _ => new(current, HelperSideEffect.None),
        };
}
