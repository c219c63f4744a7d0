// Stand-in for the maker's account library (the account manager), written from this project's calls.
// Sign-in is local: an email signs in without a server, and the session persists in IBravelyStorage.
// Billing answers unpaid: the account has no entitlements.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravelyAccount.OAuthClient;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccount;

/// <summary>The session of one app on this machine: who is signed in, and what the account holds.</summary>
public sealed class BravelyAccountManager : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>Environment variable naming the local account a provider sign-in signs in.</summary>
    public const string LocalEmailVariable = "BRAVELY_LOCAL_EMAIL";

    public enum State
    {
        Anonymous,
        SignedOut,
        SignedIn,
        Ready,
        MachineLimited,
        Disabled,
        Unavailable,
    }

    private readonly IBravelyStorage _storage;
    private readonly InstallTokenStore _tokens;
    private BravelyAccount? _account;
    private State _state = State.Anonymous;
    private IReadOnlyList<BravelyEntitlement> _entitlements = [];
    private StorageReadStatus _storageStatus = StorageReadStatus.Readable;
    private AccessState _access = AccessState.Unknown;

    private BravelyAccountManager(BravelyConfig config, IBravelyStorage storage)
    {
        Config = config;
        _storage = storage;
        _tokens = new InstallTokenStore(storage);
        Journey = new BravelyJourney(null, config.AppSlug, OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            config.AppVersion, config.LibVersion);
        OfferSetup = new OfferSetupStore();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the service retires the library version in use (never, locally).</summary>
    public event EventHandler<LibVersionPolicy>? DeprecationNoticeReceived { add { } remove { } }

    public BravelyConfig Config { get; }

    public BravelyAccount? Account { get => _account; private set => Set(ref _account, value); }

    public State CurrentState { get => _state; private set => Set(ref _state, value); }

    /// <summary>The signed-in account's active entitlements (none: nothing is bought locally).</summary>
    public IReadOnlyList<BravelyEntitlement> Entitlements { get => _entitlements; private set => Set(ref _entitlements, value); }

    /// <summary>Whether the signed-in session is written to the store (and survives a restart).</summary>
    public bool HasPersistedSession { get; private set; }

    public StorageReadStatus SessionStorageStatus { get => _storageStatus; private set => Set(ref _storageStatus, value); }

    public string InstallId { get; set; } = "";

    public BravelyJourney Journey { get; }

    public OfferSetupStore OfferSetup { get; }

    public static Task<BravelyAccountManager> CreateAsync(BravelyConfig config, IBravelyStorage storage,
        HttpClient? httpClient = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(storage);
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new BravelyAccountManager(config, storage));
    }

    /// <summary>
    /// Signs in. There is no browser or provider here: an email sign-in signs in the address the
    /// sign-in screen offered (<see cref="EmailSignIn"/>); otherwise the local account named by
    /// <see cref="LocalEmailVariable"/> signs in; without either the sign-in is refused.
    /// </summary>
    public async Task<BravelyAccount> SignInAsync(CancellationToken ct = default, ProviderHint? providerHint = null)
    {
        var email = (providerHint == ProviderHint.Email ? EmailSignIn.Take() : null)
                    ?? Environment.GetEnvironmentVariable(LocalEmailVariable);
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            throw new BravelyApiException(401, "local_account_not_configured",
                $"No local account: set {LocalEmailVariable} to the email to sign in with.");
        var account = BravelyAccount.ForEmail(email);
        await CompleteSignInAsync(account, ct).ConfigureAwait(false);
        return account;
    }

    /// <summary>Signs in the account that issued <paramref name="installToken"/>, spending one use.</summary>
    public async Task<BravelyAccount> SignInWithInstallTokenAsync(string installToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(installToken))
            throw new BravelyInstallTokenRejectedException();
        var account = await _tokens.RedeemAsync(installToken, ct).ConfigureAwait(false);
        await CompleteSignInAsync(account, ct).ConfigureAwait(false);
        return account;
    }

    /// <summary>Ends the session: the store forgets it and a sign-out tombstone is written.</summary>
    public async Task SignOutAsync()
    {
        await SessionStore.ClearAsync(_storage).ConfigureAwait(false);
        HasPersistedSession = false;
        Account = null;
        Entitlements = [];
        Access = AccessState.Unknown;
        CurrentState = State.SignedOut;
        CurrentState = State.Anonymous;
    }

    /// <summary>Reads the persisted session back (boot restore).</summary>
    public async Task<RestoreResult> RestoreWithResultAsync(CancellationToken ct = default)
    {
        var (account, unreadable, signedOut) = await SessionStore.ReadAsync(_storage, ct).ConfigureAwait(false);
        SessionStorageStatus = unreadable ? StorageReadStatus.Unreadable : StorageReadStatus.Readable;
        if (account is null)
        {
            HasPersistedSession = false;
            CurrentState = signedOut ? State.SignedOut : State.Anonymous;
            return new RestoreResult(
                unreadable ? RestoreOutcome.StorageUnreadable : signedOut ? RestoreOutcome.SignedOut : RestoreOutcome.NoSession,
                unreadable, AccessResolved: !unreadable);
        }

        HasPersistedSession = true;
        Account = account;
        CurrentState = State.SignedIn;
        return new RestoreResult(RestoreOutcome.Restored, false, AccessResolved: true);
    }

    /// <summary>Writes the in-memory session to the store again; true when it is stored now.</summary>
    public async Task<bool> RetrySessionPersistenceAsync(CancellationToken ct = default)
    {
        if (Account is null)
            return false;
        await SessionStore.WriteAsync(_storage, Account, ct).ConfigureAwait(false);
        HasPersistedSession = true;
        return true;
    }

    /// <summary>The account's entitlements for this app. Answers (never throws) for a signed-out manager.</summary>
    public Task<IReadOnlyList<BravelyEntitlement>> GetEntitlementsAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Account is null ? [] : Entitlements);
    }

    /// <summary>Entitlement keys across every app of the account.</summary>
    public Task<BravelyAccountEntitlements> GetAccountEntitlementsAsync(CancellationToken ct = default, bool confirmation = false)
    {
        ct.ThrowIfCancellationRequested();
        var keys = Account is null ? [] : Entitlements.Select(e => e.LookupKey).OfType<string>().ToArray();
        return Task.FromResult(new BravelyAccountEntitlements(keys));
    }

    /// <summary>The access this manager last read (<see cref="AccessState.Unknown"/> before the first read).</summary>
    public AccessState Access { get => _access; private set => Set(ref _access, value); }

    /// <summary>The account's no-card trial (none: the stand-in grants no trial).</summary>
    public TrialStatus? Trial => null;

    /// <summary>
    /// Reads the account's access: Paid while it holds an entitlement; a signed-in account without one is
    /// offered a trial (which <see cref="StartNoCardTrialAsync"/> then refuses), a signed-out one None.
    /// </summary>
    public Task<AccessState> ReadAccessAsync(BravelyEntitlementReadKind kind = BravelyEntitlementReadKind.Current,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var held = Account is null ? [] : Entitlements;
        Access = held.Count > 0
            ? new AccessState(AccessStateKind.Paid, held.Select(e => e.ExpiresAt).Max())
            : new AccessState(Account is null ? AccessStateKind.None : AccessStateKind.TrialAvailable);
        return Task.FromResult(Access);
    }

    /// <summary>Asks for a no-card trial; the stand-in has no trial to grant.</summary>
    public Task<TrialGrantResult> StartNoCardTrialAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new TrialGrantResult(false, Account is null ? "not_signed_in" : "trial_unavailable", null));
    }

    /// <summary>Asks to extend the no-card trial; there is none to extend.</summary>
    public Task<TrialExtensionResult> ExtendNoCardTrialAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new TrialExtensionResult(false, "no_trial", null));
    }

    /// <summary>Binds a pay-first purchase's claim to the account; no such purchase exists locally.</summary>
    public Task<PayFirstClaimResult> ConsumeClaimAsync(string claimToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new PayFirstClaimResult(false, Account is null ? "not_signed_in" : "claim_not_found", null));
    }

    public async Task EnsureInstallIdAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(InstallId))
            InstallId = await BravelyInstallMetrics.GetOrCreateInstallIdAsync(_storage, ct).ConfigureAwait(false);
    }

    public Task<BravelyCreatedInstallToken> CreateInstallTokenAsync(int? expiresInMinutes, int? maxUses, string? label,
        CancellationToken ct = default)
        => _tokens.CreateAsync(RequireAccount(), expiresInMinutes, maxUses, label, ct);

    public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListInstallTokensAsync(CancellationToken ct = default)
        => _tokens.ListAsync(RequireAccount(), ct);

    public Task RevokeInstallTokenAsync(string id, CancellationToken ct = default)
        => _tokens.RevokeAsync(RequireAccount(), id, ct);

    public Task<int> RevokeAllInstallTokensAsync(CancellationToken ct = default)
        => _tokens.RevokeAllAsync(RequireAccount(), ct);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private BravelyAccount RequireAccount() => Account ?? throw new BravelyNotSignedInException();

    private async Task CompleteSignInAsync(BravelyAccount account, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await SessionStore.WriteAsync(_storage, account, ct).ConfigureAwait(false);
        HasPersistedSession = true;
        Entitlements = [];
        Account = account;
        CurrentState = State.SignedIn;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The persisted session: the account record, its bearer token and the sign-out tombstone.</summary>
internal static class SessionStore
{
    private const string SessionKey = "session.v1";
    private const string TokenKey = "bas.v1";
    private const string SignedOutKey = "signed_out.v1";

    public static async Task<(BravelyAccount? Account, bool Unreadable, bool SignedOut)> ReadAsync(IBravelyStorage storage, CancellationToken ct)
    {
        try
        {
            if (await storage.GetSecretAsync(SignedOutKey, ct).ConfigureAwait(false) is not null)
                return (null, false, true);
            var raw = await storage.GetSecretAsync(SessionKey, ct).ConfigureAwait(false);
            return (raw is { Length: > 0 } ? JsonSerializer.Deserialize<BravelyAccount>(raw) : null, false, false);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException or UnauthorizedAccessException)
        {
            return (null, true, false);
        }
    }

    public static async Task WriteAsync(IBravelyStorage storage, BravelyAccount account, CancellationToken ct)
    {
        await storage.SetSecretAsync(SessionKey, JsonSerializer.SerializeToUtf8Bytes(account), ct).ConfigureAwait(false);
        var token = "bas_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        await storage.SetSecretAsync(TokenKey, Encoding.UTF8.GetBytes(token), ct).ConfigureAwait(false);
        await storage.DeleteSecretAsync(SignedOutKey, ct).ConfigureAwait(false);
    }

    public static async Task ClearAsync(IBravelyStorage storage)
    {
        await storage.DeleteSecretAsync(SessionKey).ConfigureAwait(false);
        await storage.DeleteSecretAsync(TokenKey).ConfigureAwait(false);
        await storage.SetSecretAsync(SignedOutKey, [1]).ConfigureAwait(false);
    }
}
