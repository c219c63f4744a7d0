using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Scry.Shell;

/// <summary>
/// The background save of the list's order. A change debounces before anything is sent; a failed
/// send retries on the 2 s / 4 s / 8 s schedule; after the last retry fails, the schedule reports a
/// failure. A newer schedule cancels the pending one, and a cancelled or superseded schedule reports
/// nothing. A send answered with 401 is sent once more with a session refresh requested.
/// </summary>
public sealed class DeviceOrderSaver
{
    /// <summary>The failure wording for any outcome other than 404/405.</summary>
    public const string FailureText = "Couldn't save the new order. Check your connection.";

    /// <summary>The failure wording when the service answers 404 or 405.</summary>
    public const string NotSupportedText = "Couldn't save the new order right now.";

    /// <summary>How long after the last change the save is sent.</summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(800);

    /// <summary>The retry schedule: the send plus three retries (2 s, 4 s, 8 s).</summary>
    public static readonly IReadOnlyList<TimeSpan> RetryDelays = new[]
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
    };

    private readonly Func<IReadOnlyList<string>, bool, CancellationToken, Task<DeviceOrderSaveAttempt>> _send;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _gate = new();
    private CancellationTokenSource _cts;

    /// <summary>Fires when the current schedule concludes on a success, with the returned order (or the sent ids).</summary>
    public event Action<IReadOnlyList<string>> Saved;

    /// <summary>Fires only when the schedule concludes on a non-success (and not cancelled).</summary>
    public event Action Failed;

    /// <summary>The wording for the last failed schedule, chosen by its HTTP status.</summary>
    public string LastFailureText { get; private set; } = FailureText;

    public DeviceOrderSaver(
        Func<IReadOnlyList<string>, bool, CancellationToken, Task<DeviceOrderSaveAttempt>> send,
        Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        _send = send;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>The failure wording for a status code: 404/405 get <see cref="NotSupportedText"/>, anything else <see cref="FailureText"/>.</summary>
    public static string FailureTextFor(int statusCode) =>
        statusCode is 404 or 405 ? NotSupportedText : FailureText;

    /// <summary>
    /// A change to the order: cancels any schedule already pending, restarts the debounce, and
    /// saves <paramref name="ids"/> as the body.
    /// </summary>
    public void Schedule(IReadOnlyList<string> ids)
    {
        // The ids are copied now, so a change the caller makes later cannot alter the body this
        // schedule sends.
        var snapshot = ids.ToArray();
        CancellationTokenSource cts;
        CancellationTokenSource old;
        lock (_gate)
        {
            old = _cts;
            cts = _cts = new CancellationTokenSource();
        }
        // The old source is cancelled outside the lock, so callbacks registered on its token run
        // without _gate held.
        Cancel(old);
        // This call is fire-and-forget. RunAsync catches cancellation itself, and the send path
        // turns other exceptions into NoAnswer.
        _ = RunAsync(snapshot, cts);
    }

    /// <summary>Abandons the pending schedule without reporting anything.</summary>
    public void Cancel()
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            old = _cts;
            _cts = null;
        }
        Cancel(old);
    }

    private async Task RunAsync(IReadOnlyList<string> ids, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            await _delay(Debounce, ct).ConfigureAwait(false);

            // Send, then retry on the schedule until a send succeeds or the retries run out.
            var attempt = await SendOnceAsync(ids, ct).ConfigureAwait(false);
            // With three retry delays there are at most four sends, each possibly doubled by a 401
            // retry. The waits add up to 0.8 + 2 + 4 + 8 = 14.8 seconds.
            foreach (var delay in RetryDelays)
            {
                if (attempt.Succeeded) break;
                await _delay(delay, ct).ConfigureAwait(false);
                attempt = await SendOnceAsync(ids, ct).ConfigureAwait(false);
            }

            // A schedule that was replaced or cancelled after its last send reports nothing, even
            // when that send succeeded.
            if (!IsCurrent(cts)) return;
            if (attempt.Succeeded)
            {
                // If the answer carries no order, the sent ids stand in for what the account
                // holds.
                Saved?.Invoke(attempt.Order ?? ids);
                return;
            }
            // The wording depends only on the status of the final attempt, where 0 means no
            // answer.
            LastFailureText = FailureTextFor(attempt.StatusCode);
            Failed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is never reported.
        }
    }

    /// <summary>One send: a 401 answer is sent once more with a session refresh requested.</summary>
    private async Task<DeviceOrderSaveAttempt> SendOnceAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        var attempt = await TrySendAsync(ids, refreshSession: false, ct).ConfigureAwait(false);
        // Only one refresh is tried per send. A second 401 stands as the attempt's result and goes
        // through the retry schedule like any other failure.
        if (attempt.StatusCode == 401)
            attempt = await TrySendAsync(ids, refreshSession: true, ct).ConfigureAwait(false);
        return attempt;
    }

    private async Task<DeviceOrderSaveAttempt> TrySendAsync(
        IReadOnlyList<string> ids, bool refreshSession, CancellationToken ct)
    {
        try
        {
            return await _send(ids, refreshSession, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // A send that throws counts as no answer.
            return DeviceOrderSaveAttempt.NoAnswer;
        }
    }

    private bool IsCurrent(CancellationTokenSource cts)
    {
        // Checking both identity and cancellation also rules out a schedule that Cancel() has
        // nulled out.
        lock (_gate) return ReferenceEquals(_cts, cts) && !cts.IsCancellationRequested;
    }

    private static void Cancel(CancellationTokenSource cts)
    {
        if (cts is null) return; // nothing pending
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // already disposed — nothing left to cancel
        }
    }
}
