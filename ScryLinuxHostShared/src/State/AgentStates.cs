/*
 * Implements a pure transition table for the agent lifecycle. Given the current phase and an
 * event, it returns the next phase plus a side effect for the caller to carry out; no state is
 * held here. Phase-specific rules are checked first. Then SessionLogoff or ServiceShutdown from
 * any phase moves to ShuttingDown with SendStopSession. Any other unmatched pair leaves the phase
 * unchanged with no effect.
 */
namespace ScryLinuxHost.Shared.State
{
    public sealed record AgentTransition(AgentPhase NewPhase, AgentSideEffect Effect);

    public static class AgentStateMachine
    {
        public static AgentTransition Transition(AgentPhase current, AgentEvent ev)
        {
            switch (current)
            {
                // In Starting, every other event falls to the shared logoff and shutdown check
                // below.
                case AgentPhase.Starting:
                    // In Starting, SocketConnected moves to HandshakePending; a HandshakeOk
                    // there moves to Idle.
                    if (ev == AgentEvent.SocketConnected)
                    {
                        return new AgentTransition(AgentPhase.HandshakePending, AgentSideEffect.None);
                    }
                    break;

                case AgentPhase.HandshakePending:
                    switch (ev)
                    {
                        case AgentEvent.HandshakeOk:
                            return new AgentTransition(AgentPhase.Idle, AgentSideEffect.None);
                        case AgentEvent.HandshakeFailed:
                            // A failed or timed-out handshake kills the agent, while a lost socket
                            // before the handshake completes asks for a respawn.
                            return new AgentTransition(AgentPhase.Dead, AgentSideEffect.KillAgent);
                        case AgentEvent.HandshakeTimeout:
                            return new AgentTransition(AgentPhase.Dead, AgentSideEffect.KillAgent);
                        case AgentEvent.SocketLost:
                            return new AgentTransition(AgentPhase.Dead, AgentSideEffect.Respawn);
                        case AgentEvent.SessionLogoff:
                            return new AgentTransition(AgentPhase.ShuttingDown, AgentSideEffect.SendStopSession);
                        case AgentEvent.ServiceShutdown:
                            return new AgentTransition(AgentPhase.ShuttingDown, AgentSideEffect.SendStopSession);
                    }
                    break;

                case AgentPhase.Idle:
                    switch (ev)
                    {
                        case AgentEvent.StartSession:
                            return new AgentTransition(AgentPhase.SessionActive, AgentSideEffect.None);
                        // Losing the socket while Idle only respawns, because no session is
                        // running to report.
                        case AgentEvent.SocketLost:
                            return new AgentTransition(AgentPhase.Dead, AgentSideEffect.Respawn);
                    }
                    break;

                case AgentPhase.SessionActive:
                    switch (ev)
                    {
                        case AgentEvent.StopSession:
                            return new AgentTransition(AgentPhase.ShuttingDown, AgentSideEffect.SendStopSession);
                        case AgentEvent.CaptureStall:
                            // A capture stall and a burst of input failures both enter Degrading
                            // and try capture recovery, rather than ending the session.
                            return new AgentTransition(AgentPhase.Degrading, AgentSideEffect.AttemptCaptureRecovery);
                        case AgentEvent.InputFailureBurst:
                            return new AgentTransition(AgentPhase.Degrading, AgentSideEffect.AttemptCaptureRecovery);
                        case AgentEvent.SocketLost:
                            // With a live session, socket loss reports an unexpected session death
                            // instead of respawning.
                            return new AgentTransition(AgentPhase.Dead, AgentSideEffect.EmitUnexpectedSessionDeath);
                    }
                    break;

                case AgentPhase.Degrading:
                    switch (ev)
                    {
                        case AgentEvent.DegradingRecovered:
                            return new AgentTransition(AgentPhase.SessionActive, AgentSideEffect.None);
                        case AgentEvent.CaptureBackendFailed:
                            // A failed capture backend ends the session as an unexpected death,
                            // moving to ShuttingDown rather than Dead.
                            return new AgentTransition(AgentPhase.ShuttingDown, AgentSideEffect.EmitUnexpectedSessionDeath);
                        case AgentEvent.StopSession:
                            return new AgentTransition(AgentPhase.ShuttingDown, AgentSideEffect.SendStopSession);
                        case AgentEvent.SocketLost:
                            return new AgentTransition(AgentPhase.Dead, AgentSideEffect.EmitUnexpectedSessionDeath);
                    }
                    break;

                case AgentPhase.ShuttingDown:
                    // Once shutting down, only socket loss advances, to Dead with a respawn
                    // request.
                    if (ev == AgentEvent.SocketLost)
                    {
                        return new AgentTransition(AgentPhase.Dead, AgentSideEffect.Respawn);
                    }
                    break;
            }

            switch (ev)
            {
                case AgentEvent.SessionLogoff:
                case AgentEvent.ServiceShutdown:
                    return new AgentTransition(AgentPhase.ShuttingDown, AgentSideEffect.SendStopSession);
            }

            // For example, StartSession while Starting returns (Starting, None).
            return new AgentTransition(current, AgentSideEffect.None);
        }
    }
}
