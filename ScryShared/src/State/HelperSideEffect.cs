namespace Scry.Shared.State;

/// <summary>What the service must do as a <see cref="HelperTransition"/> is taken.</summary>
public enum HelperSideEffect
{
    None,
    KillAgent,
    SendStopSession,
    AttemptCaptureRecovery,
    EmitUnexpectedSessionDeath,
    Respawn,
}
