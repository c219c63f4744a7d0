namespace Scry.Shared.Displays;

/// <summary>
/// Which display the second window shows, and what a connection request
/// from the client becomes. One decision, named where both ends of the
/// wire can read it.
/// </summary>
/// <remarks>
/// <para>The client half: <see cref="DecideSwitch"/> is what the client
/// does when a switch request is made, and
/// <see cref="KeepsSecondWindow"/> is what it does when a fresh
/// display list arrives — keep the window that still names a connected
/// display that is not the main one.</para>
///
/// <para>The device half: <see cref="Decide"/> turns one wire request
/// into close/show/virtual/refuse. Which display ids exist and which one
/// is ours is the host's knowledge to pass in, so the decision comes over
/// plain collections and values.</para>
/// </remarks>
public static class SecondDisplayChoice
{
    /// <summary>What one connection request is decided against.</summary>
    /// <param name="OwnDevice">Whether the host supports the second
    /// display at all; without it every request is refused.</param>
    /// <param name="MainDisplay">The host display the main window shows
    /// now; the second window never shows it.</param>
    /// <param name="Inventory">The display IDs available to show.</param>
    /// <param name="Current">The second window's current display, when
    /// one shows.</param>
    /// <param name="VirtualDisplay">Our virtual display's ID, when one
    /// has been seen.</param>
    /// <param name="VirtualAvailable">Whether a virtual display can be
    /// provided when nothing else matches.</param>
    public readonly record struct Context(
        bool OwnDevice,
        int? MainDisplay,
        IReadOnlyList<int> Inventory,
        int? Current,
        int? VirtualDisplay = null,
        bool VirtualAvailable = false);

    /// <summary>The outcome of a display switch on the client.</summary>
    public readonly record struct Switch(SwitchKind Kind, int DisplayId, string? Message);

    /// <summary>Where a display switch goes.</summary>
    public enum SwitchKind
    {
        Refuse,
        Main,
        Second,
    }

    /// <summary>Decides one request, <see cref="Context"/>'s device gate
    /// included: an unsupported host answers every request with the
    /// support refusal.</summary>
    public static SecondDisplayPlan Decide(SecondDisplayRequest request, Context context)
    {
        // The support gate comes before every request kind, including Close.
        if (!context.OwnDevice)
        {
            return SecondDisplayPlan.Refuse("support");
        }

        switch (request.Kind)
        {
            case SecondDisplayRequestKind.Close:
                return SecondDisplayPlan.Close;
            case SecondDisplayRequestKind.Invalid:
                // An invalid request carries its own refusal code when it has one. Otherwise it is
                // reported as a capture failure.
                return SecondDisplayPlan.Refuse(request.DetailCode
                    ?? "capture");
        }

        // The size is computed before any branch, so every Virtual outcome below uses the same
        // size.
        var size = VirtualDisplayPolicy.SizeFor(request.Screen);

        if (request.DisplayId is { } requested)
        {
            // The second window never duplicates the main window, even when asked for it by id.
            if (requested == context.MainDisplay)
            {
                return SecondDisplayPlan.Refuse("sameDisplay");
            }

            // Our virtual display, still present and asked for with a
            // screen geometry, is served as virtual; otherwise the
            // inventory decides.
            if (requested == context.VirtualDisplay &&
                request.Screen is not null &&
                context.Inventory.Contains(requested))
            {
                return SecondDisplayPlan.Virtual(size);
            }

            // A requested id that has left the inventory is refused, not replaced with another
            // display.
            return context.Inventory.Contains(requested)
                ? SecondDisplayPlan.Show(requested)
                : SecondDisplayPlan.Refuse("capture");
        }

        // A request without a display id keeps the current display while
        // it is still present and not the main one.
        if (context.Current is { } current &&
            current != context.MainDisplay &&
            context.Inventory.Contains(current))
        {
            // Without screen geometry our virtual display is shown like any other display, not
            // re-sized as virtual.
            if (current == context.VirtualDisplay && request.Screen is not null)
            {
                return SecondDisplayPlan.Virtual(size);
            }
            return SecondDisplayPlan.Show(current);
        }

        // Physical displays are preferred. The first non-main, non-virtual id in inventory order
        // wins.
        foreach (var displayId in context.Inventory)
        {
            if (displayId != context.MainDisplay && displayId != context.VirtualDisplay)
            {
                return SecondDisplayPlan.Show(displayId);
            }
        }

        // Our existing virtual display is reused before a new one is offered.
        if (context.VirtualDisplay is { } virtualDisplay &&
            virtualDisplay != context.MainDisplay &&
            context.Inventory.Contains(virtualDisplay))
        {
            return SecondDisplayPlan.Virtual(size);
        }
        if (context.VirtualAvailable)
        {
            return SecondDisplayPlan.Virtual(size);
        }
        // This is reached only when nothing can be shown and no virtual display can be provided.
        return SecondDisplayPlan.Refuse("noDisplay");
    }

    /// <summary>
    /// Where a switch of slot <paramref name="slot"/> to
    /// <paramref name="requested"/> goes. Pure; the client side of the switch.
    /// </summary>
    public static Switch DecideSwitch(int slot, int requested,
        int? mainDisplay, int? second)
    {
        // Slot 2 is the second window. Every other slot value is treated as the main window.
        if (slot == 2)
        {
            // With no second window present, a switch for it is refused whatever display is
            // requested.
            if (second is null)
            {
                return new Switch(SwitchKind.Refuse, requested,
                    "Couldn't switch displays right now.");
            }
            if (requested == mainDisplay)
            {
                return new Switch(SwitchKind.Refuse, requested,
                    "That display is already open in the other window.");
            }
            return new Switch(SwitchKind.Second, requested, null);
        }

        // The main window may take any display except the one the second window shows. With no
        // second window, nothing is refused.
        if (second is { } other && requested == other)
        {
            return new Switch(SwitchKind.Refuse, requested,
                "That display is already open in the other window.");
        }
        // The main-window switch does not check the id against any display list.
        return new Switch(SwitchKind.Main, requested, null);
    }

    /// <summary>
    /// Whether a window showing <paramref name="secondDisplay"/> keeps
    /// going: only while it is not the main display and is still among the
    /// connected displays. Pure.
    /// </summary>
    public static bool KeepsSecondWindow(int secondDisplay, int? mainDisplayNow,
        IReadOnlyList<Scry.Shared.Ipc.DisplayInfo> connected)
    {
        // When no main display is known, the null never equals an id, so only presence in the
        // connected list decides.
        if (secondDisplay == mainDisplayNow) return false;
        foreach (var display in connected)
            if (display.Id == secondDisplay) return true;
        return false;
    }
}
