// The seam between the GTK onboarding flow and the platform services.

using BravelyAccount.Offer;
using ScryLinuxHost.Services;

namespace Scry.Onboarding;

/// <summary>
/// Every host read or change the onboarding flow makes goes through this interface, so the GTK
/// screens depend on no concrete service.
/// </summary>
public interface IOnboardingBackend
{
    bool   IsAuthenticated         { get; }
    /// <summary>
    /// Before EntitlementResolved is true, a false here does not mean a Free account.
    /// </summary>
    bool   IsPro                   { get; }
    // False until the first entitlement lookup attempt resolves — guided (gating) onboarding keys
    // off this instead of IsPro so a transient API blip / refresh lag can't offer a paying "Pro"
    // user a Free/Trial plan.
    bool   EntitlementResolved     { get; }
    string SignedInEmail           { get; }
    // Bravely account id of the signed-in user from the session. Empty while no session id is
    // known → the welcome screen's account pill stays hidden.
    string SignedInBravelyAccountId { get; }
    /// <summary>
    /// There is no setter; completion is recorded through MarkOnboardingComplete.
    /// </summary>
    bool   OnboardingCompleted     { get; }
    bool   ShareEnabled            { get; set; }

    Task<AuthResult>                 SignInAsync(AuthProviderHint provider, CancellationToken ct = default);
    Task<InstallTokenSignInResult>   SignInWithInstallTokenAsync(string token, CancellationToken ct = default);
    /// <summary>
    /// This opens checkout for an OfferSlot, while PurchaseAsync opens it for a resolved offer
    /// card.
    /// </summary>
    Task<CheckoutResult>             OpenSlotCheckoutAsync(OfferSlot slot, CancellationToken ct = default);
    // The offer screens required for this install, from the cached entitlement. Cached → safe & instant
    // from the sync page-build path; `OfferScreensAsync` awaits a fetch and returns the same answer.
    ResolvedOfferScreens             OfferScreensNow();
    Task<ResolvedOfferScreens>       OfferScreensAsync();
    // The offer screen's open-checkout for the tapped card. `checkoutOpened` fires the instant the
    // hosted checkout opens in the browser.
    Task<OfferPurchaseOutcome>       PurchaseAsync(ResolvedOfferCard card, Action checkoutOpened, CancellationToken ct = default);
    // When the current hosted-checkout window opened (null if it never opened, or was cleared).
    DateTimeOffset?                  CheckoutOpenedAt { get; }
    Task<PayFirstClaimResult>        ConsumePayFirstClaimAsync(string claimToken, CancellationToken ct = default);
    /// <summary>
    /// The Pending values describe one in-progress purchase. Read them before ClearPendingPurchase,
    /// which drops that pending state.
    /// </summary>
    string                           PendingClaimToken       { get; }
    string                           PendingProvisionalId    { get; }
    string                           PendingOfferSlot        { get; }
    bool                             HasPendingPurchase      { get; }
    void                             ClearPendingPurchase();
    /// <summary>
    /// Both take a token, so a waiting screen can stop the call when the user leaves.
    /// </summary>
    Task<bool>                       PollActivationAsync(CancellationToken ct = default);
    Task<bool>                       RefreshIsProAsync(CancellationToken ct = default);

    // ---- Backend-aware onboarding ----------------------------------------------
    // Server-decided access and trial state for the welcome-back/autostart decisions.
    BravelyAccount.Onboarding.AccessState Access { get; }
    /// <summary>
    /// These are synchronous snapshots for building pages; ReadAccessAsync fetches access again.
    /// </summary>
    BravelyAccount.TrialStatus            Trial  { get; }

    // One access read of the given kind.
    Task<BravelyAccount.Onboarding.AccessState> ReadAccessAsync(BravelyAccount.BravelyEntitlementReadKind kind = BravelyAccount.BravelyEntitlementReadKind.BackgroundUiRefresh, CancellationToken ct = default);
    // No-card trial start and extension.
    Task<BravelyAccount.TrialGrantResult>     StartNoCardTrialAsync(CancellationToken ct = default);
    /// <summary>
    /// Trial start and extension return distinct result types, so callers handle each outcome
    /// separately.
    /// </summary>
    Task<BravelyAccount.TrialExtensionResult> ExtendNoCardTrialAsync(CancellationToken ct = default);
    Task<bool>                       RequestDownloadEmailAsync(string platform, string context, CancellationToken ct = default);
    /// <summary>
    /// After sign-out, the signed-in values above are no longer current for the welcome screen.
    /// </summary>
    Task                             SignOutAsync(CancellationToken ct = default);

    // Captures the signup marketing-consent choices for the app and for the studio product.
    Task                             CaptureMarketingConsentAsync(ConsentChoice app, ConsentChoice studio, CancellationToken ct = default);

    // Marks `accountId` as seen on this device and returns whether it was a new account.
    bool                             MarkAccountSeenReturningWasNew(string accountId);

    // The signup marketing-consent submit, with each check's state passed explicitly.
    Task                             SubmitSignupConsentAsync(bool marketingOptIn, bool defaultChecked, CancellationToken ct = default);
    // Pure capture-environment probe (no prompt / popup).
    CaptureReadiness                 ProbeCaptureReadiness();

    // Opens a URL in the user's default browser.
    void                             OpenSystemBrowser(string url);

    // Onboarding analytics.
    void                             Track(string eventName, IDictionary<string, object>? properties = null);

    /// <summary>
    /// Call this last, once the flow has finished, since OnboardingCompleted reflects it.
    /// </summary>
    void                             MarkOnboardingComplete();
}
