namespace Scry.Services;

/// <summary>
/// Turns what the picture is panned by into the remote application's own scroll delta, and keeps
/// the part of it the wire cannot carry.
/// </summary>
/// <remarks>
/// A two-finger drag has to move the application underneath the cursor the same way it would
/// locally. Only whole units are forwarded on each axis; the fractional remainder is kept and
/// added to the next movement, so slow drags still scroll once they add up.
/// </remarks>
public sealed class TouchpadScrollWire
{
    /// <summary>
    /// How many wheel units one unit of picture movement is worth.
    /// </summary>
    public const double UnitsPerPoint = 1.0;

    private double _x;
    private double _y;

    /// <returns>Whole wheel units to forward on each axis; the rest waits.</returns>
    public (int X, int Y) Add(double dx, double dy)
    {
        // A non-finite delta is skipped, so one bad report cannot poison the remainder that
        // carries into every later call.
        if (double.IsFinite(dx)) _x += dx * UnitsPerPoint;
        if (double.IsFinite(dy)) _y += dy * UnitsPerPoint;

        // Truncation rounds toward zero, so the remainder keeps the sign of the movement. For
        // example, -2.7 sends -2 and keeps -0.7, and 2.7 sends 2 and keeps 0.7.
        int x = (int)Math.Truncate(_x);
        int y = (int)Math.Truncate(_y);
        _x -= x;
        _y -= y;
        return (x, y);
    }

    public void Reset()
    {
        _x = 0;
        _y = 0;
    }
}
