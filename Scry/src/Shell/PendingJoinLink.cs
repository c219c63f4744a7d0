/*
 * Holds a single join link for up to Lifetime so that it can be picked up later. All access goes
 * through one lock, a newer Hold replaces the stored link, and Take hands the link out once.
 * Expiry is checked lazily whenever the link is read.
 */
namespace Scry.Shell
{
    public sealed class PendingJoinLink
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

        private readonly Func<DateTimeOffset> _now;

        private string? _link;
        private DateTimeOffset _heldAt;
        private readonly object _gate = new();

        /// <summary>
        /// The clock can be replaced, for example in tests; it defaults to DateTimeOffset.UtcNow.
        /// </summary>
        public PendingJoinLink(Func<DateTimeOffset>? now = null)
        {
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        public void Hold(string link)
        {
            // Blank links are ignored and leave any link already held in place.
            if (string.IsNullOrWhiteSpace(link))
            {
                return;
            }

            lock (_gate)
            {
                _link = link;
                _heldAt = _now();
            }
        }

        public bool HasLink
        {
            get { lock (_gate) { return Current() is not null; } }
        }

        /// <summary>
        /// Returns the link at most once: the field is cleared even when the link has already
        /// expired, and in that case the call returns null.
        /// </summary>
        public string? Take()
        {
            lock (_gate)
            {
                var link = Current();
                _link = null;
                return link;
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _link = null;
            }
        }

        /// <summary>
        /// Must be called while holding _gate. A link exactly Lifetime old counts as expired, and
        /// clearing the field stops later calls from comparing times again.
        /// </summary>
        private string? Current()
        {
            if (_link is null)
            {
                return null;
            }

            if (_now() - _heldAt >= Lifetime)
            {
                _link = null;
                return null;
            }

            return _link;
        }
    }
}
