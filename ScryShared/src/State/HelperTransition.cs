namespace Scry.Shared.State;

/// <summary>A state transition record: new state + optional side-effect hint.</summary>
public sealed record HelperTransition(HelperPhase NewPhase, HelperSideEffect Effect);
