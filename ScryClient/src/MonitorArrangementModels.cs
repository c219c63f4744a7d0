namespace Scry.Client;

/// <summary>
/// One local monitor for arrangement: identity, size and current native position.
/// </summary>
public sealed record ArrangeDisplay(int Id, string Name, int Width, int Height, int X, int Y)
{
    /// <summary>The right edge.</summary>
    public int Right => X + Width;

    /// <summary>The bottom edge.</summary>
    public int Bottom => Y + Height;

    /// <summary>This display at another origin; everything else unchanged.</summary>
    public ArrangeDisplay At(int x, int y) => this with { X = x, Y = y };
}

/// <summary>
/// The interactive canvas's working state: every local monitor at its current
/// position plus which one is primary (native main.rs ArrangeState's position +
/// main_id — the output combo's selection).
/// </summary>
public sealed record ArrangeLayout(IReadOnlyList<ArrangeDisplay> Displays, int MainId)
{
    /// <summary>No monitors: the canvas is empty (native ArrangeState::empty).</summary>
    public static readonly ArrangeLayout Empty = new([], 0);

    /// <summary>The display with this id, if present.</summary>
    public ArrangeDisplay? Find(int id)
    {
        foreach (var display in Displays)
        {
            // The first display with the id is returned when ids repeat.
            if (display.Id == id) return display;
        }

        return null;
    }

    /// <summary>A new layout with one display replaced (by id).</summary>
    public ArrangeLayout With(ArrangeDisplay moved) => this with
    {
        Displays = [.. Displays.Select(d => d.Id == moved.Id ? moved : d)],
    };
}

/// <summary>
/// The apply status line (native ArrangeState's ok + detail): success detail is
/// grey, a failure red — the status row's two messages.
/// </summary>
public sealed record ArrangeState(bool Ok, string Detail);
