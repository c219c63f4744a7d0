namespace Scry.InstallTokens;

using ScryLinuxHost.Services;

/// <summary>Looks for an install token file, waiting out transient failures instead of hammering a dead server.</summary>
/// <remarks>
/// Holds the retry schedule, so it applies to every path that runs a check. Holds no UI reference:
/// front ends call CheckNowAsync or TickAsync rather than the reverse.
/// </remarks>
internal sealed class InstallTokenPoller
{
    // The schedule a transient failure steps through, and what it holds at after the last step.
    // Between tries the front end keeps looking at the file at its normal cadence; this stretches the
    // gaps between attempts without changing how often the file is looked at.
    public static readonly TimeSpan[] Backoff = [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(60)];

    private readonly InstallTokenPickup _pickup;
    private readonly Func<bool> _sessionHeld;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string, string> _log;
    private readonly object _gate = new();

    /// <summary>
    /// These two fields and the ones below are read and written only under _gate.
    /// </summary>
    private int _failures;
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

    // The cancellation source of the check running right now, so a cancel knows what to cancel. It is
    // disposed once the check it serves has finished, so cancelling tolerates having nothing left.
    private CancellationTokenSource? _current;

    // Set before cancelling when the person asked for it, because the file is handled differently
    // afterwards.
    private bool _cancelledByPerson;

    // The check that is running or the last one started, so a front end does not have to hold its own
    // reference in order to await it.
    private Task<InstallTokenPickupResult>? _inFlight;

    public InstallTokenPoller(InstallTokenPickup pickup, Func<bool> sessionHeld, Func<DateTimeOffset> now, Action<string, string> log)
    {
        _pickup = pickup;
        _sessionHeld = sessionHeld;
        _now = now;
        _log = log;
    }

    public int ConsecutiveFailures { get { lock (_gate) { return _failures; } } }
    public DateTimeOffset NotBefore { get { lock (_gate) { return _notBefore; } } }
    public bool IsRunning => _pickup.IsRunning;

    /// <summary>The check running right now, or null when none has been started or the last one has finished.</summary>
    public Task<InstallTokenPickupResult>? InFlight
    {
        // A finished task reads as null, so callers only ever await live work.
        get { lock (_gate) { return _inFlight is { IsCompleted: false } task ? task : null; } }
    }

    /// <summary>
    /// The person signed out: cancels a check in flight, resets the schedule, and removes the file.
    /// </summary>
    /// <remarks>
    /// Deleting an absent file is the desired end state, so this is safe to call when no check ever ran.
    /// </remarks>
    public void ForgetOnSignOut()
    {
        lock (_gate)
        {
            _failures = 0;
            _notBefore = DateTimeOffset.MinValue;
            // Cancelling inside the lock orders it against RunAsync clearing _current.
            if (_current is { } cts)
            {
                _cancelledByPerson = true;
                try { cts.Cancel(); }
                // The check finished between the read above and this point; there is nothing left to cancel.
                catch (ObjectDisposedException) { }
            }
        }

        // Runs outside the lock and whether or not a check was running, so a token kept for retry
        // does not outlive the session.
        if (InstallTokenFile.Delete(_pickup.Path))
        {
            _log("info", "Install token file: signed out; removed any token kept for a retry [sign-out].");
        }
    }

    /// <summary>Runs a check unless one is already running, the session is already open, or the schedule is holding it off.</summary>
    /// <remarks>
    /// When nothing is started, the returned task has already completed with null.
    /// </remarks>
    public Task<InstallTokenPickupResult> TickAsync(string source = "poll")
    {
        // IsRunning is read without the lock. A racing second start is still turned away by the
        // pickup's own AlreadyRunning guard.
        if (_pickup.IsRunning || _sessionHeld()) { return Task.FromResult<InstallTokenPickupResult>(null!); }
        // While _now() is before _notBefore the tick is skipped. MinValue never holds a tick off.
        lock (_gate)
        {
            // Holding off leaves the file untouched, so nothing is lost and the next timer tick tries
            // again.
            if (_now() < _notBefore) { return Task.FromResult<InstallTokenPickupResult>(null!); }
        }
        return Start(source);
    }

    /// <summary>Runs a check no schedule can defer, used when the person asked right now.</summary>
    /// <remarks>
    /// When the session is already open, the returned task has already completed with null.
    /// </remarks>
    public Task<InstallTokenPickupResult> CheckNowAsync(string source)
    {
        // Ignores _notBefore, so the person's request is not delayed by the backoff, but it still
        // cannot overlap a running check.
        if (_sessionHeld()) { return Task.FromResult<InstallTokenPickupResult>(null!); }
        return Start(source);
    }

    /// <summary>Starts the check and remembers it when there is something worth awaiting.</summary>
    /// <remarks>
    /// A check that finished before this method returned is not kept: InFlight means a check is worth
    /// waiting for, and a completed one is not.
    /// </remarks>
    private Task<InstallTokenPickupResult> Start(string source)
    {
        var running = RunAsync(source);
        // Only an unfinished task is recorded, so InFlight never holds a completed check.
        lock (_gate) { if (!running.IsCompleted) { _inFlight = running; } }
        return running;
    }

    /// <summary>
    /// A bounded wait for a check at launch, returning early rather than hanging the UI when the
    /// server is unreachable. Safe to abandon: the check still runs to a conclusion in the
    /// background, and TickAsync is skipped while it does.
    /// </summary>
    /// <param name="wait">How long the launch is willing to hold the start page open.</param>
    public async Task<InstallTokenLaunchCheck> CheckAtLaunchAsync(TimeSpan wait)
    {
        var running = CheckNowAsync("launch");

        // The delay is not cancelled when the check wins; it simply elapses unobserved.
        if (ReferenceEquals(await Task.WhenAny(running, Task.Delay(wait)).ConfigureAwait(false), running))
        {
            return new(true, await running.ConfigureAwait(false), running);
        }

        _log("info", "Install token file: still signing in when the launch went on; it finishes in the background [launch].");
        return new(false, null, running);
    }

    /// <summary>
    /// Cancels the redeem in flight because the person asked. Returns false when nothing was in flight.
    /// </summary>
    public bool CancelByPerson()
    {
        lock (_gate)
        {
            if (_current is null) { return false; }
            _cancelledByPerson = true;
            try { _current.Cancel(); }
            // The check finished between the check above and this point; there is nothing left to cancel.
            catch (ObjectDisposedException) { return false; }
            return true;
        }
    }

    private async Task<InstallTokenPickupResult> RunAsync(string source)
    {
        var cts = new CancellationTokenSource();
        try
        {
            bool owns;
            lock (_gate)
            {
                // Each run that takes the empty slot clears the previous person-cancel flag, so an
                // earlier cancel cannot mark this check. A run finding another check's source leaves
                // it and its flag alone, so a cancel still reaches that check.
                owns = _current is null;
                if (owns)
                {
                    _current = cts;
                    _cancelledByPerson = false;
                }
            }

            InstallTokenPickupResult result;
            try
            {
                // The token is passed into the pickup, so Cancel reaches both the file read and
                // the sign-in.
                result = await _pickup.CheckAsync(source, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                // Before anything after the check resumes, so a cancel cannot race the disposal.
                lock (_gate) { if (owns) { _current = null; } }
            }

            // Copied under the lock once _current is cleared, so no later cancel can change it.
            bool cancelledByPerson;
            lock (_gate) { cancelledByPerson = owns && _cancelledByPerson; }

            switch (result.Outcome)
            {
                case InstallTokenPickupOutcome.AlreadyRunning:
                    // Not this check's result to report and not its schedule to change: the other one owns both.
                    return result;
                case InstallTokenPickupOutcome.Retry:
                    int took;
                    lock (_gate)
                    {
                        // Failure n waits Backoff[min(n, 5) - 1]: the 1st waits 5 s, the 3rd 20 s,
                        // and the 5th and every later one 60 s.
                        took = ++_failures;
                        _notBefore = _now() + Backoff[Math.Min(took, Backoff.Length) - 1];
                    }
                    // The first failure is the interesting one, and whoever is watching needs to
                    // know a wait is on.
                    if (took == 1)
                    {
                        // The listed numbers must be kept in step with Backoff.
                        _log("warn", $"Install token file: couldn't reach the server; trying again after 5, 10, 20, 40, then every 60 seconds [{source}].");
                    }
                    return result;
                case InstallTokenPickupOutcome.Cancelled:
                    // A person's cancel removes the file, so the token is not picked up again at the
                    // next tick.
                    if (cancelledByPerson)
                    {
                        // Deletes regardless of content, unlike the spent-token path, because the
                        // person gave up on this token.
                        InstallTokenFile.Delete(_pickup.Path);
                        _log("info", $"Install token file: the person cancelled the sign-in; removed the file [{source}].");
                        ResetBackoff(source);
                        return result;
                    }
                    return result;
                // Busy neither counts as a failure nor clears the schedule, and the file is kept.
                case InstallTokenPickupOutcome.Busy:
                    return result;
                // Every other concluded outcome clears the failure count and the hold-off.
                default:
                    ResetBackoff(source);
                    return result;
            }
        }
        finally
        {
            // Disposed only after _current was cleared under the lock, so Cancel never sees a
            // disposed source it still references.
            cts.Dispose();
        }
    }

    // Clears the schedule once a check has come to a conclusion. Logged, names no token, and says how
    // many tries it took.
    private void ResetBackoff(string source)
    {
        int failures;
        lock (_gate)
        {
            failures = _failures;
            _failures = 0;
            _notBefore = DateTimeOffset.MinValue;
        }
        // More than one failure means at least one retry happened before this answer, which is
        // worth noting.
        if (failures > 1)
        {
            _log("info", $"Install token file: answered after {failures} tries [{source}].");
        }
    }
}
