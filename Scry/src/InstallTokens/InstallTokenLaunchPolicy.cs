namespace Scry.InstallTokens;

/// <summary>
/// Either a check finished with its result, or one is still running.
/// </summary>
internal sealed record InstallTokenLaunchCheck(
    bool Finished, InstallTokenPickupResult Result, Task<InstallTokenPickupResult> Running);

/// <summary>
/// What to do with a sign-in that arrives after the launch's arguments may
/// already have been routed.
/// </summary>
internal enum LateTokenSignIn
{
    /// <summary>
    /// No activation has been routed yet, so the activation handles it.
    /// </summary>
    LeaveToActivation,

    /// <summary>
    /// Already routed for this signed-in user; routing again would run the
    /// arguments twice.
    /// </summary>
    AlreadyRouted,

    /// <summary>
    /// The recorded arguments run here.
    /// </summary>
    Route,
}

/// <summary>
/// Tracks whether a launch's arguments were routed by an activation, and
/// holds arguments deferred until they can be run.
/// </summary>
internal sealed class InstallTokenRouting
{
    /// <summary>
    /// One lock guards the activation flag, the routed uid and the deferred list, so a late sign-in
    /// never sees a half-recorded activation.
    /// </summary>
    readonly object _gate = new();

    bool _activated;
    string _routedFor;
    List<string> _deferred;

    public void ActivationRouted(string signedInUid) {
        lock (_gate) {
            _activated = true;
            _routedFor = signedInUid;
        }
    }

    /// <summary>
    /// An empty or null uid never counts as already routed, so it returns Route once any activation
    /// has been recorded.
    /// </summary>
    public LateTokenSignIn DecideLateSignIn(string signedInUid) {
        lock (_gate) {
            if (!_activated)
                return LateTokenSignIn.LeaveToActivation;

            // Ordinal match against the uid recorded by the last activation; a different signed-in
            // user gets Route.
            if (!string.IsNullOrEmpty(signedInUid) &&
                string.Equals(signedInUid, _routedFor, StringComparison.Ordinal))
                return LateTokenSignIn.AlreadyRouted;

            return LateTokenSignIn.Route;
        }
    }

    /// <summary>
    /// Arguments pile up across calls until taken; duplicates are kept in order.
    /// </summary>
    public void Defer(IEnumerable<string> args) {
        lock (_gate)
            (_deferred ??= []).AddRange(args);
    }

    /// <summary>
    /// Hands over the list and clears it, so each deferred argument is returned at most once; with
    /// nothing deferred it returns an empty list.
    /// </summary>
    public IReadOnlyList<string> TakeDeferred() {
        lock (_gate) {
            var argsList = _deferred ?? [];
            _deferred = null;
            return argsList;
        }
    }

    /// <summary>
    /// What a routed launch runs: --background and --install-token-check are
    /// dropped, and --join= arguments are only kept when signed in.
    /// </summary>
    public static IReadOnlyList<string> ArgsToRun(IEnumerable<string> args, bool signedIn) =>
        args.Where(a => a != "--background"
                     && a != "--install-token-check"
                     && (signedIn || !a.StartsWith("--join=", StringComparison.Ordinal)))
            .ToList();

    /// <summary>
    /// True when any argument other than --background or
    /// --install-token-check was passed.
    /// </summary>
    public static bool HasExplicitArgs(IEnumerable<string> args) =>
        args.Any(a => a != "--background" && a != "--install-token-check");

    /// <summary>
    /// Volatile because it is read and written outside the lock.
    /// </summary>
    volatile bool _launchAttemptRunning;

    public bool LaunchAttemptRunning {
        get => _launchAttemptRunning;
        set => _launchAttemptRunning = value;
    }
}
