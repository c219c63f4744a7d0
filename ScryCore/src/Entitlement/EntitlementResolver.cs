using System;
using System.Threading;
using System.Threading.Tasks;
using Bravely.RevenueCat;
using BravelyAccount;
using Scry.Core.Diagnostics;

namespace Scry.Core.Entitlement;

/// <summary>
/// Orchestrates IAP entitlement (Story 4.1, FR8/FR45/FR61): SCRY's own <c>ba_…</c> account
/// (via <see cref="BravelyAccount.BravelyAccountManager"/>) + RevenueCat as the receipt
/// engine (via <see cref="RevenueCatClient"/>) + this item's fail-open, offline-grace-backed
/// Pro resolution. Pro while the RC <c>CustomerInfoUpdated</c> signal
/// carries an unexpired, *allowlisted* entitlement OR the BA-side facade carries
/// an unexpired, allowlisted pro entitlement — fail-open either way (neither ever downgrades
/// the other). Without either live signal, a previously verified Pro state stays Pro within
/// the configured offline grace. Never gates capture/processing/review/export — it just
/// maintains that truth.
/// </summary>
/// <remarks>
/// Concurrency: <see cref="InitializeAsync"/> applies the local cache before any network
/// work; the periodic background refresh (<see cref="StartBackgroundRefresh"/>) and
/// identity-change handling run on the thread pool, and <see cref="EntitlementChanged"/> is
/// notified on the injected <see cref="IEntitlementDispatcher"/> (default: inline on the
/// raising thread — no UI dependency from here).
/// 
/// <see cref="IsPro"/>, <see cref="Snapshot"/>, and
/// <see cref="InitializeAsync"/>/<see cref="LogInAsync"/>/<see cref="RefreshAsync"/>/
/// <see cref="LogOutAsync"/> are safe to call from any thread at any time; state changes are
/// serialized through <see cref="_stateLock"/>. Injected emission only
/// (<c>entitlement_refreshed</c> / <c>entitlement_active</c> / <c>entitlement_failed</c>,
/// the latter only on an actual network/API failure) — never a full customer
/// download, subscriber attribute, or purchase/renewal/receipt payload.
/// </remarks>
public sealed class EntitlementResolver : IDisposable
{
    private readonly EntitlementOptions _options;
    private readonly IEntitlementIdentitySource _identity;
    private readonly IEntitlementCacheStore _cache;
    private readonly IEntitlementDispatcher _dispatcher;
    private readonly RevenueCatClient _revenueCat;
    /// <summary>
    /// True only when the constructor created the client itself; Dispose disposes it only then, so
    /// an injected client stays usable by its owner.
    /// </summary>
    private readonly bool _ownsRevenueCat;
    private readonly BravelyAccountManager? _facade;
    private readonly Action<string, IReadOnlyDictionary<string, object>>? _track;
    private readonly Func<DateTimeOffset> _clock;

    private readonly object _stateLock = new();
    private EntitlementState _state = EntitlementState.Empty;
    /// <summary>
    /// Written only under _stateLock; each live source overwrites only its own flag, so one source
    /// reporting "not Pro" never clears the other.
    /// </summary>
    private bool _revenueCatPro; // RC-side Pro signal (independent of the facade).
    private bool _facadePro;     // BA-side Pro signal (the identity service's pro bit).
    private Timer? _refreshTimer;
    private bool _disposed;

    /// <summary>Raised (via the dispatcher) whenever the effective Pro state changes.</summary>
    public event Action? EntitlementChanged;

    public EntitlementResolver(
        EntitlementOptions options,
        IEntitlementIdentitySource identity,
        IEntitlementCacheStore cache,
        BravelyAccountManager? facade = null,
        IEntitlementDispatcher? dispatcher = null,
        RevenueCatClient? revenueCat = null,
        Action<string, IReadOnlyDictionary<string, object>>? track = null,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(cache);

        _options = options;
        _identity = identity;
        _cache = cache;
        _facade = facade;
        _dispatcher = dispatcher ?? InlineEntitlementDispatcher.Instance;
        _track = track;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        if (revenueCat is null)
        {
            // Built from the options when none is injected, and owned (and later disposed) by this
            // resolver.
            _revenueCat = new RevenueCatClient(options.RevenueCatPublicKey, options.AppSlug);
            _ownsRevenueCat = true;
        }
        else
        {
            _revenueCat = revenueCat;
            _ownsRevenueCat = false;
        }

        // Subscribed in the constructor, so an RC update or identity change can arrive before
        // InitializeAsync; the handlers take _stateLock before touching state.
        _revenueCat.CustomerInfoUpdated += OnRevenueCatCustomerInfoUpdated;
        _identity.IdentityChanged += OnIdentityChanged;
    }

    /// <summary>Whether SCRY should treat this user as Pro right now.</summary>
    public bool IsPro
    {
        get { lock (_stateLock) { return IsProLocked(); } }
    }

    public EntitlementState Snapshot { get { lock (_stateLock) { return _state; } } }

    /// <summary>RC <c>app_user_id</c> (the masked <c>ba_…</c>) once identified, else null.</summary>
    public string? CurrentAppUserId => _revenueCat.CurrentAppUserId;

    /// <summary>
    /// App-start bootstrap (AC3): loads the cached entitlement state (stale-while-offline —
    /// this completes BEFORE any network), then logs in to RevenueCat if a Bravely account
    /// is already present.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Cache load swallows every failure and yields null, so a broken cache means starting from
        // Empty rather than failing startup.
        var cached = await SafeLoadCacheAsync(ct).ConfigureAwait(false);
        if (cached is not null)
        {
            var changed = false;
            lock (_stateLock)
            {
                // Compares the stored record with the loaded one before relabelling Source, so a
                // cache equal to the current state raises no event.
                changed = _state != cached;
                // Relabelled as OfflineCache so a restored state is told apart from a fresh
                // network signal; the cached LastVerified is kept, so the grace window still runs
                // from the last live resolution.
                _state = cached with { Source = EntitlementSource.OfflineCache };
            }
            if (changed)
            {
                RaiseChanged();
            }
        }

        var baId = _identity.BravelyAccountId;
        if (IsValidBaId(baId))
        {
            // Awaited after the cache is applied, so IsPro already reflects the cached grace state
            // while the network call is in flight.
            await LogInAsync(baId!, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Logs RC in with the SAME masked <c>ba_…</c> (AC4), recognizing the same human
    /// cross-device. No-op when <paramref name="bravelyAccountId"/> isn't a valid
    /// <c>ba_…</c>. Failures other than cancellation are recorded, never thrown.
    /// </summary>
    public async Task LogInAsync(string bravelyAccountId, CancellationToken ct = default)
    {
        // Any id that is null, blank or lacks the "ba_" prefix is ignored, so RC is never logged
        // in under a non-account id.
        if (!IsValidBaId(bravelyAccountId))
        {
            return;
        }

        try
        {
            await _revenueCat.LogInAsync(bravelyAccountId, ct).ConfigureAwait(false);
            // The CustomerInfoUpdated handler does the actual Pro evaluation + notification.
        }
        catch (RevenueCatApiException ex)
        {
            // The HTTP status is recorded as e.g. "http_401"; the message is not included for API
            // errors.
            Track("entitlement_failed", ("reason", $"http_{ex.StatusCode}"), ("stage", "log_in"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Track("entitlement_failed", ("reason", "exception"), ("stage", "log_in"), ("message", ex.Message));
        }
    }

    /// <summary>
    /// Manual Refresh (AC1 trigger (b)): BA FIRST via the facade, THEN RC restore (so the RC
    /// customer row references a fresh BA account), preserving RevenueCat's deliberate
    /// <c>restorePurchases</c> (D5) for the RC side. Failures other than cancellation are
    /// recorded as <c>entitlement_failed</c>, never thrown. Returns the resulting <see cref="Snapshot"/>.
    /// </summary>
    public async Task<EntitlementState> RefreshAsync(CancellationToken ct = default)
    {
        // Copied to a local so the null check and the later calls use the same reference.
        var facade = _facade;
        // The facade is only asked when signed in; otherwise only the RC side is refreshed.
        if (facade is not null && facade.CurrentState == BravelyAccountManager.State.SignedIn)
        {
            try
            {
                await facade.GetEntitlementsAsync(forceRefresh: true, ct: ct).ConfigureAwait(false);
                // Runs only after a successful fetch, so a facade failure leaves _facadePro at its
                // previous value instead of turning it off.
                ApplyFacadeEntitlements(facade);
            }
            catch (BravelyApiException ex)
            {
                Track("entitlement_failed", ("reason", $"http_{ex.StatusCode}"), ("stage", "refresh_facade"));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Track("entitlement_failed", ("reason", "exception"), ("stage", "refresh_facade"), ("message", ex.Message));
            }
        }

        try
        {
            // Runs even when the facade step failed, so one source's outage never blocks the
            // other.
            await _revenueCat.RestorePurchasesAsync(ct).ConfigureAwait(false);
            // The CustomerInfoUpdated handler does the actual Pro evaluation + notification.
        }
        catch (RevenueCatApiException ex)
        {
            Track("entitlement_failed", ("reason", $"http_{ex.StatusCode}"), ("stage", "refresh_rc"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Track("entitlement_failed", ("reason", "exception"), ("stage", "refresh_rc"), ("message", ex.Message));
        }

        // May not yet include the RC result if the CustomerInfoUpdated handler runs later; it is a
        // snapshot at return time.
        return Snapshot;
    }

    /// <summary>
    /// Story 4.4's Erase step: log RevenueCat out and clear the entitlement cache. Also resets
    /// the in-memory Pro signals. Caller owns the BA-account-side deletion tail (FR22).
    /// </summary>
    public async Task LogOutAsync(CancellationToken ct = default)
    {
        try
        {
            // A failing RC logout is recorded but the local reset below still runs, so erase
            // always clears local Pro state.
            await _revenueCat.LogOutAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Track("entitlement_failed", ("reason", "exception"), ("stage", "log_out"), ("message", ex.Message));
        }

        bool changed;
        lock (_stateLock)
        {
            // Evaluated before the reset: Pro (live or via grace) before means the reset changes
            // the effective state, since Empty is never Pro.
            changed = IsProLocked();
            _revenueCatPro = false;
            _facadePro = false;
            _state = EntitlementState.Empty;
        }
        // Cleared after the in-memory reset, so a concurrent read cannot see Pro while the cache
        // is being removed.
        await SafeClearCacheAsync(ct).ConfigureAwait(false);

        if (changed)
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// Starts a periodic background refresh (AC1 trigger (a)) and kicks off one immediate
    /// <see cref="RefreshAsync"/>. Each tick calls <see cref="RefreshAsync"/>; failures keep
    /// the offline anchor.
    /// </summary>
    public void StartBackgroundRefresh()
    {
        lock (_stateLock)
        {
            // Idempotent: a second start, or a start after Dispose, does nothing, so no duplicate
            // timers are created.
            if (_disposed || _refreshTimer is not null)
            {
                return;
            }
            // The first tick comes after one full RefreshInterval; the immediate refresh below
            // covers the gap. The static lambda passes this as state to avoid a closure capture.
            _refreshTimer = new Timer(static state => ((EntitlementResolver)state!).RefreshOnTimerAsync(), this, _options.RefreshInterval, _options.RefreshInterval);
        }

        // Fire-and-forget; RefreshAsync records failures itself, but cancellation would surface
        // only as an unobserved task.
        _ = Task.Run(() => RefreshAsync());
    }

    public void StopBackgroundRefresh()
    {
        Timer? timer;
        lock (_stateLock)
        {
            timer = _refreshTimer;
            _refreshTimer = null;
        }
        // Disposed outside the lock; a callback already running may still finish one refresh after
        // this returns.
        timer?.Dispose();
    }

    private async Task RefreshOnTimerAsync()
    {
        // Timer callbacks are async void-like here, so any escaping exception would otherwise be
        // unobserved.
        try
        {
            await RefreshAsync().ConfigureAwait(false);
        }
        catch
        {
            // Never throws past the caller — the timer keeps firing on the next interval.
        }
    }

    private void OnIdentityChanged()
    {
        // Read once so the validity check and the login use the same id even if identity changes
        // again.
        var baId = _identity.BravelyAccountId;
        if (IsValidBaId(baId))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await LogInAsync(baId!).ConfigureAwait(false);
                    // Log in before refresh so the RC restore runs against the new account.
                    await RefreshAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Already recorded an `entitlement_failed` if anything went wrong; no other
                    // safe action from an unawaited background callback.
                }
            });
        }
        else
        {
            // An identity without a valid ba_ id is treated as signed out and clears Pro state and
            // cache.
            _ = Task.Run(async () =>
            {
                try
                {
                    await LogOutAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Already recorded an `entitlement_failed` if anything went wrong; no other
                    // safe action from an unawaited background callback.
                }
            });
        }
    }

    private void OnRevenueCatCustomerInfoUpdated(object? sender, CustomerInfo info)
    {
        // AC9: SCRY-side entitlement = the UNION of the RC Pro evaluation below AND the
        // BA-side adapter (ApplyFacadeEntitlements). An RC update with at least one active
        // Pro/Bundle entitlement → RC-side pro=true; with none → RC-side pro=false, while the
        // BA-side signal and the offline grace still apply.
        try
        {
            // Pro or Bundle counts as Pro on the RC side; e.g. only a Bundle entitlement active
            // gives rcPro = true.
            var rcPro = info.HasActiveEntitlement(_options.ProEntitlement) || info.HasActiveEntitlement(_options.BundleEntitlement);
            // Lists every active key, not just Pro ones, and drops blank keys.
            var rcPlans = info.ActiveEntitlements.Select(e => e.LookupKey).Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
            // Takes the first allowlisted entitlement's expiry; null (no match or no-expiry plan)
            // leaves the stored Expiry unchanged in ApplyLiveSignal.
            DateTimeOffset? rcExpiry = info.ActiveEntitlements
                .Where(e => _options.IsProEntitlement(e.LookupKey))
                .Select(e => e.ExpiresAt)
                .FirstOrDefault();

            ApplyLiveSignal(EntitlementSource.RevenueCat, rcPro, rcPlans, rcExpiry, info.OriginalAppUserId);
        }
        catch
        {
            // Defensive no-op; never a downgrade-on-error path.
        }
    }

    private void ApplyFacadeEntitlements(BravelyAccountManager facade)
    {
        var activeKeys = facade.Entitlements
            .Select(e => e.LookupKey)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .ToList();
        // Uses the allowlist only; unlike the RC path, Bundle counts only if IsProEntitlement
        // accepts it.
        var facadePro = activeKeys.Any(_options.IsProEntitlement);
        DateTimeOffset? expiry = facade.Entitlements
            .Where(e => _options.IsProEntitlement(e.LookupKey))
            .Select(e => e.ExpiresAt)
            .FirstOrDefault();

        ApplyLiveSignal(EntitlementSource.Identity, facadePro, activeKeys, expiry, _identity.BravelyAccountId);
    }

    private void ApplyLiveSignal(EntitlementSource source, bool sourcePro, IReadOnlyList<string> activeKeys, DateTimeOffset? expiry, string? bravelyAccountId)
    {
        bool changed;
        EntitlementState snapshot;
        lock (_stateLock)
        {
            var wasPro = IsProLocked();
            if (source == EntitlementSource.RevenueCat)
            {
                _revenueCatPro = sourcePro;
            }
            else if (source == EntitlementSource.Identity)
            {
                _facadePro = sourcePro;
            }

            // Union of both live flags; the offline grace is not folded in here, so stored IsPro
            // is true only with a live signal.
            var pro = _facadePro || _revenueCatPro;
            _state = _state with
            {
                IsPro = pro,
                Source = pro ? source : EntitlementSource.None,
                BravelyAccountId = IsValidBaId(bravelyAccountId) ? bravelyAccountId : _state.BravelyAccountId,
                Expiry = expiry ?? _state.Expiry,
                LastVerified = _clock(),
                ActiveEntitlements = activeKeys.Count > 0 ? activeKeys : _state.ActiveEntitlements,
            };
            // Compares effective Pro (including grace) before and after, so a live "free" signal
            // while still in grace raises no event.
            changed = wasPro != IsProLocked();
            snapshot = _state;
        }

        // Fire-and-forget outside the lock; saves can finish out of order, so the cache may
        // briefly hold an older snapshot.
        _ = SafeSaveCacheAsync(snapshot);

        var sourceTag = source == EntitlementSource.Identity ? "facade" : "revenuecat";
        Track(
            "entitlement_refreshed",
            ("entitlement_state", sourcePro ? "pro" : "free"),
            ("entitlement_active", sourcePro),
            ("active_entitlements", string.Join(",", activeKeys)),
            ("source", sourceTag));

        if (sourcePro)
        {
            Track("entitlement_active", ("active_entitlements", string.Join(",", activeKeys)));
        }

        if (changed)
        {
            // Raised after the lock is released, so handlers can read IsPro without deadlocking.
            RaiseChanged();
        }
    }

    /// <summary>
    /// Case 3: while EITHER the RevenueCat-side (<see cref="_revenueCatPro"/>) or the
    /// BA-side facade (<see cref="_facadePro"/>) Pro signal is on, the user is Pro.
    /// Otherwise fall back to grace-window logic on the cached state.
    /// </summary>
    private bool IsProLocked()
    {
        if (_facadePro || _revenueCatPro)
        {
            return true;
        }
        // Only reached with both live flags off; grace requires the stored state itself to be Pro.
        return _state.IsWithinOfflineGrace(_options.OfflineGrace, _clock());
    }

    private static bool IsValidBaId(string? baId) =>
        !string.IsNullOrWhiteSpace(baId) && baId.StartsWith("ba_", StringComparison.Ordinal);

    private void RaiseChanged()
    {
        // Copied once so an unsubscribe between check and post cannot null the delegate.
        var handler = EntitlementChanged;
        if (handler is null)
        {
            return;
        }

        try
        {
            // With the inline dispatcher a throwing handler is also caught here; with other
            // dispatchers their failures surface where they run.
            _dispatcher.Post(() => handler());
        }
        catch
        {
            // A notification-dispatch failure must never poison the caller.
        }
    }

    private void Track(string eventName, params (string Name, object? Value)[] props)
    {
        if (_track is null)
        {
            return;
        }

        // Later duplicate names overwrite earlier ones.
        var dict = new Dictionary<string, object?>(props.Length);
        foreach (var (name, value) in props)
        {
            dict[name] = value;
        }
        try
        {
            _track(eventName, dict!);
        }
        catch
        {
            // Injected sink must never throw past the caller.
        }
    }

    private async Task<EntitlementState?> SafeLoadCacheAsync(CancellationToken ct)
    {
        try
        {
            return await _cache.LoadAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private async Task SafeSaveCacheAsync(EntitlementState state, CancellationToken ct = default)
    {
        try
        {
            await _cache.SaveAsync(state, ct).ConfigureAwait(false);
        }
        catch
        {
            // A cache-persist failure must never poison an otherwise-correct in-memory result —
            // the in-memory `_state` is still the source of truth for this session.
        }
    }

    private async Task SafeClearCacheAsync(CancellationToken ct)
    {
        try
        {
            await _cache.ClearAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort — the in-memory reset is the load-bearing part of the Erase step.
        }
    }

    /// <summary>
    /// Only the first call proceeds; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }

        StopBackgroundRefresh();
        // Unsubscribed before disposing the client so no handler runs on a disposed resolver.
        _identity.IdentityChanged -= OnIdentityChanged;
        _revenueCat.CustomerInfoUpdated -= OnRevenueCatCustomerInfoUpdated;
        if (_ownsRevenueCat)
        {
            _revenueCat.Dispose();
        }
    }
}
