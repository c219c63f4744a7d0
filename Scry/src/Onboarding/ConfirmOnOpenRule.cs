using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// Confirm on open: the rule applied once the server has confirmed the access state
/// for a money surface that is open.
/// </summary>
public static class ConfirmOnOpenRule
{
    /// <summary>
    /// Dismiss when the confirmed state is Full; otherwise only an open wall dismisses,
    /// and only when the confirmed state now routes to the app. The sheet over the app
    /// never dismisses here.
    /// </summary>
    public static bool ShouldDismiss(AccessState confirmed, OpenMoneySurfaceKind open)
        => confirmed.Kind == AccessStateKind.Full
            || (open != OpenMoneySurfaceKind.SheetOverTheApp
                && MoneySurfaceRouter.For(confirmed) == MoneySurface.App);

    /// <summary>
    /// The open-surface mapping: these origins open the sheet over the app, every other
    /// origin opens the wall.
    /// </summary>
    public static OpenMoneySurfaceKind KindFor(OffersOrigin origin) => origin switch
    {
        OffersOrigin.Updates => OpenMoneySurfaceKind.SheetOverTheApp,
        OffersOrigin.StayClosed => OpenMoneySurfaceKind.SheetOverTheApp,
        OffersOrigin.Settings => OpenMoneySurfaceKind.SheetOverTheApp,
        _ => OpenMoneySurfaceKind.Wall,
    };
}
