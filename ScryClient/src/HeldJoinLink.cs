namespace Scry.Client;

/// <summary>
/// The support-join URL that arrived BEFORE the sign-in that could act on it — held in memory
/// only, so a restart cannot resurrect it; and discarded after <see cref="Lifetime"/>, so a LATER
/// unrelated sign-in cannot pick up a link nobody is waiting on.
/// </summary>
public sealed class HeldJoinLink
{
    /// <summary>
    /// How long a held URL survives unclaimed.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private string? _text;
    private DateTimeOffset _heldAt;

    /// <summary>
    /// The clock is injectable so expiry can be driven without waiting fifteen minutes.
    /// </summary>
    public HeldJoinLink(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    public void Hold(string text)
    {
        // A blank URL is ignored and leaves any earlier held link in place.
        if (string.IsNullOrWhiteSpace(text)) return;
        lock (_gate)
        {
            // A newer link replaces the held one and restarts its lifetime.
            _text = text;
            _heldAt = _clock();
        }
    }

    /// <summary>
    /// Removes and returns what is still held, or <c>null</c> when nothing is, or the held value
    /// has expired. Cleared either way: an expired link is not kept for re-offering.
    /// </summary>
    public string? Take()
    {
        lock (_gate)
        {
            var held = _text;
            _text = null;
            if (held is null) return null;
            // Expiry is strict: a link taken exactly at fifteen minutes is already discarded.
            return _clock() - _heldAt < Lifetime ? held : null;
        }
    }

    /// <summary>
    /// Forgets what is held without offering it.
    /// </summary>
    public void Drop()
    {
        // _heldAt is left as is; it is reset whenever a new link is held.
        lock (_gate) { _text = null; }
    }
}
