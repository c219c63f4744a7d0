namespace Scry.Shared.Displays;

// The pure policy that lets the controller move displays, kept free of any Windows API so
// the whole decision is testable: what to read before changing anything, in what order to
// write, and what to do when a change fails. The platform adapter performs the
// configuration transaction it is handed.

/// <summary>One display's target position in the arranged set.</summary>
public readonly record struct DisplayMove(string Device, int X, int Y, bool Main);

/// <summary>
/// The outcome of a transactional apply. Nothing is partial: either the arrangement took
/// effect, or it did not and the displays were restored where they were. RolledBack is what
/// tells the operator there was something to undo.
/// </summary>
public sealed record DisplayArrangeOutcome(bool Ok, bool RolledBack, IReadOnlyList<string> Calls);

public static class DisplayArrangeApply
{
    /// <summary>
    /// Apply a set of moves as one transaction: record every display's position first,
    /// stage every move, then take effect in one call. If anything fails, restore the
    /// recorded positions and put the recorded main display back, in the same manner, so
    /// a failed change does not leave the host further away from how it started.
    /// <see cref="DisplayArrangeOutcome.Calls"/> records the sequence for a test.
    /// </summary>
    public static DisplayArrangeOutcome Run(IDisplayPositionSystem system, IReadOnlyList<DisplayMove> moves)
    {
        // Calls is a log of every step, in order, so a test can check the sequence.
        var calls = new List<string>();
        // Device names are matched without regard to case, both here and when finding the main
        // display during rollback.
        var before = new Dictionary<string, (int X, int Y)>(StringComparer.OrdinalIgnoreCase);
        foreach (var move in moves)
        {
            var at = system.Read(move.Device);
            calls.Add($"read {move.Device} -> {(at is { } p ? $"({p.X},{p.Y})" : "failed")}");
            if (at is not (int x, int y))
            {
                // Read first, and change nothing if it cannot all be read. There is
                // nothing to restore an unread position to.
                return new DisplayArrangeOutcome(false, false, calls);
            }

            // A device listed twice keeps only its last read position.
            before[move.Device] = (x, y);
        }

        // The old main display is taken to be whichever one sits at (0,0). If none does, this is
        // null and no display is restored as main.
        var oldMain = before.FirstOrDefault(kv => kv.Value is { X: 0, Y: 0 }).Key;
        // The new main display is staged first; the others keep their listed order.
        foreach (var move in moves.OrderByDescending(m => m.Main))
        {
            var staged = system.Stage(move.Device, move.X, move.Y, move.Main);
            calls.Add($"stage {move.Device} ({move.X},{move.Y}){(move.Main ? " main" : "")} -> {staged}");
            // Any nonzero stage result aborts before the apply, and the restore covers every
            // recorded display, even those not yet staged.
            if (staged != 0)
            {
                return RollBack(system, before, oldMain, calls);
            }
        }

        var applied = system.ApplyStaged();
        calls.Add($"apply -> {applied}");
        return applied == 0
            ? new DisplayArrangeOutcome(true, false, calls)
            : RollBack(system, before, oldMain, calls);
    }

    private static DisplayArrangeOutcome RollBack(
        IDisplayPositionSystem system,
        Dictionary<string, (int X, int Y)> before,
        string oldMain,
        List<string> calls)
    {
        var allRestored = true;
        // Put the main display back first, so the origin is never left on a display that
        // is about to be repositioned.
        foreach (var (device, (x, y)) in before.OrderByDescending(kv => string.Equals(kv.Key, oldMain, StringComparison.OrdinalIgnoreCase)))
        {
            var main = string.Equals(device, oldMain, StringComparison.OrdinalIgnoreCase);
            var result = system.Stage(device, x, y, main);
            calls.Add($"restore {device} ({x},{y}){(main ? " main" : "")} -> {result}");
            // A failed restore does not stop the loop, so every display is still attempted.
            allRestored &= result == 0;
        }

        var applied = system.ApplyStaged();
        calls.Add($"apply -> {applied}");
        // Ok is always false here; RolledBack is true only when every restore and the final apply
        // returned zero.
        return new DisplayArrangeOutcome(false, allRestored && applied == 0, calls);
    }
}
