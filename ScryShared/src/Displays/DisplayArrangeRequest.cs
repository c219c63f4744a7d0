namespace Scry.Shared.Displays;

/// <summary>One display's requested position, by id, in the arranged set.</summary>
public readonly record struct ArrangePlacement(int Id, int X, int Y);

/// <summary>One display's size, by id.</summary>
public readonly record struct ArrangeDisplay(int Id, int Width, int Height);

/// <summary>
/// Malformed marks a request that could not be read, so it is kept apart from a request that is
/// valid but empty.
/// </summary>
public sealed record DisplayArrangeRequest(
    IReadOnlyList<ArrangePlacement> Displays,
    int? MainId,
    bool Malformed);
