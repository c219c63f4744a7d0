using System.Linq;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// Scry's offer SCREENS: the builtin voices and links used as the offline fallback, and the
/// helpers that resolve the current screens and pick a card.
///
/// The one real decision in the block: value_type = Gain — Scry's value lives inside the
/// machine rather than on screen.
/// </summary>
public static class ScryPlanScreens
{
    /// <summary>Whether the onboarding shows its guarantee.</summary>
    public const bool ShowGuarantee = true;

    /// <summary>
    /// Desktop setup card — the SDK's offers block gates on exactly this flag.
    /// </summary>
    public const bool OfferSetupsOnDesktop = true;

    /// <summary>
    /// The resolved screens. Never null: without a manager, or when the manager's read fails,
    /// the builtin screens are resolved instead.
    /// </summary>
    public static ResolvedOfferScreens Current(BravelyAccountManager? manager)
    {
        // Resolves against the builtin screens with no remote setup, so the result never depends
        // on a manager.
        if (manager is null) return OfferScreens.Resolve(Builtin, offerSetup: null);
        // Any exception from the manager falls back to the same builtin resolution.
        try { return manager.OfferSetup.ScreensNow(Builtin); }
        catch { return OfferScreens.Resolve(Builtin, offerSetup: null); }
    }

    /// <summary>
    /// Fetch the catalogue so later reads see remote copy. Best-effort: a failed read leaves the
    /// builtin cards, the offline contract.
    /// </summary>
    public static async Task PrepareAsync(BravelyAccountManager? manager)
    {
        if (manager is null) return;
        // Called only to warm the manager's catalogue; the return value is discarded and later
        // reads go through Current.
        try { await manager.OfferSetup.ScreensAsync(Builtin).ConfigureAwait(false); }
        catch { /* best effort — the builtin cards are the offline contract */ }
    }

    /// <summary>
    /// Whether the screens for this surface open the offers directly — answered by the router.
    /// </summary>
    public static bool OpensOffersDirectly(MoneySurface surface, ResolvedOfferScreens screens)
        => MoneySurfaceRouter.OpensOffersDirectly(surface, screens);

    /// <summary>
    /// The nudge's dwell/cadence as resolved on the screens.
    /// </summary>
    public static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens)
        => screens.Nudge.Cadence;

    /// <summary>
    /// The card a device setup should show: the card set's own match for the copy, otherwise a
    /// card across offers, final and nudge whose store product is the copy's offer product,
    /// preferring the copy's card id.
    /// </summary>
    public static ResolvedOfferCard? CardFor(OfferCardSet cards, OfferSlotCopy copy)
        => cards.CardFor(copy)
            ?? cards.Offers.Concat(cards.Final).Concat(cards.Nudge)
                .Where(c => c.Product.StoreId is { Length: > 0 } product && c.Product.StoreId == copy.OfferProduct)
                .OrderByDescending(c => c.Id == copy.CardId)
                .FirstOrDefault();

    /// <summary>
    /// The hand-wired builtin voices and links — fetched copy uses these as the offline fallback.
    /// </summary>
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        appName:               "Scry",
        slug:                  ScryOnboarding.AppSlug,
        valueType:             AppValueType.Gain,
        showAlreadyPaidLink:   true,
        preselectProduct:      true);
}
