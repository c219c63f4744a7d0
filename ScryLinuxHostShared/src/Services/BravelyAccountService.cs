using System.Text;
using System.Text.Json;
using BravelyAccount;
using BravelyAccount.OAuthClient;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using ScryLinuxHost.Utilities;

namespace ScryLinuxHost.Services;

/// <summary>The sign-in door the user picked.</summary>
public enum AuthProviderHint
{
    Apple,
    Google,
    Email,
}

/// <summary>The outcome of a sign-in: the account's uid and email on success, the message to show otherwise.</summary>
public sealed record AuthResult(bool Succeeded, string? Uid, string? Email, string? ErrorMessage, bool NeedsConsentConfirm = false)
{
    /// <summary>A sign-in; <paramref name="needsConsentConfirm"/> when the app must show its consent step first.</summary>
    public static AuthResult Success(string uid, string? email, bool needsConsentConfirm = false) => new(true, uid, email, null, needsConsentConfirm);

    public static AuthResult Fail(string message) => new(false, null, null, message);
}

/// <summary>How an install-token sign-in ended.</summary>
public enum InstallTokenSignInOutcome
{
    SignedIn,
    /// <summary>The same outcome as <see cref="SignedIn"/>, under the name the onboarding backend checks.</summary>
    Succeeded = SignedIn,
    AlreadySignedIn,
    Rejected,
    Failed,
    Busy,
    Cancelled,
    RecoveryRequired,
}

/// <summary>
/// An install-token sign-in's outcome, the account's uid on success, the message to show otherwise, and whether the
/// token is used up (so a token file holding it can go).
/// </summary>
public sealed record InstallTokenSignInResult(InstallTokenSignInOutcome Outcome, string? Uid = null, string? Message = null, bool SpendsStoredToken = false)
{
    public static InstallTokenSignInResult Failed { get; } = new(InstallTokenSignInOutcome.Failed, Message: "Sign-in with the install token didn't finish. Please try again.");
}

/// <summary>The outcome of opening a checkout: the page that was opened, or why none could be.</summary>
public sealed record CheckoutResult(bool Succeeded, string? CheckoutUrl, string? ErrorMessage = null);

/// <summary>
/// The Linux programs' account facade over the account library's <see cref="BravelyAccountManager"/>: sign-in (browser
/// providers and install tokens), the account's access and trial, checkout and the install-token commands. One per
/// process, created with <see cref="CreateAsync"/>, which restores the saved session.
/// </summary>
public sealed class BravelyAccountService : IAsyncDisposable
{
    /// <summary>The app's slug at the account service (also the name of its secret store).</summary>
    public const string AppSlug = "scry";

    private const string LibVersion = "1.0.0";

    private BravelyAccountService(BravelyAccountManager manager, IBravelyStorage storage)
    {
        Manager = manager;
        Storage = storage;
    }

    public BravelyAccountManager Manager { get; }
    public IBravelyStorage Storage { get; }

    public bool IsSignedIn => Manager.Account is not null;
    public string? SignedInEmail => Manager.Account?.Email;
    public string? SignedInUid => Manager.Account?.BravelyAccountId;

    /// <summary>The account's standing as last read.</summary>
    public AccessState Access => Manager.Access;

    /// <summary>Whether a read has settled the standing (it is not still <see cref="AccessStateKind.Unresolved"/>).</summary>
    public bool HasResolvedAccessVerdict => Manager.Access.Kind != AccessStateKind.Unresolved;

    public TrialStatus? Trial => Manager.Trial;

    /// <summary>Builds the account manager over the app's secret store and restores the saved session (if any).</summary>
    public static async Task<BravelyAccountService> CreateAsync(string deviceId, CancellationToken ct = default)
    {
        var storage = BravelyStorageFactory.CreateDefault(AppSlug);
        var manager = await BravelyAccountManager.CreateAsync(
            BravelyConfig.Production(AppSlug, Constants.Version, LibVersion), storage, httpClient: null, ct: ct).ConfigureAwait(false);
        await manager.EnsureInstallIdAsync(ct).ConfigureAwait(false);
        await manager.RestoreWithResultAsync(ct).ConfigureAwait(false);
        await manager.ReadAccessAsync(BravelyEntitlementReadKind.ColdStart, ct).ConfigureAwait(false);
        return new BravelyAccountService(manager, storage);
    }

    public async Task<AuthResult> SignInAsync(AuthProviderHint provider, CancellationToken ct = default)
    {
        var hint = provider switch
        {
            AuthProviderHint.Apple => ProviderHint.Apple,
            AuthProviderHint.Google => ProviderHint.Google,
            _ => ProviderHint.Email,
        };
        try
        {
            var account = await Manager.SignInAsync(ct, hint).ConfigureAwait(false);
            return AuthResult.Success(account.BravelyAccountId, account.Email);
        }
        catch (BravelyApiException ex)
        {
            return AuthResult.Fail(ex.Message);
        }
    }

    public async Task<InstallTokenSignInResult> SignInWithInstallTokenAsync(string token, CancellationToken ct = default)
    {
        if (IsSignedIn)
            return new InstallTokenSignInResult(InstallTokenSignInOutcome.AlreadySignedIn, SignedInUid);
        try
        {
            var account = await Manager.SignInWithInstallTokenAsync(token, ct).ConfigureAwait(false);
            return new InstallTokenSignInResult(InstallTokenSignInOutcome.SignedIn, account.BravelyAccountId, SpendsStoredToken: true);
        }
        catch (OperationCanceledException)
        {
            return new InstallTokenSignInResult(InstallTokenSignInOutcome.Cancelled);
        }
        catch (BravelyInstallTokenRejectedException)
        {
            // A refused token will never sign in, so whatever holds it may let it go.
            return new InstallTokenSignInResult(InstallTokenSignInOutcome.Rejected,
                Message: "That install token isn't valid any more. Ask for a new one.", SpendsStoredToken: true);
        }
        catch (BravelyApiException ex)
        {
            return new InstallTokenSignInResult(InstallTokenSignInOutcome.Failed, Message: ex.Message);
        }
    }

    /// <summary>Reads the standing afresh; true when it is <see cref="AccessStateKind.Paid"/>.</summary>
    public async Task<bool> RefreshIsProAsync(CancellationToken ct = default)
    {
        var access = await Manager.ReadAccessAsync(BravelyEntitlementReadKind.Forced, ct).ConfigureAwait(false);
        return access.Kind == AccessStateKind.Paid;
    }

    public Task<AccessState> ReadAccessAsync(BravelyEntitlementReadKind kind = BravelyEntitlementReadKind.ColdStart, CancellationToken ct = default)
        => Manager.ReadAccessAsync(kind, ct);

    /// <summary>Whether a purchase has reached the account yet (a fresh read finds it paid).</summary>
    public Task<bool> PollActivationAsync(CancellationToken ct = default) => RefreshIsProAsync(ct);

    /// <summary>Asks for the no-card trial, then re-reads; null when none was granted (the account isn't already entitled either).</summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync(CancellationToken ct = default)
    {
        var result = await Manager.StartNoCardTrialAsync(ct).ConfigureAwait(false);
        await Manager.ReadAccessAsync(BravelyEntitlementReadKind.StartNoCardTrialReread, ct).ConfigureAwait(false);
        return result.Granted || result.AlreadyEntitled ? result : null;
    }

    /// <summary>Asks to extend the no-card trial, then re-reads; null when it wasn't extended.</summary>
    public async Task<TrialExtensionResult?> ExtendNoCardTrialAsync(CancellationToken ct = default)
    {
        var result = await Manager.ExtendNoCardTrialAsync(ct).ConfigureAwait(false);
        await Manager.ReadAccessAsync(BravelyEntitlementReadKind.ExtendTrialReread, ct).ConfigureAwait(false);
        return result.Extended ? result : null;
    }

    public Task<PayFirstClaimResult> ConsumeClaimAsync(string claimToken, CancellationToken ct = default)
        => Manager.ConsumeClaimAsync(claimToken, ct);

    /// <summary>
    /// Opens the checkout for a plan. The account library hands out no checkout, so it answers that checkout isn't
    /// available (the purchase stays unmade).
    /// </summary>
    public Task<CheckoutResult> OpenCheckoutAsync(string planToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(IsSignedIn
            ? new CheckoutResult(false, null, "Checkout isn't available right now.")
            : new CheckoutResult(false, null, "Sign in to choose a plan."));
    }

    public Task<CheckoutResult> OpenCheckoutAsync(OfferSlot slot, CancellationToken ct = default)
        => OpenCheckoutAsync(slot.PlanToken(), ct);

    /// <summary>The customer-portal page for managing a subscription; none without a subscription.</summary>
    public Task<string?> GetSubscriptionPortalUrlAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    /// <summary>Emails a download link for another platform; the account library sends no mail, so nothing is sent.</summary>
    public Task<bool> RequestDownloadEmailAsync(string platform, string context, CancellationToken ct = default) => Task.FromResult(false);

    public async Task<IReadOnlyList<string>> GetAccountEntitlementLookupKeysAsync(CancellationToken ct = default)
    {
        var all = await Manager.GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
        return all.ActiveEntitlements ?? [];
    }

    /// <summary>
    /// The bearer token the relay knows this account by: JWT-shaped (unsigned) with the account's uid and email as
    /// claims. Null while signed out.
    /// </summary>
    public Task<string?> GetIdTokenAsync()
    {
        if (Manager.Account is not { } account) return Task.FromResult<string?>(null);
        static string Part(object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var token = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new { sub = account.BravelyAccountId, email = account.Email }) + ".";
        return Task.FromResult<string?>(token);
    }

    public Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(int? expiresInMinutes, int? maxUses, string? label, CancellationToken ct = default)
        => Manager.CreateInstallTokenAsync(expiresInMinutes, maxUses, label, ct);

    public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(CancellationToken ct = default)
        => Manager.ListInstallTokensAsync(ct);

    public Task RevokeInstallTokenAsync(string id, CancellationToken ct = default) => Manager.RevokeInstallTokenAsync(id, ct);

    public Task<int> RevokeAllInstallTokensAsync(CancellationToken ct = default) => Manager.RevokeAllInstallTokensAsync(ct);

    public Task SignOutAsync() => Manager.SignOutAsync();

    public ValueTask DisposeAsync() => Manager.DisposeAsync();
}
