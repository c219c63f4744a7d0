namespace Scry.Client;

/// <summary>
/// Reconnect-loop control while this computer is on another device. After an honoured <c>displaced</c>
/// the client stops reconnecting, then yields if displacement repeats within a short window — two
/// viewers on one host must not flap each other forever. Pure, so the rules are testable apart from sockets.
/// </summary>
internal sealed class HostTakeoverGuard
{
    /// <summary>
    /// The one honest line about being displaced -- also what a recognised displaced frame keeps up,
    /// instead of going back to "Connecting..." the way a shed did. Named so the two places that say
    /// it can't drift apart.
    /// </summary>
    internal const string DisplacedCopy = "Another device connected to this computer.";

    /// <summary>How long displacement keeps counting -- a couple of code cycles apart, not an old incident.</summary>
    internal const double DisplacementWindowSeconds = 12.0;

    /// <summary>How many displacements in that window before yielding.</summary>
    internal const int DisplacementLimit = 3;

    private readonly object _sync = new();
    private readonly List<DateTime> _recentHostDisplacements = new();

    private volatile bool _displaced;
    private volatile bool _yielded;

    /// <summary>
    /// True once a matching <c>displaced</c> was honoured; cleared only by <see cref="Reset"/>. Plain lifecycle flag —
    /// no long/double read-only-loop hazard on .NET (not the Mono Int64/Double volatile quirk).
    /// </summary>
    public bool Displaced => _displaced;

    /// <summary>
    /// True when this machine repeated displacement too many times in a short window and
    /// stopped competing: it stays off auto-reconnect until the user acts.
    /// </summary>
    public bool Yielded => _yielded;

    /// <summary>
    /// The session this computer was displaced away from, from <c>displaced</c>'s <c>sessionId</c>.
    /// Null after <see cref="Reset"/>, or when the frame named none.
    /// </summary>
    public string? DisplacedSessionId { get; private set; }

    /// <summary>
    /// The reconnect-gate rule — false when this machine is displaced, or has yielded.
    /// </summary>
    public bool MayAutoReconnect => !_displaced && !_yielded;

    /// <summary>
    /// Whether to honour a <c>displaced</c>: the event names the session it displaced when the host can be
    /// sure, and without that name it applies only to the current socket's session, never to a socket
    /// that outlived this viewer's.
    /// Pure so the gate is pinned without a socket (two viewers, stale frame, mid-tab replay).
    /// </summary>
    public static bool ShouldHonourDisplaced(
        string? frameSessionId,
        string? activeSessionId,
        string? socketSessionId,
        bool socketIsCurrent)
    {
        // With no active session there's nothing to be displaced from.
        if (string.IsNullOrEmpty(activeSessionId))
        {
            return false;
        }
        // A frame from an old socket is ignored, even if it names the active session.
        if (!socketIsCurrent)
        {
            return false;
        }
        // With a session id in the frame, it must match the active one exactly; without one, the
        // socket's own session has to be the active one.
        return string.IsNullOrEmpty(frameSessionId)
            ? string.Equals(socketSessionId, activeSessionId, StringComparison.Ordinal)
            : string.Equals(frameSessionId, activeSessionId, StringComparison.Ordinal);
    }

    /// <summary>Remembers which session this computer was displaced away from; stops competition.</summary>
    public void MarkDisplaced(string? sessionId)
    {
        // Marking displaced clears the count and any earlier yield; the window begins only with
        // displacements noted after this.
        DisplacedSessionId = sessionId;
        lock (_sync)
        {
            _recentHostDisplacements.Clear();
        }
        _yielded = false;
        _displaced = true;
    }

    /// <summary>
    /// Counts a host's displacement in the window and, on the configured count, stops reconnecting
    /// by competition — something outside this app keeps switching the host back, and looping
    /// would stop this machine ever being usable.
    /// </summary>
    public bool NoteHostDisplacement(DateTime nowUtc)
    {
        int count;
        lock (_sync)
        {
            _recentHostDisplacements.Add(nowUtc);
            // Entries more than 12 seconds older than this one are dropped; the comparison uses
            // the caller's clock, so all times must be UTC.
            _recentHostDisplacements.RemoveAll(at => (nowUtc - at).TotalSeconds > DisplacementWindowSeconds);
            count = _recentHostDisplacements.Count;
        }
        // A third displacement within the window yields, for example at t = 0, 5 and 11 s; at 0, 5
        // and 13 s the first has expired, leaving two.
        if (count >= DisplacementLimit)
        {
            _yielded = true;
        }
        // Yielded stays true once set; only MarkDisplaced or Reset clears it.
        return _yielded;
    }

    /// <summary>The count currently inside the displacement window; diagnostics only.</summary>
    public int RecentDisplacementCount
    {
        get
        {
            lock (_sync)
            {
                return _recentHostDisplacements.Count;
            }
        }
    }

    /// <summary>Restart attempted fresh when the user acts; not a background requeue loop.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _recentHostDisplacements.Clear();
        }
        // Everything is cleared, so auto-reconnect is allowed again only after an explicit Reset.
        DisplacedSessionId = null;
        _yielded = false;
        _displaced = false;
    }
}
