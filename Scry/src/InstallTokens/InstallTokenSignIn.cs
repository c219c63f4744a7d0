using Microsoft.Extensions.Logging;
using ScryLinuxHost.Services;

namespace Scry.InstallTokens;

/// <summary>
/// The client's sign-in with an install token: the token this launch held for the run (it could not be left in the token
/// file), then the token file, looked at once at launch and every <see cref="TickInterval"/> after
/// (<see cref="InstallTokenPoller"/> holds the retry schedule, <see cref="InstallTokenPickup"/> the file).
/// Holds no UI reference: the events are raised on the thread that ran the check, and the front end posts them to its own.
/// </summary>
internal sealed class InstallTokenSignIn : IDisposable
{
    /// <summary>How often the token file is looked at; the poller's schedule stretches the tries after a failure.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);

    private readonly Func<string, CancellationToken, Task<InstallTokenSignInResult>> _signIn;
    private readonly Action<string, string> _log;
    private Timer? _timer;

    public InstallTokenSignIn(
        Func<bool> isSignedIn,
        Func<string, CancellationToken, Task<InstallTokenSignInResult>> signIn,
        ILogger? logger = null,
        string? path = null)
    {
        _signIn = signIn;
        // Every line goes to the diagnostic report and the console log; none names the token.
        Action<string, string> log = _log = (level, message) =>
        {
            Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Add(level, "install-token", message);
            logger?.Log(level == "warn" ? LogLevel.Warning : LogLevel.Information, "{Message}", message);
        };
        Pickup = new InstallTokenPickup(path ?? InstallTokenFile.DefaultPath, isSignedIn, signIn, log);
        Pickup.Redeeming += () => Busy?.Invoke(true);
        Poller = new InstallTokenPoller(Pickup, isSignedIn, () => DateTimeOffset.UtcNow, log);
    }

    public InstallTokenPickup Pickup { get; }

    public InstallTokenPoller Poller { get; }

    /// <summary>A sign-in with a token started (true) or ended (false).</summary>
    public event Action<bool>? Busy;

    /// <summary>A token signed this install in.</summary>
    public event Action? SignedIn;

    /// <summary>A finding the person can act on (the token was refused, the sign-in failed).</summary>
    public event Action<string>? Message;

    /// <summary>Runs the launch's check (<paramref name="heldToken"/> when the launch held one) and then the timer.</summary>
    public Task<InstallTokenPickupResult?> StartAsync(string? heldToken)
    {
        var launch = heldToken is null ? Poller.CheckNowAsync("launch") : SignInHeldAsync(heldToken);
        _timer ??= new Timer(_ => _ = ReportAsync(Poller.TickAsync()), null, TickInterval, TickInterval);
        return ReportAsync(launch);
    }

    private async Task<InstallTokenPickupResult> SignInHeldAsync(string token)
    {
        Busy?.Invoke(true);
        var result = await _signIn(token, CancellationToken.None).ConfigureAwait(false);
        _log("info", $"Install token held for this run (not in the token file): {result.Outcome} [launch].");
        return new(result.Outcome switch
        {
            InstallTokenSignInOutcome.SignedIn => InstallTokenPickupOutcome.SignedIn,
            InstallTokenSignInOutcome.AlreadySignedIn => InstallTokenPickupOutcome.AlreadySignedIn,
            InstallTokenSignInOutcome.Rejected => InstallTokenPickupOutcome.Rejected,
            _ => InstallTokenPickupOutcome.Failed,
        }, result.Message);
    }

    private async Task<InstallTokenPickupResult?> ReportAsync(Task<InstallTokenPickupResult> check)
    {
        // A check that was not started (signed in already, held off, one running) completes with null.
        var result = await check.ConfigureAwait(false);
        if (result is null || result.Outcome is InstallTokenPickupOutcome.NoFile or InstallTokenPickupOutcome.AlreadyRunning)
        {
            return result;
        }

        Busy?.Invoke(false);
        if (result.Routes) { SignedIn?.Invoke(); }
        else if (result is { ShowsMessage: true, Message: { } message }) { Message?.Invoke(message); }
        return result;
    }

    public void Dispose() => _timer?.Dispose();
}
