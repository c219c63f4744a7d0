namespace Scry.Onboarding;

/// <summary>The visible guide's position in Scry's declared steps.</summary>
public interface IScryExperienceCursor
{
    /// <summary>The current step id, or null when there is none.</summary>
    string? CurrentStepId { get; }

    /// <summary>Moves to the next step; false when the guide does not move on.</summary>
    bool Advance();
}
