/*
 * Adapts the account service, entitlement service, consent services, readiness probe, preferences,
 * analytics and sign-out sequence to the onboarding backend contract, mostly by delegation. Both
 * sign-in paths identify the user in the same order: set the analytics id, log the entitlement
 * service in, refresh the account's Pro state, then refresh entitlement. Checkout and offer
 * purchase both stamp when the browser was asked to open. Several steps catch host faults, log
 * them to the diagnostic buffer and return a degraded or unchanged result so onboarding routing
 * can go on. Browser opening tries a direct xdg-open first, then shell execution.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using ScryLinuxHost.Services;
using Scry.Services;
using AnalyticsService = ScryLinuxHost.Services.AnalyticsService;

namespace Scry.Onboarding;

/// <summary>
/// The real <see cref="IOnboardingBackend"/>: sign-in through
/// <see cref="BravelyAccountService"/>, checkout per explicit slot, poll activation
/// and consume a pay-first claim token after auth completes (the shared
/// BravelyAccount cross-app purchase contract).
/// </summary>
public sealed class LiveOnboardingBackend : IOnboardingBackend
{
    /// <summary>
    /// Collaborators are injected once and held for the object's lifetime; the constructor does no
    /// null checks.
    /// </summary>
    private readonly BravelyAccountService account;
    private readonly EntitlementService entitlement;
    private readonly MarketingConsentService marketing;
    private readonly SignupConsentService signupConsent;
    private readonly CaptureReadinessProbe readiness;
    private readonly OnboardingPreferences prefs;
    private readonly AnalyticsService analytics;
    private readonly SignOutSequence signOut;

    public LiveOnboardingBackend(
        BravelyAccountService account,
        EntitlementService entitlement,
        MarketingConsentService marketing,
        SignupConsentService signupConsent,
        CaptureReadinessProbe readiness,
        OnboardingPreferences prefs,
        AnalyticsService analytics,
        SignOutSequence signOut)
    {
        this.account = account;
        this.entitlement = entitlement;
        this.marketing = marketing;
        this.signupConsent = signupConsent;
        this.readiness = readiness;
        this.prefs = prefs;
        this.analytics = analytics;
        this.signOut = signOut;
    }

    public bool IsAuthenticated => account.IsSignedIn;
    /// <summary>
    /// Only the Paid access kind counts as Pro; every other kind reads false.
    /// </summary>
    public bool IsPro => account.Access.Kind == AccessStateKind.Paid;
    public bool EntitlementResolved => account.HasResolvedAccessVerdict;
    public string? SignedInEmail => account.SignedInEmail;
    public string? SignedInBravelyAccountId => account.SignedInUid;
    public bool OnboardingCompleted => prefs.OnboardingCompleted;

    /// <summary>
    /// Stored in the onboarding preferences, so reads and writes go straight through to them.
    /// </summary>
    public bool ShareEnabled
    {
        get => prefs.ShareEnabled;
        set => prefs.ShareEnabled = value;
    }

    public async Task<AuthResult> SignInAsync(AuthProviderHint provider, CancellationToken ct = default)
    {
        // Identification runs only on success with a non-blank uid; any fault in the steps below
        // propagates to the caller, unlike the install-token path.
        var result = await account.SignInAsync(provider, ct).ConfigureAwait(false);
        if (result.Succeeded && !string.IsNullOrWhiteSpace(result.Uid))
        {
            // Identify right at sign-in so this account's analytics join up.
            analytics.AccountId = result.Uid;
            // The entitlement login comes before both refreshes, so those refreshes run for this
            // uid.
            await entitlement.LogInAsync(result.Uid, ct).ConfigureAwait(false);
            await account.RefreshIsProAsync(ct).ConfigureAwait(false);
            await entitlement.RefreshAsync(ct).ConfigureAwait(false);
        }

        return result;
    }

    public async Task<InstallTokenSignInResult> SignInWithInstallTokenAsync(string token, CancellationToken ct = default)
    {
        // A failed outcome or a blank uid returns the result untouched, with no identification.
        var result = await account.SignInWithInstallTokenAsync(token, ct).ConfigureAwait(false);

        // Identify as on the other sign-in door.
        if (result.Outcome != InstallTokenSignInOutcome.Succeeded || string.IsNullOrWhiteSpace(result.Uid))
            return result;

        try
        {
            analytics.AccountId = result.Uid;
            // These calls use CancellationToken.None, so a caller cancelling after the sign-in
            // already succeeded cannot cut the settle short.
            await entitlement.LogInAsync(result.Uid, CancellationToken.None).ConfigureAwait(false);
            await account.RefreshIsProAsync(CancellationToken.None).ConfigureAwait(false);
            await entitlement.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception identifyFault)
        {
            // Best-effort: the sign-in itself SUCCEEDED, so routing reads entitlement
            // state again.
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "entitlement",
                "Install token sign-in: the entitlement settle after sign-in failed; routing reads it again",
                identifyFault);
        }

        return result;
    }

    public async Task<CheckoutResult> OpenSlotCheckoutAsync(OfferSlot slot, CancellationToken ct = default)
    {
        // The slot is turned into its plan token for the account checkout; only a successful open
        // stamps CheckoutOpenedAt.
        var result = await account.OpenCheckoutAsync(slot.PlanToken(), ct).ConfigureAwait(false);
        if (result.Succeeded)
            CheckoutOpenedAt = DateTimeOffset.UtcNow;
        return result;
    }

    /// <summary>UTC instant the system browser was last asked to open checkout; <c>null</c> until then.</summary>
    public DateTimeOffset? CheckoutOpenedAt { get; private set; }

    /// <summary>
    /// Used by the purchase path's checkout-opened callback, so both checkout routes stamp the same
    /// property.
    /// </summary>
    private void NoteCheckoutOpened() => CheckoutOpenedAt = DateTimeOffset.UtcNow;

    // --- Lab offer setup -------------------------------------------------

    /// <summary>
    /// The CURRENT setup, synchronously — what the paywall builds its cards from.
    /// Built-ins when the manager is not running yet.
    /// </summary>
    public ResolvedOfferScreens OfferScreensNow()
    {
        // A null account or a manager that is not yet running both fall back to the built-in
        // screens.
        var manager = account?.Manager;
        return manager is null ? ScryOffers.BuiltinScreens() : ScryOffers.ScreensNow(manager);
    }

    /// <summary>The full screen pack by the store's one precedence including the lab pin.</summary>
    public Task<ResolvedOfferScreens> OfferScreensAsync()
    {
        var manager = account?.Manager;
        return manager is null
            ? Task.FromResult(ScryOffers.BuiltinScreens())
            : ScryOffers.ScreensAsync(manager);
    }

    public Task<OfferPurchaseOutcome> PurchaseAsync(
        ResolvedOfferCard card,
        Action checkoutOpened,
        CancellationToken ct = default)
        => ScryOffers.PurchaseAsync(account.Manager, card, TryOpenSystemBrowser, () =>
        {
            // The stamp is taken before the caller's action runs, so that action already sees the
            // new CheckoutOpenedAt; a null action is skipped.
            NoteCheckoutOpened();
            checkoutOpened?.Invoke();
        }, ct);

    // --- Pay-first claim-token spine -----------------------------------

    /// <summary>Returns the consumed state plainly — a <c>ConsumeClaimAsync</c> fault degrades to a recoverable result.</summary>
    public async Task<PayFirstClaimResult> ConsumePayFirstClaimAsync(string claimToken, CancellationToken ct = default)
    {
        // A blank or whitespace token never reaches the account service and returns this fixed
        // result.
        if (string.IsNullOrWhiteSpace(claimToken))
            return new PayFirstClaimResult(true, null, null);

        try
        {
            return await account.ConsumeClaimAsync(claimToken, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // a real cancellation must unwind untouched
        }
        catch (Exception hostThrow)
        {
            // A host throw must never escape this spine: treat it as recoverable
            // so a poll or the next launch retries.
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "commerce",
                "ConsumePayFirstClaimAsync: unexpected fault on claim-consume spine (degrading to recoverable)",
                hostThrow);
            // Any non-cancellation fault becomes a recoverable result carrying this user-facing
            // message.
            return PayFirstClaimResult.Recoverable(
                "We couldn't finish syncing your purchase. Please try again.");
        }
    }

    /// <summary>
    /// Pending-purchase state lives in the preferences; these members only read it, and
    /// ClearPendingPurchase below removes it there.
    /// </summary>
    public string? PendingClaimToken => prefs.PendingClaimToken;
    public string? PendingProvisionalId => prefs.PendingProvisionalId;
    public string? PendingOfferSlot => prefs.PendingOfferSlot;
    public bool HasPendingPurchase => prefs.HasPendingPurchase;

    public void ClearPendingPurchase() => prefs.ClearPendingPurchase();

    public async Task<bool> PollActivationAsync(CancellationToken ct = default)
    {
        // Entitlement is refreshed only once activation reports true; a fault in that refresh
        // propagates from here, unlike RefreshIsProAsync.
        var active = await account.PollActivationAsync(ct).ConfigureAwait(false);
        if (active)
            await entitlement.RefreshAsync(ct).ConfigureAwait(false);
        return active;
    }

    public async Task<bool> RefreshIsProAsync(CancellationToken ct = default)
    {
        // A fault in the account refresh propagates; only the entitlement refresh below is caught.
        await account.RefreshIsProAsync(ct).ConfigureAwait(false);
        try
        {
            // The catch below takes every exception, cancellation included, and logs it instead of
            // rethrowing.
            await entitlement.RefreshAsync(ct).ConfigureAwait(false);
        }
        catch (Exception entitlementFault)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "entitlement",
                "RefreshIsProAsync: RC entitlement refresh failed; using account-server Pro signal",
                entitlementFault);
        }

        // The answer comes from the account's access kind, so it reflects the account server even
        // when the entitlement refresh failed.
        return IsPro;
    }

    // --- Keyless TRIAL -------------------------------------------------

    /// <summary>The standing this device last read.</summary>
    public AccessState Access => account.Access;

    /// <summary>The last trial-status read for this account.</summary>
    public TrialStatus? Trial => account.Trial;

    /// <summary>Reads the account's standing for the given read kind.</summary>
    public Task<AccessState> ReadAccessAsync(
        BravelyEntitlementReadKind kind = BravelyEntitlementReadKind.ColdStart,
        CancellationToken ct = default)
        => account.ReadAccessAsync(kind, ct);

    public async Task<TrialGrantResult?> StartNoCardTrialAsync(CancellationToken ct = default)
    {
        // A null result means no grant was made, and the entitlement refresh is then skipped.
        var result = await account.StartNoCardTrialAsync(ct).ConfigureAwait(false);

        // Settle the Pro perks only after a grant the server actually made.
        if (result is not null)
        {
            try
            {
                await entitlement.RefreshAsync(ct).ConfigureAwait(false);
            }
            catch (Exception entitlementFault)
            {
                DiagnosticLogBuffer.Shared.Add(
                    "warn",
                    "commerce",
                    "StartNoCardTrialAsync: RC refresh after the grant failed; the server answer stands",
                    entitlementFault);
            }
        }

        return result;
    }

    public Task<TrialExtensionResult?> ExtendNoCardTrialAsync(CancellationToken ct = default)
        => account.ExtendNoCardTrialAsync(ct);

    public Task<bool> RequestDownloadEmailAsync(string platform, string context, CancellationToken ct = default)
        => account.RequestDownloadEmailAsync(platform, context, ct);

    /// <summary>
    /// Runs the shared sign-out sequence tagged with the "paywall" source.
    /// </summary>
    public Task SignOutAsync(CancellationToken ct = default)
        // Best-effort variant — callers ignore the outcome.
        => signOut.RunBestEffortAsync("paywall", ct);

    /// <summary>
    /// Both consent choices are recorded with the "onboarding_welcome" source.
    /// </summary>
    public Task CaptureMarketingConsentAsync(ConsentChoice app, ConsentChoice studio, CancellationToken ct = default)
        => marketing.CaptureAsync(app, studio, "onboarding_welcome", ct);

    public bool MarkAccountSeenReturningWasNew(string accountId)
        => prefs.MarkAccountSeenReturningWasNew(accountId);

    /// <summary>
    /// All exceptions are swallowed here, cancellation included, so the method always completes
    /// normally.
    /// </summary>
    public async Task SubmitSignupConsentAsync(bool marketingOptIn, bool defaultChecked, CancellationToken ct = default)
    {
        try
        {
            await signupConsent.SubmitAsync(marketingOptIn, defaultChecked, ct).ConfigureAwait(false);
        }
        catch (Exception commerceFault)
        {
            // A host throw must never escape this step; routing continues.
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "consent",
                "SubmitSignupConsentAsync: unexpected fault (routing continues)",
                commerceFault);
        }
    }

    public CaptureReadiness ProbeCaptureReadiness() => readiness.Probe();

    public void OpenSystemBrowser(string url) => TryOpenSystemBrowser(url);

    /// <summary>
    /// Returns false only when both the direct xdg-open launch and the shell-execute launch throw;
    /// a launched process counts as success whatever it then does.
    /// </summary>
    private static bool TryOpenSystemBrowser(string url)
    {
        if (OpenBrowserProcess("xdg-open", url))
            return true;

        // xdg-open failed — fall back to the .NET shell integration.
        try
        {
            // With UseShellExecute the url itself is handed to the platform's shell integration as
            // the thing to open.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // No capable opener.
            return false;
        }
    }

    /// <summary>
    /// Success means the process started; its exit code is never awaited or checked.
    /// </summary>
    private static bool OpenBrowserProcess(string fileName, string url)
    {
        try
        {
            const bool kind = false; // direct exec: no shell indirection for untrusted input
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(fileName, url) { UseShellExecute = kind });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Events go straight to the analytics service, which carries the account id set at sign-in.
    /// </summary>
    public void Track(string eventName, IDictionary<string, object>? properties = null)
        => analytics.Track(eventName, properties);

    /// <summary>
    /// Sets the completed flag in the preferences that OnboardingCompleted reads.
    /// </summary>
    public void MarkOnboardingComplete() => prefs.MarkCompleted();
}
