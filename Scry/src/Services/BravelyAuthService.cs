/*
 * Keeps an app-wide sign-in facade over the shell's BravelyAccountManager, which it finds through
 * the running App, and tracks the signed-in account, its email and a cached bearer token. It
 * subscribes to the manager's PropertyChanged so that restores and sign-outs done elsewhere update
 * the snapshot and raise SignedIn or SignedOut on a transition. Interactive and install-token
 * sign-ins call the manager, then snapshot the account, re-read the token from secure storage,
 * alias the analytics identity and fire SignedIn. Failures are turned into user-facing messages
 * and reported as auth_failed props, which also go to a failure record. The token cache is read
 * only from the storage key "bas.v1" and is blanked while a sign-out tombstone key is present.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using BravelyAccount;
using Scry.Shared.Logging;
using Scry.Utilities;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Windows;
using BravelyAccount.OAuthClient;

namespace Scry.Services;

public class BravelyAuthService
{
    /// <summary>
    /// Stored by the constructor and not read again in this class.
    /// </summary>
    private readonly RuntimeConfig _config;
    private readonly ILogger<BravelyAuthService>? _logger;
    private readonly IBravelyStorage _storage;
    /// <summary>
    /// Receives auth_failed props in the install-token flow; the public constructor passes
    /// WriteFailureLog here.
    /// </summary>
    private readonly Action<Dictionary<string, object?>> _failureRecord;
    private Func<string>? _deviceIdProvider;
    private Func<string>? _deviceNameProvider;
    private AnalyticsService? _analytics;
    private BravelyAccount.BravelyAccount? _account;
    private string? _email;
    /// <summary>
    /// Last token read by RefreshBasCacheAsync; it is null when storage has no token, the token is
    /// blank, or the sign-out tombstone exists.
    /// </summary>
    private string? _cachedBas;
    /// <summary>
    /// Manager whose PropertyChanged this instance is currently subscribed to, so a rebind can
    /// unsubscribe it first.
    /// </summary>
    private BravelyAccountManager? _boundManager;

    /// <summary>
    /// Raised only through FireSignedIn, which isolates each subscriber's exceptions.
    /// </summary>
    public event Action SignedIn;
    public event Action SignedOut;

    /// <summary>
    /// Uses the default storage named "scry" and appends failures to the auth-failures log file.
    /// </summary>
    public BravelyAuthService(RuntimeConfig config, ILogger<BravelyAuthService>? logger = null)
        : this(config, logger, BravelyStorageFactory.CreateDefault("scry"), WriteFailureLog)
    {
    }

    /// <summary>
    /// Lets storage and the failure sink be injected. It binds to any manager that already exists
    /// and starts a token refresh without awaiting it, so BearerToken can still be null right after
    /// construction.
    /// </summary>
    internal BravelyAuthService(RuntimeConfig config, ILogger<BravelyAuthService>? logger, IBravelyStorage storage,
        Action<Dictionary<string, object?>> failureRecord)
    {
        this._config = config;
        this._logger = logger;
        this._storage = storage;
        this._failureRecord = failureRecord;
        TryBindManager();
        RefreshBasCacheAsync();
    }

    /// <summary>
    /// Binds to the shell-owned manager when it appears late (or has been replaced)
    /// and refreshes the cached token after a successful bind.
    /// </summary>
    public void BindToCurrentManagerAndSnapshot()
    {
        // TryBindManager also returns true when the same manager is already bound, so the token is
        // re-read in that case as well.
        if (TryBindManager())
            RefreshBasCacheAsync();
    }

    /// <summary>
    /// Returns false only when no manager can be found. On a new or replaced manager it moves the
    /// PropertyChanged subscription and snapshots its current state, which may fire SignedIn or
    /// SignedOut.
    /// </summary>
    private bool TryBindManager()
    {
        var manager = TryGetManager();
        if (manager is null)
            return false;
        // Same instance: returning early avoids a second subscription, which would make every
        // change handled twice.
        if (ReferenceEquals(manager, _boundManager))
            return true;

        if (_boundManager is not null)
        {
            try
            {
                _boundManager.PropertyChanged -= OnManagerPropertyChanged;
            }
            catch
            {
                // ignored
            }
        }

        // Subscribe before snapshotting, so a change raised right after the snapshot is not
        // missed.
        manager.PropertyChanged += OnManagerPropertyChanged;
        _boundManager = manager;
        SnapshotFromManager(manager);
        return true;
    }

    /// <summary>Bravely accounts are always available.</summary>
    public bool IsConfigured => true;

    /// <summary>
    /// Signed in means the account id is non-blank and starts with the ordinal prefix "ba_". For
    /// example "ba_42" counts, while "usr_42" or "BA_42" does not.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(_account?.BravelyAccountId) &&
                              _account.BravelyAccountId.StartsWith("ba_", StringComparison.Ordinal);

    public string? SignedInEmail => _email;

    public string? SignedInUid => _account?.BravelyAccountId;

    public string? BravelyAccountId => _account?.BravelyAccountId;

    /// <summary>
    /// Returns the cached value without reading storage; GetIdTokenAsync re-reads first.
    /// </summary>
    public string? BearerToken => _cachedBas;

    /// <summary>
    /// The id provider feeds the pre-auth analytics id; without it DeviceId falls back to "dev_"
    /// plus the machine name.
    /// </summary>
    public void AttachDeviceContext(Func<string> deviceIdProvider, Func<string> deviceNameProvider)
    {
        _deviceIdProvider = deviceIdProvider;
        _deviceNameProvider = deviceNameProvider;
    }

    public void AttachAnalytics(AnalyticsService analytics)
    {
        _analytics = analytics;
    }

    /// <summary>
    /// Re-reads storage before returning. A failed read is only logged, so the earlier cached value
    /// can be returned.
    /// </summary>
    public async Task<string?> GetIdTokenAsync()
    {
        await RefreshBasCacheAsync().ConfigureAwait(false);
        return _cachedBas;
    }

    /// <summary>
    /// Starts the sign-out without awaiting it; exceptions from SignOutAsync are not observed here.
    /// </summary>
    public void SignOut() => _ = SignOutAsync();

    public async Task SignOutAsync()
    {
        // With no manager, only the local snapshot and entitlements are cleared.
        var manager = TryGetManager();
        if (manager is not null)
        {
            try
            {
                await manager.SignOutAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "BravelyAccountManager.SignOutAsync failed");
            }
        }

        // Read after the manager's sign-out. If the manager's change notification already cleared
        // the snapshot through SnapshotFromManager (which fires SignedOut), this is false and the
        // event is not raised a second time.
        var wasSignedIn = IsSignedIn;
        _account = null;
        _email = null;
        _cachedBas = null;
        (System.Windows.Application.Current as App)?.BravelyAccountObserver?.ClearAccountEntitlements();
        // Fire when this facade was signed in, or when no manager exists to announce the change.
        if (wasSignedIn || manager is null)
            FireSignedOut();
    }

    /// <summary>
    /// The email and password are not passed on; the manager's sign-in is started with the Email
    /// hint and the source label "email".
    /// </summary>
    public Task<AuthResult> SignInWithEmailAsync(string email, string password)
        => SignInInternalAsync("email", ProviderHint.Email);

    public Task<AuthResult> CreateEmailAccountAsync(string email, string password)
        => SignInInternalAsync("email_create", ProviderHint.Email);

    public Task<AuthResult> SignInWithGoogleAsync()
        => SignInInternalAsync("google", ProviderHint.Google);

    public Task<AuthResult> SignInWithAppleAsync()
        => SignInInternalAsync("apple", ProviderHint.Apple);

    /// <summary>
    /// The label keeps picker-started sign-ins apart from the direct buttons in analytics. A hint
    /// outside the three named values gets "provider_picker".
    /// </summary>
    public Task<AuthResult> SignInWithProviderAsync(ProviderHint provider, CancellationToken cancellationToken = default)
    {
        var sourceLabel = provider switch
        {
            ProviderHint.Apple => "apple_picker",
            ProviderHint.Google => "google_picker",
            ProviderHint.Email => "email_picker",
            _ => "provider_picker"
        };
        return SignInInternalAsync(sourceLabel, provider, cancellationToken);
    }

    /// <summary>
    /// Does nothing but log at debug level; none of the session arguments are stored.
    /// </summary>
    public void AdoptExternalSession(string provider, string idToken, string refreshToken, string uid, string email, int expiresIn)
    {
        _logger?.LogDebug("Ignoring legacy external session adoption for {Provider}; facade owns BAS now.", provider);
    }

    /// <summary>
    /// Shared interactive sign-in. Every outcome emits auth_started, then either auth_completed or
    /// an auth_failed whose reason is manager_unavailable, cancelled, loopback_timeout,
    /// api_exception or exception. Failures also go to the failure log.
    /// </summary>
    private async Task<AuthResult> SignInInternalAsync(string source,
        ProviderHint? providerHint = null,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // Pre-auth anonymous id = the `dev_`-prefixed device id the analytics service captures
        // under, so the anonymous trail aliases cleanly without a `devdev_` twin.
        var preAuthDistinctId = AnalyticsDeviceId();

        // The enum name in lower case, for example ProviderHint.Google becomes "google". An empty
        // string means no hint, and the provider_hint key is then left out.
        var providerHintString = providerHint.HasValue
            ? providerHint.Value.ToString().ToLowerInvariant()
            : "";

        var startedProps = new Dictionary<string, object?> { ["source"] = source };
        if (!string.IsNullOrEmpty(providerHintString))
            startedProps["provider_hint"] = providerHintString;
        _analytics?.Capture("auth_started", startedProps);

        var manager = TryGetManager();
        if (manager is null)
        {
            var props = BuildAuthFailedProps(source, providerHintString, "manager_unavailable", sw.ElapsedMilliseconds);
            _analytics?.Capture("auth_failed", props);
            WriteFailureLog(props);
            return AuthResult.Fail("Sign in is not available right now. Try restarting Scry.");
        }

        try
        {
            // The caller's token and hint go to the manager; snapshotting and the token refresh
            // happen only after it returns an account.
            var account = await manager.SignInAsync(cancellationToken, providerHint).ConfigureAwait(false);
            SnapshotFromAccount(account);
            await RefreshBasCacheAsync().ConfigureAwait(false);

            // First moment the device is a recognised Bravely account: alias the pre-auth
            // anonymous trail onto the user's account id. The `source` props let
            // auth_started/auth_completed and the identified trail be sliced by HOW they signed in.
            _analytics?.Identify(preAuthDistinctId, account.BravelyAccountId,
                new Dictionary<string, object?> { ["source"] = source });

            var completedProps = new Dictionary<string, object?>
            {
                ["source"] = source, ["duration_ms"] = sw.ElapsedMilliseconds
            };
            if (!string.IsNullOrEmpty(providerHintString))
                completedProps["provider_hint"] = providerHintString;
            _analytics?.Capture("auth_completed", completedProps);

            // Fired before the seen-accounts check, so subscribers run before AuthResult is built.
            FireSignedIn();

            var isNewAccount = MarkAccountSeenReturningWasNew(account.BravelyAccountId);
            // Consent is shown only for Apple sign-ins by an account this device has not recorded
            // before, or when the seen-accounts store could not be read or written.
            var showConsent = providerHint == ProviderHint.Apple && isNewAccount;
            return AuthResult.Success(account.BravelyAccountId, account.Email ?? account.BravelyAccountId, showConsent);
        }
        catch (OperationCanceledException)
        {
            var props = BuildAuthFailedProps(source, providerHintString, "cancelled", sw.ElapsedMilliseconds);
            _analytics?.Capture("auth_failed", props);
            WriteFailureLog(props);
            return AuthResult.Fail("Sign-in was cancelled.");
        }
        catch (BravelyApiException apiEx)
        {
            // A 408 status is reported as loopback_timeout with its own timeout message; every
            // other status becomes api_exception.
            var isTimeout = apiEx.StatusCode == 408;
            var reason = isTimeout ? "loopback_timeout" : "api_exception";
            var props = BuildAuthFailedProps(source, providerHintString, reason, sw.ElapsedMilliseconds);
            props["status_code"] = apiEx.StatusCode;
            props["server_error"] = apiEx.ServerError ?? "";
            props["error_description"] = apiEx.Message ?? "";
            props["exception_type"] = apiEx.GetType().FullName ?? "";
            _analytics?.Capture("auth_failed", props);
            WriteFailureLog(props);
            return AuthResult.Fail(isTimeout
                ? "Sign in timed out. Try again and finish in the browser."
                : "Sign-in failed. Check your connection and try again.");
        }
        catch (Exception ex)
        {
            // Catch-all for any other failure. It adds the exception type, message, inner message
            // and first stack frame to the props.
            _logger?.LogWarning(ex, "Bravely Account sign-in failed");
            var props = BuildAuthFailedProps(source, providerHintString, "exception", sw.ElapsedMilliseconds);
            props["exception_type"] = ex.GetType().FullName ?? "";
            props["message"] = ex.Message ?? "";
            props["inner_message"] = ex.InnerException?.Message ?? "";
            props["stack_first_frame"] = FirstStackFrame(ex);
            _analytics?.Capture("auth_failed", props);
            WriteFailureLog(props);
            return AuthResult.Fail("Sign-in failed. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Install-token sign-in. When no manager is available the failure is reported (if requested)
    /// and a try-again-later attempt is returned.
    /// </summary>
    internal Task<Scry.Services.InstallTokens.InstallTokenAttempt> SignInWithInstallTokenAsync(
        string installToken, Scry.Services.InstallTokens.InstallTokenSignInOptions options,
        CancellationToken cancellationToken = default)
    {
        // This overload only resolves the manager. Without one, it returns TryAgainLater at once
        // and reports only when options.Report is set.
        var manager = TryGetManager();
        if (manager is null)
        {
            var props = BuildAuthFailedProps("install_token", "", "manager_unavailable", 0);
            if (options.Report)
            {
                _analytics?.Capture("auth_failed", props);
                _failureRecord(props);
            }
            return Task.FromResult(new Scry.Services.InstallTokens.InstallTokenAttempt(
                Scry.Services.InstallTokens.InstallTokenAttemptKind.TryAgainLater, null,
                "Sign in is not available right now. Try restarting Scry."));
        }
        return SignInWithInstallTokenAsync(manager, installToken, options, cancellationToken);
    }

    /// <summary>
    /// Runs the install-token sign-in and maps every outcome to an InstallTokenAttempt. Anything
    /// thrown by the sign-in or by ApplySignedInAttempt in the try lands in the catch blocks below.
    /// A rejected token is InvalidToken; other errors first check whether a session was stored
    /// anyway.
    /// </summary>
    internal async Task<Scry.Services.InstallTokens.InstallTokenAttempt> SignInWithInstallTokenAsync(
        BravelyAccountManager manager, string installToken,
        Scry.Services.InstallTokens.InstallTokenSignInOptions options, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        // Pre-auth distinct id captured before the sign-in runs, so it belongs to the anonymous trail.
        var preAuthDistinctId = AnalyticsDeviceId();
        // Shared with the local CaptureStarted, so auth_started is emitted at most once per call.
        var startedSent = false;

        // Without Report, no start is emitted here; ApplySignedInAttempt emits it on success, and
        // failures emit nothing.
        if (options.Report)
            CaptureStarted();

        BravelyAccount.BravelyAccount account;
        try
        {
            account = await manager.SignInWithInstallTokenAsync(installToken, cancellationToken).ConfigureAwait(false);
            return await ApplySignedInAttempt(account, "signed_in").ConfigureAwait(false);
        }
        catch (BravelyInstallTokenRejectedException rejected)
        {
            return FailAttempt("install_token_rejected", Scry.Services.InstallTokens.InstallTokenAttemptKind.InvalidToken,
                "That install token has expired or was already used. Sign in, or ask for a new token.", rejected);
        }
        catch (Exception ex)
        {
            // A sign-in can fail after the session was already saved. Recovering it keeps the user
            // signed in instead of reporting a failure.
            var stored = await StoredSessionAfterStopAsync(manager).ConfigureAwait(false);
            if (stored is not null)
            {
                _logger?.LogInformation(
                    "Install token sign-in ended with {Type} after the sign-in was stored; continuing signed in",
                    ex.GetType().Name);
                return await ApplySignedInAttempt(stored, "stored_before_stop").ConfigureAwait(false);
            }

            switch (ex)
            {
                // Counts as cancelled only when this caller's token asked for it. A
                // TaskCanceledException without that falls to the network case; a plain
                // OperationCanceledException falls to FailUnexpected.
                case OperationCanceledException when cancellationToken.IsCancellationRequested:
                    return FailAttempt("cancelled", Scry.Services.InstallTokens.InstallTokenAttemptKind.Cancelled, null, ex);
                case BravelyApiException apiEx:
                {
                    var status = apiEx.StatusCode;
                    // For example, status 503 or 408 gives server_unavailable and 429 gives
                    // rate_limited, with the server's RetryAfter or else the coordinator's
                    // RateLimitBackoff. Any other status, such as 400, gives api_exception with
                    // kind Failed.
                    return status is >= 500 or 408
                        ? FailAttempt("server_unavailable", Scry.Services.InstallTokens.InstallTokenAttemptKind.TryAgainLater,
                            "Couldn't reach Scry. Try again.", ex)
                        : status == 429
                            ? FailAttempt("rate_limited", Scry.Services.InstallTokens.InstallTokenAttemptKind.TryAgainLater,
                                "Too many tries just now. Wait a minute, then try again.", ex,
                                apiEx.RetryAfter ?? Scry.Services.InstallTokens.InstallTokenSignInCoordinator.RateLimitBackoff)
                            : FailAttempt("api_exception", Scry.Services.InstallTokens.InstallTokenAttemptKind.Failed,
                                "Sign-in didn't finish. Please try again.", ex);
                }
                case HttpRequestException or TimeoutException or IOException or TaskCanceledException:
                    return FailAttempt("network", Scry.Services.InstallTokens.InstallTokenAttemptKind.TryAgainLater,
                        "Couldn't reach Scry. Try again.", ex);
                // Only reached by exceptions that none of the cases above matched.
                case InvalidOperationException:
                    return FailAttempt("session_busy", Scry.Services.InstallTokens.InstallTokenAttemptKind.TryAgainLater,
                        "Sign-in didn't finish. Please try again.", ex);
                default:
                    // An unexpected exception type is reported as a plain failure.
                    return FailUnexpected(ex);
            }
        }

        // Completes a sign-in: makes sure the session is stored, snapshots the account,
        // reports the completion and fires SignedIn.
        async Task<Scry.Services.InstallTokens.InstallTokenAttempt> ApplySignedInAttempt(
            BravelyAccount.BravelyAccount signedIn, string how)
        {
            // A session that was not persisted is retried once with no cancellation. Only when the
            // retry fails and the flag is still false does the attempt become TryAgainLater, with
            // no snapshot or SignedIn.
            if (!manager.HasPersistedSession)
            {
                var stagingRecovered = false;
                try
                {
                    stagingRecovered = await manager.RetrySessionPersistenceAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception persistEx) when (persistEx is not OperationCanceledException)
                {
                    _logger?.LogWarning(
                        "Install token sign-in: storing the session threw {Type}", persistEx.GetType().Name);
                }
                if (!stagingRecovered && !manager.HasPersistedSession)
                {
                    return FailAttempt(
                        "session_not_stored",
                        Scry.Services.InstallTokens.InstallTokenAttemptKind.TryAgainLater,
                        "Sign-in didn't finish. Please try again.");
                }
            }
            SnapshotFromAccount(signedIn);
            await RefreshBasCacheAsync().ConfigureAwait(false);
            // Its result is not used here; the call only records the account as seen.
            MarkAccountSeenReturningWasNew(signedIn.BravelyAccountId);
            // A no-op when the start was already emitted; otherwise it comes just before
            // auth_completed.
            CaptureStarted();
            _analytics?.Identify(preAuthDistinctId, signedIn.BravelyAccountId,
                new Dictionary<string, object?> { ["source"] = "install_token" });
            _analytics?.Capture("auth_completed", new Dictionary<string, object?>
            {
                ["source"] = "install_token",
                ["duration_ms"] = sw.ElapsedMilliseconds,
                ["how"] = how,
            });

            FireSignedIn();
            return new Scry.Services.InstallTokens.InstallTokenAttempt(
                Scry.Services.InstallTokens.InstallTokenAttemptKind.SignedIn,
                AuthResult.Success(signedIn.BravelyAccountId, signedIn.Email ?? signedIn.BravelyAccountId));
        }

        // Single attempt-started emission for the install-token flow: at the start of the
        // attempt or when the sign-in completes, whichever comes first, exactly once.
        void CaptureStarted()
        {
            if (startedSent)
                return;
            startedSent = true;
            _analytics?.Capture("auth_started", new Dictionary<string, object?>
            {
                ["source"] = "install_token"
            });
        }

        // Reports only when options.Report is set. It adds status and server error for API
        // exceptions and the exception type for any exception, then returns an attempt with no
        // AuthResult.
        Scry.Services.InstallTokens.InstallTokenAttempt FailAttempt(string reason,
            Scry.Services.InstallTokens.InstallTokenAttemptKind kind, string? message,
            Exception? ex = null, TimeSpan? retryAfter = null)
        {
            if (options.Report)
            {
                var props = BuildAuthFailedProps("install_token", "", reason, sw.ElapsedMilliseconds);
                if (ex is BravelyApiException apiEx)
                {
                    props["status_code"] = apiEx.StatusCode;
                    props["server_error"] = apiEx.ServerError ?? "";
                }
                if (ex is not null)
                    props["exception_type"] = ex.GetType().FullName ?? "";
                _analytics?.Capture("auth_failed", props);
                _failureRecord(props);
            }
            return new Scry.Services.InstallTokens.InstallTokenAttempt(kind, null, message, retryAfter);
        }

        // The warning is logged only when reporting is on, and the attempt is then built through
        // FailAttempt with kind Failed.
        Scry.Services.InstallTokens.InstallTokenAttempt FailUnexpected(Exception unexpected)
        {
            if (options.Report)
                _logger?.LogWarning("Install token sign-in failed with {Type}", unexpected.GetType().Name);
            return FailAttempt("exception", Scry.Services.InstallTokens.InstallTokenAttemptKind.Failed,
                "Sign-in didn't finish. Please try again.", unexpected);
        }
    }

    /// <summary>
    /// After a failed sign-in, checks whether a session was stored anyway. When the manager holds a
    /// recognised account or a persisted session, a bounded restore runs; the result is the account
    /// only if it is recognised afterwards, never on the persisted-session flag alone.
    /// </summary>
    private static async Task<BravelyAccount.BravelyAccount?> StoredSessionAfterStopAsync(
        BravelyAccountManager manager)
    {
        try
        {
            // Nothing is restored when there is neither a recognised account nor a persisted
            // session.
            if (!IsRecognisedAccount(manager.Account) && !manager.HasPersistedSession)
                return null;

            // The restore is bounded to 15 seconds. A timeout or any other exception is swallowed,
            // and the account is then judged as it stands.
            using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await manager.RestoreWithResultAsync(bounded.Token).ConfigureAwait(false);
        }
        catch
        {
            // unstorable / not restored
        }

        return IsRecognisedAccount(manager.Account) ? manager.Account : null;
    }

    /// <summary>
    /// Records whether this account is new to this device; the answer decides
    /// <see cref="AuthResult.ShowConsent"/> for Apple sign-ins.
    /// </summary>
    private bool MarkAccountSeenReturningWasNew(string accountId)
    {
        // An empty or blank id returns false, so no consent is shown and nothing is written.
        if (string.IsNullOrWhiteSpace(accountId))
            return false;
        try
        {
            // Blocks on the async read. The store holds newline-separated ids compared ordinally.
            var raw = _storage.GetSecretAsync(SeenAccountsStorageKey).ConfigureAwait(false).GetAwaiter().GetResult();
            var decoded = raw is { Length: > 0 } ? Encoding.UTF8.GetString(raw) : "";
            var seen = new HashSet<string>(decoded.Split('\n', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            if (seen.Contains(accountId))
                return false;
            // For example, a stored "ba_a\nba_b" with accountId "ba_c" adds the third id, writes
            // all three back and returns true. The write is started without being awaited.
            seen.Add(accountId);
            var encoded = string.Join("\n", seen);
            _storage.SetSecretAsync(SeenAccountsStorageKey, Encoding.UTF8.GetBytes(encoded));
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "SIWA seen-accounts read/write failed; defaulting to show consent");
            // Failure returns true, which shows consent rather than skipping it.
            return true;
        }
    }

    /// <summary>Storage key for the account ids already seen on this device.</summary>
    private const string SeenAccountsStorageKey = "siwa.consent.seen_accounts.v1";

    /// <summary>
    /// Only its presence is checked, by RefreshBasCacheAsync, to blank the cached token.
    /// </summary>
    internal const string SignOutTombstoneKey = "signed_out.v1";

    /// <summary>
    /// The pre-auth distinct id for a sign-in: the device id with a single `dev_` prefix, so an id
    /// that already carries the prefix is not turned into `devdev_`.
    /// </summary>
    private string AnalyticsDeviceId()
    {
        // The prefix test ignores case. With no provider, "dev_HOST" stays as it is; a provider
        // returning "abc" gives "dev_abc", and "DEV_abc" stays as it is.
        var deviceId = DeviceId();
        return deviceId.StartsWith("dev_", StringComparison.OrdinalIgnoreCase) ? deviceId : "dev_" + deviceId;
    }

    /// <summary>
    /// Build the <c>auth_failed</c> event props, shared by the analytics capture and the failure
    /// log so both carry the same key set; <c>provider_hint</c> is included ONLY when present.
    /// </summary>
    private static Dictionary<string, object?> BuildAuthFailedProps(string source, string providerHint, string reason,
        long durationMs)
    {
        var props = new Dictionary<string, object?>
        {
            ["source"] = source,
            ["reason"] = reason,
            ["duration_ms"] = durationMs
        };
        if (!string.IsNullOrEmpty(providerHint))
            props["provider_hint"] = providerHint;
        return props;
    }

    /// <summary>
    /// Append a failure event, timestamped and redacted, to the auth-failures log file.
    /// </summary>
    private static void WriteFailureLog(Dictionary<string, object?> props)
    {
        try
        {
            // Copies the props so the timestamp is not added to the caller's dictionary, which was
            // already sent to analytics.
            var payload = new Dictionary<string, object?>(props)
            {
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("o")
            };
            var json = JsonSerializer.Serialize(payload);
            // Redacted before writing; each event is one JSON line appended to the file.
            json = LogRedaction.Redact(json);
            AppPaths.AuthFailuresLogFile.AppendAllText(json + Environment.NewLine);
        }
        catch
        {
            // Logging must NEVER take down the caller's flow.
        }
    }

    /// <summary>
    /// First line of the exception's stack trace, trimmed. It tells us which auth path
    /// failed; the inner exception's message, captured alongside, usually carries the
    /// actual upstream failure.
    /// </summary>
    private static string FirstStackFrame(Exception ex)
    {
        var t = ex.StackTrace;
        if (string.IsNullOrEmpty(t))
            return "";
        // Keeps the text before the first newline. If the trace starts with a newline (index 0),
        // the whole trace is trimmed and returned.
        var nl = t.IndexOf('\n');
        return (nl > 0 ? t.Substring(0, nl) : t).Trim();
    }

    private static BravelyAccountManager? TryGetManager()
    {
        try
        {
            // Null when there is no current App, no observer or no manager yet.
            return (System.Windows.Application.Current as App)?.BravelyAccountObserver?.Manager;
        }
        catch (Exception ex)
        {
            // Returning null here means every sign-in / session-restore fails shortly
            // after with "manager unavailable" — surface the genuine cause so a
            // supportable symptom explains itself.
            DiagnosticLogBuffer.Shared.Warn("BravelyAuthService",
                "TryGetManager: Application.Current access threw; returning null (sign-in/session-restore will fail)", ex);
            return null;
        }
    }

    private void OnManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BravelyAccountManager manager)
            return;
        // Only changes to Account or CurrentState re-snapshot the state and re-read the token;
        // other properties are ignored.
        if (e.PropertyName == nameof(BravelyAccountManager.Account) ||
            e.PropertyName == nameof(BravelyAccountManager.CurrentState))
        {
            SnapshotFromManager(manager);
            // Not awaited, so the token can be read after handlers of SignedIn or SignedOut have
            // already run.
            RefreshBasCacheAsync();
        }
    }

    /// <summary>
    /// A non-null account is snapshotted. A null account clears the identity only in the Anonymous
    /// state; in any other state the previous snapshot is kept.
    /// </summary>
    private void SnapshotFromManager(BravelyAccountManager manager)
    {
        var account = manager.Account;
        if (account is not null)
        {
            var wasSignedIn = IsSignedIn;
            // A restore can populate the manager's Account silently; without this
            // fire, long-lived facade holders never see the transition.
            SnapshotFromAccount(account);
            // Fires only on a transition into the signed-in state, so re-snapshotting an account
            // already signed in raises nothing.
            if (!wasSignedIn && IsSignedIn)
                FireSignedIn();
            return;
        }

        if (manager.CurrentState == BravelyAccountManager.State.Anonymous)
        {
            // The manager's permanent sign-out already cleared the session store.
            // Forget the cached identity and token too, so a stale token is not
            // handed out after sign-out.
            var wasSignedIn = IsSignedIn;
            _account = null;
            _email = null;
            _cachedBas = null;
            if (wasSignedIn)
                FireSignedOut();
        }
    }

    private void SnapshotFromAccount(BravelyAccount.BravelyAccount account)
    {
        // A blank email on the new account keeps the previous _email rather than clearing it.
        _account = account;
        if (!string.IsNullOrWhiteSpace(account.Email))
            _email = account.Email;
    }

    private async Task RefreshBasCacheAsync()
    {
        try
        {
            // Any stored value under the tombstone key, even an empty one, blanks the cache.
            if (await _storage.GetSecretAsync(SignOutTombstoneKey).ConfigureAwait(false) is not null)
            {
                // Signed-out boundary: the stored token may survive a permanent
                // sign-out, so the cache read gates on the tombstone — otherwise
                // the old raw token survives in memory.
                _cachedBas = null;
                return;
            }

            var raw = await _storage.GetSecretAsync("bas.v1").ConfigureAwait(false);
            if (raw is null)
            {
                _cachedBas = null;
                return;
            }
            var basToken = Encoding.UTF8.GetString(raw);
            // A blank token is treated as no token.
            _cachedBas = string.IsNullOrWhiteSpace(basToken) ? null : basToken;
        }
        catch (Exception ex)
        {
            // The cache keeps whatever value it had before the failed read.
            _logger?.LogDebug(ex, "Failed to read BAS from secure storage");
        }
    }

    private void FireSignedIn()
    {
        // The delegate is copied first so subscriptions changed during the loop don't affect this
        // firing.
        var handlers = SignedIn;
        if (handlers is null)
            return;
        // Each handler is called on its own, so one that throws doesn't stop the rest; the error
        // is only logged.
        foreach (var handler in handlers.GetInvocationList().Cast<Action>())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "SignedIn event subscriber failed");
            }
        }
    }

    private void FireSignedOut()
    {
        var handlers = SignedOut;
        if (handlers is null)
            return;
        // Same per-handler isolation as FireSignedIn.
        foreach (var handler in handlers.GetInvocationList().Cast<Action>())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "SignedOut event subscriber failed");
            }
        }
    }

    /// <summary>
    /// With no provider attached, this falls back to the machine name with a "dev_" prefix.
    /// </summary>
    private string DeviceId()
        => _deviceIdProvider?.Invoke() ?? "dev_" + Environment.MachineName;

    private string DeviceName()
        => _deviceNameProvider?.Invoke() ?? Environment.MachineName;

    /// <summary>
    /// `ba_` recognised-account test, shared by <c>StoredSessionAfterStopAsync</c>. Takes the
    /// Account nullable and answers null-safely.
    /// </summary>
    internal static bool IsRecognisedAccount(BravelyAccount.BravelyAccount? account)
    {
        // A null account or a null id gives false; otherwise the same ordinal "ba_" test as
        // IsSignedIn applies.
        var basId = account?.BravelyAccountId;
        return basId is not null && basId.StartsWith("ba_", StringComparison.Ordinal);
    }
}
