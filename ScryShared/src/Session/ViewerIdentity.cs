using System.Collections.Generic;
using System.Text.Json;

namespace Scry.Shared.Session;

/// <summary>
/// The viewer's account email, requested DIRECTLY over the data channel: the host asks, the viewer
/// answers, and the connecting machine's UI learns "in session with" from that answer. The host asks
/// on connect, then on a small backoff schedule of <see cref="RetryAfter"/> steps, restarted whenever
/// the data channel opens. It stops at the first answer; a viewer that ignores the question gets at
/// most one more ask after its first message, never a request flood, and the schedule is bounded and
/// cancellable. <see cref="Reset"/> on a peer pair's session restart guarantees zero carry into the
/// next pair.
/// The message shapes are shared with the viewer:
/// <c>{"event":"client_info_request","payload":{}}</c> →
/// <c>{"event":"client_info_response","payload":{"email":"..."}}</c>. Additive: a viewer that never
/// answers gets the same silent host it always had.
/// </summary>
public sealed class ViewerIdentity
{
    /// <summary>Event name of the host's question, riding the data channel host→viewer.</summary>
    public const string RequestEvent = "client_info_request";

    /// <summary>Event name of the viewer's answer.</summary>
    public const string ResponseEvent = "client_info_response";

    /// <summary>Backoff schedule of the EXTRA asks after connect — offsets from the connect ask at
    /// 0, so each difference between steps is the wait before the next ask.</summary>
    public static readonly IReadOnlyList<TimeSpan> RetryAfter =
        new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) };

    private readonly object _sync = new();
    private long _session;
    private int _asks;
    private bool _answered;
    private bool _askedOnMessage;

    /// <summary>Total client-info requests for this pair (connect ask + retries + at most one
    /// when the viewer's first message showed it was listening).</summary>
    public int Asks { get { lock (_sync) return _asks; } }

    /// <summary>True once the viewer has answered for this pair.</summary>
    public bool Answered { get { lock (_sync) return _answered; } }

    /// <summary>
    /// Restart for a fresh peer pair: the answer window AND the retry schedule become
    /// available again, and any in-flight schedule dies with its generation.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            // Running schedules captured the old generation and compare it after each wait, so
            // they stop without needing their token cancelled.
            _session++;        // kills any in-flight retry schedule
            _asks = 0;
            _answered = false;
            _askedOnMessage = false;
        }
    }

    /// <summary>Record an ask issued now; true when this is the connect ask (start the schedule
    /// exactly once per opened channel).</summary>
    public bool RecordAsk()
    {
        lock (_sync)
        {
            _asks++;
            // Only the first ask since Reset returns true; later asks, including retries, never
            // restart the schedule.
            return _asks == 1;
        }
    }

    /// <summary>
    /// The viewer sent a data-channel message: at most ONE extra ask this pair, and only after the
    /// connect ask and while unanswered. True when the caller should ask now.
    /// </summary>
    public bool OnViewerMessage()
    {
        lock (_sync)
        {
            // Asks zero means the connect ask has not gone out, so a message arriving first cannot
            // trigger an ask.
            if (_answered || _askedOnMessage || _asks == 0)
            {
                return false;
            }

            _askedOnMessage = true;
            _asks++;
            return true;
        }
    }

    /// <summary>
    /// Parse a response payload (the email member of <c>payload</c>) and record the answer.
    /// Returns the trimmed email, or null when the member is absent, non-string, or blank.
    /// <paramref name="first"/> says whether this call is the first answer for this pair.
    /// </summary>
    public string? Answer(JsonElement payload, out bool first)
    {
        lock (_sync)
        {
            // Every answer, even one with no usable email, marks the pair answered and stops
            // further asks.
            first = !_answered;
            _answered = true;
        }

        // Parsing runs outside the lock because it reads only the payload.
        return ReadEmail(payload);
    }

    /// <summary>Read the answer member without recording an answer.</summary>
    public static string? ReadEmail(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("email", out var member)
            || member.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // The email is trimmed and a blank value returns null, so the value is never padded or
        // empty.
        var email = member.GetString()?.Trim();

        return string.IsNullOrEmpty(email) ? null : email;
    }

    /// <summary>
    /// The backoff schedule: after each <see cref="RetryAfter"/> step, re-check cancellation, this
    /// pair's generation and answer status, and ask again only while unanswered. Each retry is
    /// counted here, so <paramref name="ask"/> only sends the request; <paramref name="delay"/> is
    /// the host's clock seam (production: a cancellation-aware timer; tests: instant).
    /// </summary>
    public async Task RunRetriesAsync(Action ask, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(delay);
        long session;
        lock (_sync)
        {
            session = _session;
        }

        var waited = TimeSpan.Zero;
        try
        {
            foreach (var step in RetryAfter)
            {
                // Steps are offsets from the connect ask, so the waits are 2s, 3s and 5s for
                // offsets 2, 5 and 10.
                await delay(step - waited, ct).ConfigureAwait(false);
                waited = step;
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                lock (_sync)
                {
                    // Checked under the lock together with the count, so a Reset or answer that
                    // lands during the wait stops the ask.
                    if (_session != session || _answered)
                    {
                        return;
                    }

                    _asks++;
                }

                // The ask is sent outside the lock so a slow or re-entrant send cannot block Reset
                // or Answer.
                ask();
            }
        }
        catch (OperationCanceledException)
        {
            // Channel closed / session ended mid-wait — the schedule dies quietly.
        }
    }
}
