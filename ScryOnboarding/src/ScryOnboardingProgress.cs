using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// The Scry host's one reader of onboarding state — the entity dimension (owed vs cleared) and
/// whether the last read still belongs to the signed-in account (<see cref="IsCurrent"/>).
/// It decides NOTHING by itself: no outcome branch is taken in this type, only recorded
/// (<see cref="RunStarted"/>) and observable (<see cref="RunMustEnd"/>). It owns the client-side
/// notion of account continuity: an account change must end the run in flight.
/// </summary>
public sealed class ScryOnboardingProgress
{
    /// <summary>Bounded re-reads when the account changes under a read (see Refresh).</summary>
    private const int MaxRereads = 3;

    /// <summary>
    /// These seams are all the type knows about the outside; the tests substitute them.
    /// </summary>
    private readonly Func<CancellationToken, Task<OnboardingState>> _load;
    private readonly Func<string?> _signedInAccount;
    private string? _stateAccountId;
    private bool _loaded;
    private bool _runActive;
    private string? _runAccountId;
    /// <summary>
    /// Guards the state and run fields. The account delegates are called outside the lock so that
    /// foreign code never runs while it is held.
    /// </summary>
    private readonly object _sync = new();
    private OnboardingState _state = OnboardingState.Empty;

    /// <summary>Production form; tests construct the seams directly.</summary>
    public ScryOnboardingProgress(
        Func<CancellationToken, Task<OnboardingState>> load,
        Func<string?> signedInAccount)
    {
        _load = load ?? throw new ArgumentNullException(nameof(load));
        _signedInAccount = signedInAccount ?? throw new ArgumentNullException(nameof(signedInAccount));
    }

    /// <summary>The wiring over the SDK's own OnboardingFlow: the caller passes the flow it is
    /// about to run with, so this read is the same state that run will consult.</summary>
    public static ScryOnboardingProgress For(OnboardingFlow flow, BravelyAccountManager account)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(account);
        return new ScryOnboardingProgress(
            ct => flow.LoadStateAsync(ct),
            () => account.Account?.BravelyAccountId);
    }

    /// <summary>Last read state — <see cref="OnboardingState.Empty"/> until the first Refresh.</summary>
    public OnboardingState State { get { lock (_sync) return _state; } }

    /// <summary>The account the last read was taken FOR (null = no signed-in account).</summary>
    public string? StateAccountId { get { lock (_sync) return _stateAccountId; } }

    /// <summary>Whether <see cref="State"/> has been read and belongs to the account signed in now.</summary>
    public bool IsCurrent
    {
        get
        {
            // Compared without case-folding, unlike ScryFirstConnectionRules.NormalizeAccountId,
            // so "A" and "a" count as different accounts here.
            var now = Normalize(_signedInAccount());
            lock (_sync) return _loaded && string.Equals(_stateAccountId, now, StringComparison.Ordinal);
        }
    }

    /// <summary>Reads the SDK's own OnboardingFlow store and pins the result to the signed-in
    /// account AT READ TIME. A read that races an account change is retried a bounded number of
    /// times; the last attempt is pinned to the account signed in before it, so it reads as
    /// stale rather than being attributed to the new account.</summary>
    public async Task<OnboardingState> RefreshAsync(CancellationToken ct = default)
    {
        // The loop ends only through one of the two returns; attempt counts from 0, so with
        // MaxRereads 3 there are at most three loads.
        for (var attempt = 0; ; attempt++)
        {
            var before = Normalize(_signedInAccount());
            var state = await _load(ct).ConfigureAwait(false);
            var after = Normalize(_signedInAccount());

            // The same account on both sides of the load means the read is pinned to that account;
            // null on both sides also matches.
            if (string.Equals(before, after, StringComparison.Ordinal))
            {
                lock (_sync) { _state = state; _stateAccountId = after; _loaded = true; }
                return state;
            }
            // The final read is pinned to the earlier account, so IsCurrent stays false for the
            // new account until another refresh.
            if (attempt + 1 >= MaxRereads)
            {
                lock (_sync) { _state = state; _stateAccountId = before; _loaded = true; }
                return state;
            }
        }
    }

    /// <summary>
    /// The entity question: does this account still owe Scry its onboarding? It does unless
    /// the SDK has recorded onboarding as completed or the first connection has already been
    /// completed, so a host that already ran Scry's ceremony once does not run it again.
    /// </summary>
    public static bool ExperienceOwed(OnboardingState state, bool firstConnectionCompleted)
        => !state.OnboardingCompleted && !firstConnectionCompleted;

    /// <summary>Records that the outcome dispatcher's ending is running for the account currently
    /// signed in — the baseline <see cref="RunMustEnd"/> compares against.</summary>
    public void RunStarted()
    {
        var now = Normalize(_signedInAccount());
        // A sign-out before this call records null as the baseline, so signing in afterwards also
        // makes RunMustEnd true.
        lock (_sync) { _runActive = true; _runAccountId = now; }
    }

    /// <summary>Records that the run has ended on its own terms (completed or cancelled).</summary>
    public void RunEnded()
    {
        // Clearing the flag makes RunMustEnd false whatever account is then signed in.
        lock (_sync) { _runActive = false; _runAccountId = null; }
    }

    /// <summary>
    /// Whether the host must cancel the run NOW: a run is active and the signed-in account is no
    /// longer the one it started for — including a sign-out with no replacement, so the previous
    /// account's outcome is never shown.
    /// </summary>
    public bool RunMustEnd
    {
        get
        {
            var now = Normalize(_signedInAccount());
            // A null baseline with a null current account matches, so this stays false.
            lock (_sync) return _runActive && !string.Equals(_runAccountId, now, StringComparison.Ordinal);
        }
    }

    /// <summary>A blank id is null; any other id is kept exactly as given, without trimming or
    /// case-folding.</summary>
    private static string? Normalize(string? accountId)
        => string.IsNullOrWhiteSpace(accountId) ? null : accountId;
}
