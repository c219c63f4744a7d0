/*
 * Gates sign-ins with an install token behind one busy flag. TryEnter takes the flag, and it is
 * released either in Finish or in the entry method's finally when no attempt started.
 * CheckFileAsync, called directly or every PollInterval by the poll loop, checks the account state
 * and the token file, then either returns early or hands the token to RunAsync. SignInAsync hands
 * a token over directly. RunAsync races the injected sign-in against a cancel signal that
 * CancelCurrent completes, and Finish runs a per-origin settle callback. For the file, that
 * callback keeps the failure streak, the cooldown and the cancelled identity. Each listener call
 * is guarded, so a throwing listener is only logged.
 */
using Microsoft.Extensions.Logging;

namespace Scry.Services.InstallTokens;

/// <summary>
/// Outcome of one sign-in; a RetryAfter longer than the computed cooldown replaces it in
/// SettleFile.
/// </summary>
internal sealed record InstallTokenAttempt(
    InstallTokenAttemptKind Kind,
    AuthResult? Auth = null,
    string? Message = null,
    TimeSpan? RetryAfter = null);

/// <summary>
/// With Report false, the end log and the thrown-sign-in warning are skipped unless the attempt
/// succeeded; CheckFileAsync sets it false for retries within a failing streak.
/// </summary>
internal sealed record InstallTokenSignInOptions(bool Report = true);

internal sealed record InstallTokenAttemptEnded(
    InstallTokenOrigin Origin,
    InstallTokenAttempt Attempt);

// One sign-in with a seeded install token at a time, with limits: a failed sign-in is left alone for a cooldown
// that grows at each failure, a cancelled one is left alone until the file changes and the file is dropped
// when signed in already - file or argument, both go through this
internal sealed class InstallTokenSignInCoordinator : IDisposable
{
    /// <summary>
    /// Also the base of BackoffFor, which doubles it at each failure.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Cap for BackoffFor, reached at streak 7, where 5 s · 2^6 = 320 s is cut to 300 s.
    /// </summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Floor for the cooldown after a Failed attempt, so a first Failed try waits 60 s instead of 5
    /// s.
    /// </summary>
    public static readonly TimeSpan FailedBackoff = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan RateLimitBackoff = TimeSpan.FromSeconds(30);

    private readonly IInstallTokenStore _store;
    /// <summary>
    /// If this throws, SafeAccountState reads it as NotNow.
    /// </summary>
    private readonly Func<InstallTokenAccountState> _accountState;
    /// <summary>
    /// Always called with CancellationToken.None, so cancelling only stops the wait, never the
    /// sign-in itself.
    /// </summary>
    private readonly Func<string, InstallTokenSignInOptions, CancellationToken, Task<InstallTokenAttempt>> _signIn;
    private readonly ILogger? _logger;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// 1 while an attempt holds the gate, 0 otherwise; changed only by TryEnter and Exit.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Completing this ends RunAsync's wait; it is set per attempt and cleared in Finish.
    /// </summary>
    private TaskCompletionSource? _cancelWait;

    /// <summary>
    /// Failures in a row for the file identity in _streakIdentity; this count drives the cooldown.
    /// </summary>
    private int _streak;
    private string? _streakIdentity;
    /// <summary>
    /// A file with this identity is not tried again until its identity changes or OnSignedOut runs.
    /// </summary>
    private string? _cancelledIdentity;
    /// <summary>
    /// CheckFileAsync does not read the file before this time; MinValue means no cooldown.
    /// </summary>
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

    private CancellationTokenSource? _pollCts;

    /// <summary>
    /// Last refusal reason logged, so a file refused for the same reason warns once instead of at
    /// every poll.
    /// </summary>
    private string? _lastRefusal;

    public InstallTokenSignInCoordinator(
        IInstallTokenStore store,
        Func<InstallTokenAccountState> accountState,
        Func<string, InstallTokenSignInOptions, CancellationToken, Task<InstallTokenAttempt>> signIn,
        ILogger? logger = null,
        Func<DateTimeOffset>? now = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _accountState = accountState ?? throw new ArgumentNullException(nameof(accountState));
        _signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
        _logger = logger;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public event Action<InstallTokenOrigin>? AttemptStarted;

    public event Action<InstallTokenAttemptEnded>? AttemptEnded;

    public event Action? GateReleased;

    internal int FailingStreak => _streak;

    /// <summary>
    /// The file's existence is checked before the gate is taken. The other checks then run in
    /// order: already signed in, account not ready, same file as a cancelled one, a changed file
    /// ending the streak, the cooldown, and only then the read.
    /// </summary>
    public async Task<InstallTokenCheck> CheckFileAsync(CancellationToken ct = default)
    {
        if (!_store.Exists())
        {
            // Forgetting the reason lets a later file refused the same way be logged again.
            _lastRefusal = null;
            return InstallTokenCheck.NoFile;
        }

        // Another attempt, from the file or handed over directly, holds the gate; no state is
        // touched.
        if (!TryEnter())
        {
            return InstallTokenCheck.Busy;
        }

        // Once true, RunAsync owns the gate and Finish releases it, so the finally must not
        // release it as well.
        var handedOver = false;
        try
        {
            var account = SafeAccountState();
            if (account == InstallTokenAccountState.SignedIn)
            {
                // Runs even during a cooldown, so a file left over from before sign-in is removed
                // at the next check.
                var removed = _store.Delete();
                ResetStreak();
                _logger?.LogInformation(removed
                    ? "Install token: already signed in on this PC, so the waiting install token file was removed without being used"
                    : "Install token: already signed in on this PC; the waiting install token file could not be removed");
                return InstallTokenCheck.AlreadySignedIn;
            }

            if (account == InstallTokenAccountState.NotNow)
            {
                return InstallTokenCheck.NotNow;
            }

            var identity = _store.Identity();
            if (_cancelledIdentity is not null)
            {
                // The same file as the cancelled one stays idle; any other identity clears the
                // mark and goes on.
                if (identity == _cancelledIdentity)
                {
                    return InstallTokenCheck.NotNow;
                }

                _cancelledIdentity = null;
            }

            // After two failures on file A, a replaced file B drops A's streak and cooldown and is
            // tried at once.
            if (_streak > 0 && identity != _streakIdentity)
            {
                ResetStreak();
            }

            if (_now() < _notBefore)
            {
                return InstallTokenCheck.NotNow;
            }

            InstallTokenFileRead read;
            try
            {
                // A read that throws becomes Refused with the exception type as reason, so the
                // once-per-reason logging covers it too.
                read = _store.Read();
            }
            catch (Exception ex)
            {
                read = new InstallTokenFileRead(InstallTokenFileState.Refused, null,
                    "it could not be read (" + ex.GetType().Name + ")");
            }

            switch (read.State)
            {
                case InstallTokenFileState.None:
                    _lastRefusal = null;
                    return InstallTokenCheck.NoFile;

                case InstallTokenFileState.Busy:
                    // Treated like a cooldown: no attempt and no log, and the next check tries
                    // again.
                    return InstallTokenCheck.NotNow;

                case InstallTokenFileState.Refused:
                    // Ordinal comparison; a repeated reason stays silent.
                    if (!string.Equals(_lastRefusal, read.Reason, StringComparison.Ordinal))
                    {
                        _lastRefusal = read.Reason;
                        _logger?.LogWarning(
                            "Install token: the install token file was not used because {Reason}", read.Reason);
                    }

                    return InstallTokenCheck.Refused;

                default:
                    _lastRefusal = null;
                    // Set before the await, since the gate is released by Finish from here on.
                    handedOver = true;
                    var identityAtStart = identity;
                    // Only the first try of a streak reports. The identity read before the attempt
                    // is what SettleFile records, even if the file changes meanwhile.
                    await RunAsync(read.Token ?? string.Empty, InstallTokenOrigin.File,
                            new InstallTokenSignInOptions(_streak == 0),
                            (attempt, afterCancel) => SettleFile(attempt, afterCancel, identityAtStart))
                        .ConfigureAwait(false);
                    // Also returned after a cancel; the real outcome reaches listeners through
                    // AttemptEnded.
                    return InstallTokenCheck.Attempted;
            }
        }
        finally
        {
            if (!handedOver)
            {
                Exit();
            }
        }
    }

    // Token handed over directly - the cooldown and the last refusal settle only through CheckFileAsync
    public async Task<InstallTokenAttempt?> SignInAsync(
        string token,
        InstallTokenOrigin origin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(token);

        // Null means another attempt holds the gate.
        if (!TryEnter())
        {
            return null;
        }

        var handedOver = false;
        try
        {
            // Only SignedIn stops a direct token; NotNow does not block it here. The caller gets a
            // Failed attempt with a message rather than null.
            if (SafeAccountState() == InstallTokenAccountState.SignedIn)
            {
                _logger?.LogInformation("Install token: already signed in on this PC, so the install token was not used");
                return new InstallTokenAttempt(InstallTokenAttemptKind.Failed,
                    Message: "Scry is already signed in on this PC.");
            }

            handedOver = true;
            // The no-op settle keeps direct tokens out of the streak, the cooldown and the
            // cancelled identity.
            return await RunAsync(token, origin, new InstallTokenSignInOptions(), static (_, _) => { })
                .ConfigureAwait(false);
        }
        finally
        {
            if (!handedOver)
            {
                Exit();
            }
        }
    }

    public void CancelCurrent()
    {
        // Only ends the wait, while the sign-in keeps running. TrySetResult makes repeat calls, or
        // calls with no attempt, do nothing.
        Volatile.Read(ref _cancelWait)?.TrySetResult();
    }

    /// <summary>
    /// Clears all file state so a file found later is tried at once, and removes any file still
    /// waiting.
    /// </summary>
    public void OnSignedOut()
    {
        ResetStreak();
        _cancelledIdentity = null;

        if (!_store.Exists())
        {
            return;
        }

        _logger?.LogInformation(_store.Delete()
            ? "Install token: signed out, so the waiting install token file was removed without being used"
            : "Install token: signed out; the waiting install token file could not be removed");
    }

    public void StartPolling()
    {
        if (_pollCts is not null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _pollCts = cts;
        // Fire and forget; PollAsync logs failed checks itself and keeps going.
        _ = Task.Run(() => PollAsync(cts.Token));
    }

    public void StopPolling()
    {
        // The exchange lets only one caller cancel and dispose a given source.
        var cts = Interlocked.Exchange(ref _pollCts, null);
        if (cts is null)
        {
            return;
        }

        try
        {
            // Cancel can throw from a registered callback; that is swallowed so Dispose still
            // runs.
            cts.Cancel();
        }
        catch
        {
        }

        cts.Dispose();
    }

    public void Dispose()
    {
        StopPolling();
    }

    private void ResetStreak()
    {
        _streak = 0;
        _streakIdentity = null;
        _notBefore = DateTimeOffset.MinValue;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        // The first check comes one tick, 5 s, after StartPolling.
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await CheckFileAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Install token: a look at the install token file threw {Type}",
                        ex.GetType().Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<InstallTokenAttempt> RunAsync(
        string token,
        InstallTokenOrigin origin,
        InstallTokenSignInOptions options,
        Action<InstallTokenAttempt, bool> settle)
    {
        // Asynchronous continuations keep CancelCurrent's TrySetResult from running the rest of
        // RunAsync on the caller's thread.
        var cancelWait = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _cancelWait, cancelWait);

        Raise(() => AttemptStarted?.Invoke(origin));

        var signIn = SignInSafelyAsync(token, options);
        // Whichever finishes first decides whether the result is returned now or after a cancel.
        var first = await Task.WhenAny(signIn, cancelWait.Task).ConfigureAwait(false);
        if (first == signIn)
        {
            var result = await signIn.ConfigureAwait(false);
            Finish(origin, options, result, false, settle);
            return result;
        }

        _logger?.LogInformation(
            "Install token: sign-in from the {Origin} cancelled; letting it finish in the background",
            Describe(origin));

        // Listeners get Cancelled now, but the gate stays held until the real sign-in ends.
        // Meanwhile CheckFileAsync returns Busy and SignInAsync returns null.
        var cancelled = new InstallTokenAttempt(InstallTokenAttemptKind.Cancelled);
        Raise(() => AttemptEnded?.Invoke(new InstallTokenAttemptEnded(origin, cancelled)));
        // Discarded task; Finish catches settle and listener errors, so nothing surfaces from it.
        _ = FinishAfterCancelAsync(signIn, origin, options, settle);
        return cancelled;
    }

    private async Task FinishAfterCancelAsync(
        Task<InstallTokenAttempt> signIn,
        InstallTokenOrigin origin,
        InstallTokenSignInOptions options,
        Action<InstallTokenAttempt, bool> settle)
    {
        var result = await signIn.ConfigureAwait(false);
        Finish(origin, options, result, true, settle);
    }

    private void Finish(
        InstallTokenOrigin origin,
        InstallTokenSignInOptions options,
        InstallTokenAttempt result,
        bool afterCancel,
        Action<InstallTokenAttempt, bool> settle)
    {
        try
        {
            try
            {
                settle(result, afterCancel);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Install token: settling the attempt threw {Type}", ex.GetType().Name);
            }

            // Quiet retries still log a success.
            if (options.Report || result.Kind is InstallTokenAttemptKind.Succeeded
                                             or InstallTokenAttemptKind.AlreadySignedIn)
            {
                _logger?.LogInformation(
                    "Install token: sign-in from the {Origin} ended: {Kind}{After}",
                    Describe(origin),
                    result.Kind,
                    afterCancel ? " (after Cancel)" : string.Empty);
            }

            // After a cancel, listeners already heard Cancelled; only a late success is announced
            // again.
            if (!afterCancel || result.Kind == InstallTokenAttemptKind.Succeeded)
            {
                Raise(() => AttemptEnded?.Invoke(new InstallTokenAttemptEnded(origin, result)));
            }
        }
        finally
        {
            // Cleared before Exit, so a new attempt's signal, set after it takes the gate, cannot
            // be wiped. GateReleased comes last so a listener can start the next attempt.
            Volatile.Write(ref _cancelWait, null);
            Exit();
            Raise(() => GateReleased?.Invoke());
        }
    }

    private void SettleFile(InstallTokenAttempt attempt, bool afterCancel, string identity)
    {
        switch (attempt.Kind)
        {
            case InstallTokenAttemptKind.Succeeded:
            case InstallTokenAttemptKind.AlreadySignedIn:
                if (_streak > 0)
                {
                    _logger?.LogInformation(
                        "Install token: the install token file's sign-in ended ({Kind}) after {Tries} tries",
                        attempt.Kind, _streak + 1);
                }

                ResetStreak();
                // The used file is removed so it cannot sign in again.
                if (!_store.Delete())
                {
                    _logger?.LogWarning("Install token: the used install token file could not be removed");
                }

                break;

            default:
                // A late result after Cancel, even a failure, marks the file as cancelled instead
                // of counting toward the streak.
                if (afterCancel || attempt.Kind == InstallTokenAttemptKind.Cancelled)
                {
                    ResetStreak();
                    _cancelledIdentity = identity;
                    _logger?.LogInformation(
                        "Install token: the sign-in was cancelled; the install token file waits until it changes");
                    break;
                }

                // At streak 1 with Failed, BackoffFor gives 5 s, which FailedBackoff lifts to 60
                // s; a RetryAfter of 90 s would lift it to 90 s. At streak 3 with another kind,
                // the wait is 20 s.
                _streak++;
                _streakIdentity = identity;
                var wait = BackoffFor(_streak);
                if (attempt.Kind == InstallTokenAttemptKind.Failed && wait < FailedBackoff)
                {
                    wait = FailedBackoff;
                }

                if (attempt.RetryAfter is { } retryAfter && retryAfter > wait)
                {
                    wait = retryAfter;
                }

                _notBefore = _now() + wait;
                // Only the first failure of a streak is logged, which matches the quiet retries.
                if (_streak == 1)
                {
                    _logger?.LogInformation(
                        "Install token: the sign-in did not finish ({Kind}); the file is kept and tried again in {Seconds:0} s, less often after each failure",
                        attempt.Kind, wait.TotalSeconds);
                }

                break;
        }
    }

    /// <summary>
    /// Gives 5 s · 2^(streak−1), capped at 300 s: streak 1 is 5 s, 2 is 10 s, 4 is 40 s, 7 and up
    /// is 300 s. Zero or less gives no wait. The exponent is held at 16 so Pow stays small.
    /// </summary>
    internal static TimeSpan BackoffFor(int streak)
    {
        if (streak <= 0)
        {
            return TimeSpan.Zero;
        }

        var seconds = PollInterval.TotalSeconds * Math.Pow(2, Math.Min(streak - 1, 16));
        return TimeSpan.FromSeconds(Math.Min(seconds, MaxBackoff.TotalSeconds));
    }

    /// <summary>
    /// Any exception becomes a Failed attempt, so RunAsync never awaits a faulted task.
    /// </summary>
    private async Task<InstallTokenAttempt> SignInSafelyAsync(
        string token, InstallTokenSignInOptions options)
    {
        try
        {
            return await _signIn(token, options, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (options.Report)
            {
                _logger?.LogWarning("Install token: the sign-in threw {Type}", ex.GetType().Name);
            }

            return new InstallTokenAttempt(InstallTokenAttemptKind.Failed,
                Message: "Sign-in didn't finish. Please try again.");
        }
    }

    /// <summary>
    /// NotNow on a throw makes CheckFileAsync wait for a later check, while SignInAsync still goes
    /// ahead.
    /// </summary>
    private InstallTokenAccountState SafeAccountState()
    {
        try
        {
            return _accountState();
        }
        catch
        {
            return InstallTokenAccountState.NotNow;
        }
    }

    /// <summary>
    /// Atomic, so only one of two racing callers gets the gate.
    /// </summary>
    private bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    private void Exit() => Volatile.Write(ref _busy, 0);

    private void Raise(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Install token: a listener threw {Type}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Any origin other than File or Argument is described as the sign-in screen.
    /// </summary>
    private static string Describe(InstallTokenOrigin origin) => origin switch
    {
        InstallTokenOrigin.File => "install token file",
        InstallTokenOrigin.Argument => "command line",
        _ => "sign-in screen"
    };
}
