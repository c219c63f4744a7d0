namespace Scry.Shell;

/// <summary>
/// Effective online state for one device — what the Computers list shows on its headline dot.
/// A reported status is authoritative; the <c>lastSeenAt</c> fallback applies only when no
/// status was reported.
/// </summary>
public static class DevicePresence
{
    /// <summary>The fallback online window, in milliseconds, used when no status was reported.</summary>
    public const double FallbackWindowMs = 60_000;

    /// <summary>Online when the service says online; else only when it has never reported a status and <paramref name="lastSeenAtMs"/> is within the window; else offline.</summary>
    public static bool IsOnline(string status, double? lastSeenAtMs, double nowMs)
    {
        // Any non-empty status overrides lastSeenAt. Only the word "online", in any case, counts,
        // so unknown words such as "idle" read as offline.
        if (!string.IsNullOrEmpty(status))
            return string.Equals(status, "online", System.StringComparison.OrdinalIgnoreCase);
        // The window is open at its far end: a device last seen exactly 60,000 ms ago reads
        // offline, and one seen 59,999 ms ago reads online.
        return lastSeenAtMs is { } seen && nowMs - seen < FallbackWindowMs;
    }

    /// <summary>
    /// Whether THIS computer's own row reads Online: the relay's word, OR'ed with whether the
    /// local host is advertising.
    /// </summary>
    public static bool IsLocalRowOnline(bool relayOnline, bool localHostAdvertising)
        => relayOnline || localHostAdvertising;
}
