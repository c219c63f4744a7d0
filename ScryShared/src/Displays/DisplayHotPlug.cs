using System.Collections.Generic;
using Scry.Shared.Ipc;

// What the channel does about Scry's own screen changing under it. The
// channel is single-stream with the newest frame winning (WT-24), so a screen
// whose picture stops, or a socket still reading a display that was just taken
// away, turns into a session that plays nobody at all until it is reconnected.
// Everything here is pure decisions; acting is DisplayHotPlug in the service.
namespace Scry.Shared.Displays;

public static class DisplayHotPlug
{
    // The active window's own display has gone: the capture moves to the
    // device's primary (the console's primary then, the virtual screen on a
    // headless Droplet), and when there is no primary, to the first display that
    // is there. Null MoveCaptureToDisplayId while the screen is still among
    // those reported, or while there is nothing to capture on at all. The
    // payload to send comes from the inventory itself: the service already
    // recaptured before it builds one.
    public readonly record struct Decision(int? MoveCaptureToDisplayId);

    public static Decision Decide(int? activeDisplayId, IReadOnlyList<DisplayInfo> connected)
    {
        // With no active display there is nothing to move.
        if (activeDisplayId is not int active)
            return new Decision(null);

        foreach (var d in connected)
        {
            // The active display is still reported, so the capture stays where it is.
            if (d.Id == active)
                return new Decision(null);
        }

        foreach (var d in connected)
        {
            if (d.Primary)
                return new Decision(d.Id);
        }
        // No primary: the first reported display; an empty list gives null, and nothing is moved.
        return new Decision(connected.Count > 0 ? connected[0].Id : null);
    }

    // The poll: is what is connected still what the service last sent?
    // WT-24 only reacts to an actual WM_DISPLAYCHANGE, so a screen turned off
    // and back at the same mode, or the active display drifting to another one,
    // is news to nobody else. A null lastSent means nothing was ever sent, so
    // whatever is connected now is news.
    public static bool Changed(DisplayInventoryBody? lastSent, DisplayInventoryBody current)
    {
        if (lastSent is null)
            return true;
        // Checked before the lists so a change of active display alone counts as news even when
        // every display matches.
        if (lastSent.ActiveDisplayId != current.ActiveDisplayId)
            return true;
        if (lastSent.ModeChangeable != current.ModeChangeable)
            return true;
        if (lastSent.Displays.Count != current.Displays.Count)
            return true;
        // Compared position by position, so the same displays in a different order also count as
        // changed.
        for (int i = 0; i < current.Displays.Count; i++)
        {
            if (!lastSent.Displays[i].Equals(current.Displays[i]))
                return true;
        }
        return false;
    }

    // Where the active display sits, from the inventory the service sends
    // itself: that list carries the same Scry panels the agent's own
    // walk filters out, whose id the desktop side never reports. The agent's
    // enumeration catches up with a layout change from its next paint check on,
    // which is the direction that is ordinary; the poll only falls silent over
    // it. The other direction, its answer arriving after the apply's inventory
    // and losing, is the one that jams the undo panel: the service announced
    // the new size, the panel kept drawing the old one, and every tap past
    // WT-24's frame cap was refused for nothing having changed since.
    public static bool CaptureMoved(int? activeDisplayId, (int X, int Y, int W, int H)? captured,
        IReadOnlyList<DisplayInfo> connected)
    {
        // Without an active id or a captured rectangle there is nothing to compare, so no move is
        // reported.
        if (activeDisplayId is not int active || captured is not { } c)
            return false;
        foreach (var d in connected)
        {
            if (d.Id != active)
                continue;
            // A display with no position cannot be compared, so it does not count as moved.
            if (d.X is not int x || d.Y is not int y)
                return false;
            // Any difference in origin or size, even one pixel, counts as moved.
            return c.X != x || c.Y != y || c.W != d.Width || c.H != d.Height;
        }
        return false;
    }
}
