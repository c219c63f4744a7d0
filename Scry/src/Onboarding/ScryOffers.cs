using System;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using BravelyAccount.Offer;
using ScryLinuxHost.Services;

namespace Scry.Onboarding;

/// <summary>
/// Scry's offer conformance: build the pack from launch (built-ins when no
/// setup has landed), draw it from the store's one precedence including the lab pin,
/// and carry the tapped card through the SDK's purchase runner.
/// </summary>
public static class ScryOffers
{
    /// <summary>Desktop sales copy and Setups media.</summary>
    public const bool OfferSetupsOnDesktop = true;

    /// <summary>The money-back guarantee line rides checkout.</summary>
    public const bool ShowGuarantee = true;

    /// <summary>The built-in screens, resolved without any setup.</summary>
    public static ResolvedOfferScreens BuiltinScreens() => OfferScreens.Resolve(Builtin);

    /// <summary>The paywall's synchronous draw: the CURRENT pack off the store, built-ins when unrun.</summary>
    public static ResolvedOfferScreens ScreensNow(BravelyAccountManager manager)
    {
        try
        {
            var setup = manager.OfferSetup;
            // The stored setup is used only when it is pinned or has a latest result; otherwise
            // the built-ins are drawn directly without touching it.
            return setup.IsPinned || setup.Latest is not null ? setup.ScreensNow(Builtin) : BuiltinScreens();
        }
        catch (Exception screensFault)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "commerce",
                "Offer setup read failed; drawing the built-in plan screens.",
                screensFault);
            // Any read failure falls back to the built-ins, so the paywall always has cards to
            // draw.
            return BuiltinScreens();
        }
    }

    /// <summary>The precedence the store itself uses (lab pin included).</summary>
    public static async Task<ResolvedOfferScreens> ScreensAsync(BravelyAccountManager manager)
    {
        try
        {
            return await manager.OfferSetup.ScreensAsync(Builtin).ConfigureAwait(false);
        }
        catch (Exception screensFault)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "commerce",
                "Offer setup resolve failed; drawing the built-in plan screens.",
                screensFault);
            return BuiltinScreens();
        }
    }

    /// <summary>
    /// THE PURCHASE PATH: open the card's checkout address in the system browser
    /// and let the SDK's purchase runner carry the card to its outcome.
    /// </summary>
    public static Task<OfferPurchaseOutcome> PurchaseAsync(
        BravelyAccountManager manager,
        ResolvedOfferCard card,
        Func<string, bool> openBrowser,
        Action checkoutOpened,
        CancellationToken ct)
    {
        // The runner receives a browser opener that reports failure by throwing, because
        // openBrowser only returns a bool; the cancellation token argument is ignored.
        var runner = new OfferPurchaseRunner(
            manager,
            (uri, _) => openBrowser(uri.ToString())
                ? Task.CompletedTask
                : throw new InvalidOperationException("The system browser did not open."));
        // The caller's callback fires only when the runner raises CheckoutOpened, not when this
        // method is called.
        runner.CheckoutOpened += (_, _) => checkoutOpened?.Invoke();
        return runner.RunAsync(card, ct);
    }

    /// <summary>Scry's built-in desktop plan set.</summary>
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        "Scry",
        "scry",
        AppValueType.Desktop,
        OfferSetupsOnDesktop,
        null,
        null,
        null,
        ShowGuarantee);
}
