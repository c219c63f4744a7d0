/*
 * Classifies ICE server URLs by scheme and query, rejecting blank URLs and plain "turn:" URLs that
 * ask for TCP transport.
 */
namespace ScryLinuxHost.Shared
{
    public static class IceServerFilter
    {
        public static bool IsSipsorceryUsable(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            var u = url.Trim();
            if (!u.StartsWith("turn:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var q = u.IndexOf('?');
            if (q < 0)
            {
                return true;
            }
            // Only the query after the first '?' is searched, case-insensitively; for example,
            // "turn:h?transport=tcp" gives false and "turn:h?transport=udp" gives true.
            return u[(q + 1)..].IndexOf("transport=tcp", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// True only for a "turn:" URL that also passes the usability check.
        /// </summary>
        public static bool IsSipsorceryRelay(string url)
            => !string.IsNullOrWhiteSpace(url) && url.Trim().StartsWith("turn:", StringComparison.OrdinalIgnoreCase)
                && IsSipsorceryUsable(url);
    }
}
