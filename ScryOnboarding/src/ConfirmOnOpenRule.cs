using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// Confirm-on-open, pure, testable: once the signed-in entitlement is confirmed good, an open
/// of Scry dismisses a sheet over the already-open app — no relaunch, and never a nag. Split
/// from the destination router (MoneySurfaceRouter), which still answers where a surface belongs.
/// </summary>
public static class ConfirmOnOpenRule
{
    /// <summary>Whether a confirmed entitlement dismisses the open money surface: a reachable
    /// subscription always does, a sheet over the app never does, and otherwise the router's
    /// destination for the confirmed state decides.</summary>
    public static bool ShouldDismiss(AccessState confirmed, OpenMoneySurfaceKind open)
    {
        // A reachable subscription dismisses whatever kind of surface is open, so this check has
        // to come before the sheet check below.
        if (confirmed.Kind == AccessStateKind.SubscribedReachable) return true;
        // A sheet over what is already open is an announcement, not a destination — no swap,
        // so the app beneath stays whole.
        if (open == OpenMoneySurfaceKind.SheetOverTheApp) return false;
        // Only a wall gets this far; it is dismissed when the confirmed state now routes to the
        // content.
        return MoneySurfaceRouter.For(confirmed) == MoneySurface.Content;
    }

    /// <summary>Which kind of money surface an offers open from the given origin is.</summary>
    public static OpenMoneySurfaceKind KindFor(OffersOrigin origin) => origin switch
    {
        OffersOrigin.Corridor => OpenMoneySurfaceKind.SheetOverTheApp,
        OffersOrigin.ExperienceHandoff => OpenMoneySurfaceKind.SheetOverTheApp,
        OffersOrigin.LaunchGate => OpenMoneySurfaceKind.SheetOverTheApp,
        _ => OpenMoneySurfaceKind.Wall,
    };
}

/// <summary>What is showing when a corridor open is judged (ConfirmOnOpenRule).</summary>
public enum OpenMoneySurfaceKind
{
    /// <summary>
    /// Any origin not listed in KindFor falls through to Wall, so a new origin behaves as a wall
    /// until it is mapped.
    /// </summary>
    Wall,
    SheetOverTheApp,
}
