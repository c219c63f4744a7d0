using System.Text;

namespace Scry.Shared.Net;

/// <summary>
/// Pure classifier + alert throttle for the chrome-16555974 failure: a dropped run of SCTP chunks
/// leaves usrsctp's inbound flow control pinned at the gap, and <c>expected TSN</c> freezes. Every
/// new chunk is then "old"; ordered input and answers are all wedged while video and the session
/// machinery stay perfect. The control channel is rebuilt in place on the
/// <see cref="SctpInputWedgeDetected"/> signal, video untouched. Pure and IO-free so
/// <c>Scry.Shared.Tests/SctpInputWedgeTests.cs</c> pins it without an SCTP server.
/// </summary>
public sealed class SctpInputWedgeDetector
{
    /// <summary>Seconds the expected TSN must stay pinned before the wedge is signalled.</summary>
    public const int SctpWedgeRecoverySeconds = 2;

    /// <summary>Minimum warnings within one episode before the wedge is signalled.</summary>
    public const int MinWarningsPerEpisode = 20;

    private const int MaxSignatures = 64;

    /// <summary>Minimum spacing between throttled summary lines for one signature.</summary>
    public static readonly TimeSpan FloodWindow = TimeSpan.FromSeconds(5);

    /// <summary>A gap longer than this between warnings starts a new episode.</summary>
    public static readonly TimeSpan MaxEpisodeAge = TimeSpan.FromSeconds(10);

    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string, string, Exception?> _sink;

    /// <summary>
    /// A detector with injectable clock and downstream sink.
    /// </summary>
    public SctpInputWedgeDetector(
        Func<DateTimeOffset>? clock = null,
        Action<string, string, Exception?>? sink = null)
    {
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _sink = sink ?? ((_, _, _) => { });
    }

    /// <summary>
    /// <c>expected TSN</c> has not advanced for ≥ <see cref="SctpWedgeRecoverySeconds"/> across at
    /// least <see cref="MinWarningsPerEpisode"/> warnings: a genuine pinned control channel. Raised
    /// once per episode. Payload: pinned expected TSN and seconds pinned.
    /// </summary>
    public event Action<long, int>? SctpInputWedgeDetected;

    private readonly object _sync = new();
    private readonly Dictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);

    /// <param name="level">console "error" | "warning"</param>
    /// <param name="message">the subscribed entry message</param>
    /// <param name="exception">optional native exception, passed through untouched</param>
    public void Emit(string level, string message, Exception? exception = null)
    {
        var signature = Signature(message);
        var tsn = TryReadExpectedTsn(message);
        string? throttledLine = null;
        (long ExpectedTsn, int PinnedSeconds)? wedged = null;
        lock (_sync)
        {
            if (!_buckets.TryGetValue(signature, out var bucket))
            {
                if (_buckets.Count >= MaxSignatures)
                {
                    // Clearing every bucket drops all pinned-TSN state as well, so a wedge episode
                    // in progress starts counting again.
                    _buckets.Clear(); // cap memory; a flood teaches nothing new
                }

                var t = _now();
                _buckets[signature] = new Bucket
                {
                    Count = 0, // this event is delivered below, not folded
                    LastEmit = t,
                    LastSeen = t,
                    ExpectedTsn = tsn,
                    TsnSince = t,
                    EpisodeHits = 1,
                };
                _sink(level, message, exception);
                return;
            }

            var now = _now();
            // Compared against the previous LastSeen, so it must run before LastSeen is updated
            // below.
            var newEpisode = now - bucket.LastSeen > MaxEpisodeAge;
            bucket.Count++;
            bucket.LastSeen = now;
            // Messages without a TSN keep ExpectedTsn null, and a null bucket can never signal the
            // wedge.
            if (tsn != bucket.ExpectedTsn || newEpisode)
            {
                bucket.ExpectedTsn = tsn; // the TSN moved or a new episode began: restart the pinned clock
                bucket.TsnSince = now;
                bucket.EpisodeHits = 0;
                bucket.WedgeSignaled = false;
            }

            bucket.EpisodeHits++;
            var pinned = now - bucket.TsnSince;
            // With the defaults, at least 20 warnings with the same TSN spanning 2 to 10 seconds
            // signal once; a TSN change or a 10s gap rearms it.
            if (!bucket.WedgeSignaled
                && bucket.ExpectedTsn is { } pinnedTsn
                && pinned.TotalSeconds >= SctpWedgeRecoverySeconds
                && pinned <= MaxEpisodeAge
                && bucket.EpisodeHits >= MinWarningsPerEpisode)
            {
                bucket.WedgeSignaled = true;
                wedged = (pinnedTsn, (int)Math.Round((now - bucket.TsnSince).TotalSeconds));
            }

            // At most one summary line per signature every 5s; Count includes the current message,
            // which is folded, not sent raw.
            if (now - bucket.LastEmit >= FloodWindow)
            {
                var folded = bucket.Count;
                // Clamped to one second so a summary never reports a zero-second window.
                var window = Math.Max(1, (int)Math.Round((now - bucket.LastEmit).TotalSeconds));
                bucket.Count = 0;
                bucket.LastEmit = now;
                if (tsn is { } wedgedTsn)
                {
                    var pinnedSec = (int)Math.Round((now - bucket.TsnSince).TotalSeconds);
                    throttledLine =
                        $"SCTP receive-window stalled: expected TSN frozen at {wedgedTsn} for {pinnedSec}s; {folded} old/duplicate chunk(s) ignored in the last {window}s. "
                        + "Ordered client-to-host input delivery is blocked (video is unaffected).";
                }
                else
                {
                    throttledLine =
                        $"transport warning repeated {folded}x in the last {window}s (throttled): \"{Preview(signature)}\"";
                }
            }
        }

        if (throttledLine is not null)
        {
            // Sink and event run outside the lock so slow or re-entrant subscribers cannot stall
            // other emitters.
            _sink(level, throttledLine, null);
        }

        if (wedged is { } signalValue)
        {
            try
            {
                SctpInputWedgeDetected?.Invoke(signalValue.ExpectedTsn, signalValue.PinnedSeconds);
            }
            catch
            {
                // Subscriber faults are their own problem.
            }
        }
    }

    /// <summary>
    /// True when a bucket with a read <c>expected TSN</c> has seen a warning younger than
    /// <paramref name="recentWindow"/> — i.e. the bad stream is CONTINUING. No bad stream ⇒ false.
    /// </summary>
    public bool IsInputCurrentlyWedged(TimeSpan recentWindow)
    {
        var now = _now();
        lock (_sync)
        {
            foreach (var bucket in _buckets.Values)
            {
                // Any bucket with a TSN counts, not just one that signalled a wedge, and the
                // window edge is inclusive.
                if (bucket.ExpectedTsn is { } && now - bucket.LastSeen <= recentWindow)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Pure gate for the input self-heal rebuild (<see cref="SctpInputWedgeDetected"/> consumers):
    /// only for a connected session, with no recovery in flight, and once the cooldown has passed.
    /// </summary>
    public static bool ShouldRecoverFromWedge(
        bool sessionConnected,
        bool recoveryInFlight,
        DateTimeOffset now,
        DateTimeOffset lastRecoveryAt,
        TimeSpan cooldown)
    {
        // lastRecoveryAt is non-nullable, so callers must supply a time old enough to let the
        // first recovery pass the cooldown.
        return sessionConnected && !recoveryInFlight && now - lastRecoveryAt >= cooldown;
    }

    /// <summary>
    /// A support guest's connection is the technician's only route, so recovery there stays
    /// in-page instead of rebuilding; an owner viewer may be rebuilt.
    /// </summary>
    public static bool MayRebuildForInputRecovery(bool sessionIsSupport)
    {
        return !sessionIsSupport;
    }

    /// <summary>
    /// How long to let an in-page recovery run before falling back to a heavier rebuild.
    /// </summary>
    public static readonly TimeSpan StillActiveWindow = TimeSpan.FromSeconds(10);

    /// <summary>Minimum spacing between wedge-recovery rebuilds.</summary>
    public static readonly TimeSpan RecoveryCooldown = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Normalize a console warning into a bucket key: digits collapse to <c>#</c> so that
    /// "SCTP TSN 123456 already received" and "... 123457 ..." throttle as the same incident.
    /// Capped length keeps pathological lines from becoming highly-varying keys; the first raw
    /// message of each signature goes to the sink unchanged.
    /// </summary>
    public static string Signature(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        // Counted after collapsing, so the key is at most 160 chars whatever the input length.
        const int maxLen = 160;
        var sb = new StringBuilder(Math.Min(message.Length, maxLen));
        var lastWasDigit = false;
        foreach (var ch in message)
        {
            if (sb.Length >= maxLen)
            {
                break;
            }

            if (char.IsDigit(ch))
            {
                // A run of digits collapses to a single #: "TSN 123456" and "TSN 7" share the key
                // "TSN #".
                if (!lastWasDigit)
                {
                    sb.Append('#');
                }

                lastWasDigit = true;
            }
            else
            {
                sb.Append(ch);
                lastWasDigit = false;
            }
        }

        return sb.ToString();
    }

    private static string Preview(string signature)
    {
        // Preview shortens the key to 80 chars plus an ellipsis for the summary line.
        return signature.Length <= 80 ? signature : signature[..80] + "…";
    }

    /// <summary>Reads the <c>expected TSN was N</c> token out of a usrsctp warning (the wedge fact); null when absent.</summary>
    public static long? TryReadExpectedTsn(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        var marker = message.IndexOf("expected TSN was ", StringComparison.Ordinal);
        if (marker < 0)
        {
            return null;
        }

        var start = marker + "expected TSN was ".Length;
        var end = start;
        // Only the leading digits after the marker are read; a number too large for long returns
        // null.
        while (end < message.Length && char.IsDigit(message[end]))
        {
            end++;
        }

        return end > start && long.TryParse(message.AsSpan(start, end - start), out var tsn) ? tsn : null;
    }

    private sealed class Bucket
    {
        public long Count;
        public DateTimeOffset LastEmit;
        public DateTimeOffset LastSeen;
        public long? ExpectedTsn;
        public DateTimeOffset TsnSince;
        public long EpisodeHits;
        public bool WedgeSignaled;
    }
}
