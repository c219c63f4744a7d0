#if WINDOWS
using System.Diagnostics;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Microsoft.Extensions.Logging;
using Scry.Shared.Logging;

namespace Scry.Services;

/// <summary>The entitlement face the tray, tray popover and settings read (see <see cref="ActivationService"/>).</summary>
public interface IPaywallProvider
{
    /// <summary>Raised on the thread of the read whenever the entitlement's signature changes.</summary>
    event Action? EntitlementChanged;
    bool IsPro { get; }
    bool IsUsable { get; }
    bool EntitlementResolved { get; }
    string? Plan { get; }
    Task RefreshOnFocusAsync();
    Task<ActivationResult> OpenSubscriptionPortalAsync(string source);
}

public enum ActivationResultType { Active, Opened, NoSubscription, AuthRequired, Blocked, Failed }

/// <summary>
/// The WPF client's entitlement service over the account library's manager (the one the
/// <see cref="BravelyAccountObserver"/> owns): it reads the account's access, starts the no-card
/// trial, a purchase or a restore, and tells its readers when the entitlement changes. Every
/// answer comes from the manager's reads; nothing is granted here.
/// </summary>
public sealed class ActivationService : IPaywallProvider, IDisposable
{
    private static readonly TimeSpan BackgroundRefreshEvery = TimeSpan.FromMinutes(15);
    private Timer? _backgroundRefresh;

    private static readonly TimeSpan FocusRefreshFloor = TimeSpan.FromSeconds(30);

    private readonly string _deviceId;
    private readonly ILogger? _logger;
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private BravelyAuthService? _auth;
    private AnalyticsService? _analytics;
    private AccessState _access = AccessState.Unknown;
    private string _signature = "";
    private DateTimeOffset _lastRead;

    public ActivationService(HostDeviceService device, ILogger<ActivationService>? logger = null) : this(device.DeviceId, logger) { }

    public ActivationService(ClientDeviceService device, ILogger<ActivationService>? logger = null) : this(device.DeviceId, logger) { }

    private ActivationService(string deviceId, ILogger? logger)
    {
        _deviceId = deviceId;
        _logger = logger;
    }

    public event Action? EntitlementChanged;

    private static BravelyAccountManager? Manager => (System.Windows.Application.Current as App)?.BravelyAccountObserver?.Manager;

    public void AttachAuthService(BravelyAuthService auth)
    {
        _auth = auth;
        // A new account (or none) changes what this service answers, so each sign-in/out re-reads.
        auth.SignedIn += () => _ = RefreshAsync(true);
        auth.SignedOut += () => _ = RefreshAsync(true);
    }

    public void AttachAnalytics(AnalyticsService analytics) => _analytics = analytics;

    public AccessState AccessState => _access;

    /// <summary>Whether a read has answered (false before the first read and after a failed one).</summary>
    public bool EntitlementResolved => _access.Kind != AccessStateKind.Unresolved;

    /// <summary>A paid plan (not a trial).</summary>
    public bool IsPro => _access.Kind is AccessStateKind.Paid or AccessStateKind.Full or AccessStateKind.ActivePlan
        or AccessStateKind.Entitled or AccessStateKind.SubscribedReachable or AccessStateKind.Grandfathered or AccessStateKind.ActiveDeviceOwner;

    /// <summary>The app may be used: a plan, a grant or a running trial.</summary>
    public bool IsUsable => _access.IsCovered;

    public string? Plan => Manager?.Entitlements.Select(e => e.LookupKey).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));

    public TrialStatus? Trial => Manager?.Trial;

    public BravelyJourney? Journey => Manager?.Journey;

    /// <summary>Changes whenever the access kind, its end or the held entitlements change.</summary>
    public string EntitlementSignature => _signature;

    public bool IsAuthenticated => _auth?.IsSignedIn ?? Manager?.Account is not null;

    public string? BravelyAccountId => Manager?.Account?.BravelyAccountId ?? _auth?.BravelyAccountId;

    public string? BearerToken => _auth?.BearerToken;

    /// <summary>The email a paid plan is held under; null without one.</summary>
    public string? LicensedEmail => IsPro ? Manager?.Account?.Email ?? _auth?.SignedInEmail : null;

    public Task RefreshAsync(bool force = false) => ForceRefreshAllAsync(force);

    /// <summary>A window got focus: re-read unless the last read is recent.</summary>
    public Task RefreshOnFocusAsync()
        => DateTimeOffset.UtcNow - _lastRead < FocusRefreshFloor ? Task.CompletedTask : RefreshAsync(false);

    /// <summary>
    /// Reads the entitlements (from the server when <paramref name="force"/>) and the access. A
    /// failed read leaves the access unresolved, unless <paramref name="fallbackToCache"/> keeps the
    /// last answer.
    /// </summary>
    public async Task ForceRefreshAllAsync(bool force = false, CancellationToken ct = default, bool fallbackToCache = false)
    {
        await _readLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var manager = Manager;
            AccessState access;
            try
            {
                if (manager is null) access = AccessState.Unknown;
                else
                {
                    await manager.GetEntitlementsAsync(force, ct).ConfigureAwait(false);
                    access = await manager.ReadAccessAsync(ct: ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Entitlement read failed");
                DiagnosticLogBuffer.Shared.Warn("Activation", "Entitlement read failed", ex);
                if (fallbackToCache) return;
                access = AccessState.Unknown;
            }
            _lastRead = DateTimeOffset.UtcNow;
            _access = access;
            var keys = manager?.Entitlements.Select(e => e.LookupKey) ?? [];
            var signature = $"{access.Kind}|{access.ExpiresAt:O}|{string.Join(",", keys)}";
            if (signature == _signature) return;
            _signature = signature;
        }
        finally
        {
            _readLock.Release();
        }
        EntitlementChanged?.Invoke();
    }

    /// <summary>Re-reads the entitlement every quarter hour while the app runs.</summary>
    public void StartBackgroundRefresh()
        => _backgroundRefresh ??= new Timer(_ => _ = RefreshAsync(true), null, BackgroundRefreshEvery, BackgroundRefreshEvery);

    public void StopBackgroundRefresh()
    {
        _backgroundRefresh?.Dispose();
        _backgroundRefresh = null;
    }

    public void Dispose()
    {
        StopBackgroundRefresh();
        _readLock.Dispose();
    }

    /// <summary>A confirming read from the server (for a money surface that is open); the answer is also kept.</summary>
    public async Task<AccessState> ConfirmAccessStateAsync(CancellationToken ct)
    {
        await ForceRefreshAllAsync(true, ct, fallbackToCache: true).ConfigureAwait(false);
        return _access;
    }

    /// <summary>The account's entitlements in the maker's other apps (none without an account).</summary>
    public IReadOnlyList<string> CrossAppEntitlements()
        => (System.Windows.Application.Current as App)?.BravelyAccountObserver?.CrossAppEntitlements() ?? [];

    /// <summary>Checkout for an offer slot: the card the offer screens give that slot.</summary>
    public Task<ActivationResult> StartCheckoutAsync(string source, OfferSlot slot, CancellationToken ct)
    {
        var screens = Scry.Onboarding.ScryPlanScreens.Current(Manager);
        var card = OfferCards.Build(screens).Offers.FirstOrDefault(c => EqualityComparer<OfferSlot>.Default.Equals(c.Slot, slot));
        return card is null
            ? Task.FromResult(new ActivationResult { Type = ActivationResultType.Failed, Message = "That plan isn't offered right now." })
            : StartOfferPurchaseAsync(source, card, ct);
    }

    /// <summary>At sign-out: forgets the access read for the previous account.</summary>
    public Task DeactivateAsync()
    {
        _access = AccessState.Unknown;
        _signature = "";
        EntitlementChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Asks the account library for the no-card trial, then re-reads.</summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync(string attemptId, string? installId, CancellationToken ct)
    {
        if (Manager is not { } manager) return null;
        _logger?.LogInformation("No-card trial requested (attempt {Attempt}, install {Install}, device {Device})", attemptId, installId, _deviceId);
        var grant = await manager.StartNoCardTrialAsync(ct).ConfigureAwait(true);
        await ForceRefreshAllAsync(true, ct).ConfigureAwait(true);
        return grant;
    }

    public async Task<TrialExtensionResult?> ExtendTrialAsync(string? attemptId, CancellationToken ct)
    {
        if (Manager is not { } manager) return null;
        var result = await manager.ExtendNoCardTrialAsync(ct).ConfigureAwait(true);
        await ForceRefreshAllAsync(true, ct).ConfigureAwait(true);
        return result;
    }

    /// <summary>Runs the hosted checkout for <paramref name="card"/> in the browser, then re-reads.</summary>
    public async Task<ActivationResult> StartOfferPurchaseAsync(string source, ResolvedOfferCard card, CancellationToken ct)
    {
        if (Manager is not { } manager || manager.Account is null)
            return new ActivationResult { Type = ActivationResultType.AuthRequired, Message = "Sign in to continue." };
        _analytics?.TrackCheckoutOpened(source);
        var runner = new OfferPurchaseRunner(manager, (uri, _) => OpenInBrowser(uri.ToString()));
        var outcome = await runner.RunAsync(card, ct).ConfigureAwait(true);
        await ForceRefreshAllAsync(true, ct, fallbackToCache: true).ConfigureAwait(true);
        return outcome switch
        {
            OfferPurchaseOutcome.Purchased => new ActivationResult { Type = ActivationResultType.Active, IsPro = IsPro, Plan = Plan },
            OfferPurchaseOutcome.Pending => new ActivationResult { Type = ActivationResultType.Opened, Message = "Finish checkout in your browser." },
            OfferPurchaseOutcome.Failed { Reason: OfferPurchaseFailure.Cancelled } => new ActivationResult { Type = ActivationResultType.Blocked, Message = "Checkout was cancelled." },
            _ => new ActivationResult { Type = ActivationResultType.Failed, Message = "Checkout isn't available right now. Please try again later." },
        };
    }

    /// <summary>Re-reads the account's purchases from the server.</summary>
    public async Task<ActivationResult> RestoreAsync(string source, CancellationToken ct)
    {
        if (Manager?.Account is null)
            return new ActivationResult { Type = ActivationResultType.AuthRequired, Message = "Sign in to restore a purchase." };
        await ForceRefreshAllAsync(true, ct).ConfigureAwait(true);
        return IsPro
            ? new ActivationResult { Type = ActivationResultType.Active, IsPro = true, Plan = Plan }
            : new ActivationResult { Type = ActivationResultType.NoSubscription, Message = "No active purchase found on this account." };
    }

    /// <summary>Subscription management is for a paid plan; the account library names no portal address for other states.</summary>
    public Task<ActivationResult> OpenSubscriptionPortalAsync(string source)
        => Task.FromResult(Manager?.Account is null
            ? new ActivationResult { Type = ActivationResultType.AuthRequired, Message = "Sign in to manage your subscription." }
            : !IsPro
                ? new ActivationResult { Type = ActivationResultType.NoSubscription, Message = "There is no subscription on this account to manage." }
                : new ActivationResult { Type = ActivationResultType.Failed, Message = "Subscription management isn't available right now." });

    /// <summary>Asks the account library to email the download link for the platform named <paramref name="platformWire"/> (windows, mac, linux).</summary>
    public async Task<DownloadEmailResult> RequestDownloadEmailAsync(string platformWire, string context, CancellationToken ct)
    {
        if (Manager is not { } manager || manager.Account is null) return DownloadEmailResult.Unavailable;
        if (!Enum.TryParse<DesktopPlatform>(platformWire, ignoreCase: true, out var platform) || platform == DesktopPlatform.Unknown)
            return DownloadEmailResult.Failed;
        return await manager.RequestDownloadEmailAsync(platform, context, ct).ConfigureAwait(false);
    }

    private static Task OpenInBrowser(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
#endif
