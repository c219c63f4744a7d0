namespace ScryLinuxHost.Services;

/// <summary>Who at the machine may act on the shared session.</summary>
public static class HostEnd
{
    /// <summary>The desktop's owner, or root, may end (or change) the shared session; nobody may while no one is signed in.</summary>
    public static bool MayEnd(uint callerUid, uint? desktopOwnerUid) =>
        desktopOwnerUid is { } owner && (callerUid == owner || callerUid == 0);

    /// <summary>The viewer's email is shown only to a caller that may end the session.</summary>
    public static string? ViewerEmailFor(uint? callerUid, uint? desktopOwnerUid, string? viewerEmail) =>
        callerUid is { } caller && MayEnd(caller, desktopOwnerUid) ? viewerEmail : null;
}

/// <summary>The share-microphone switch from the machine's owner.</summary>
public static class HostMicrophoneChange
{
    /// <summary>Repeats of the last value within this window are collapsed.</summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(2);

    public static bool ShouldApply(uint callerUid, uint? desktopOwnerUid, bool enabled, (bool Enabled, DateTime AtUtc)? last, DateTime nowUtc) =>
        HostEnd.MayEnd(callerUid, desktopOwnerUid)
        && !(last is { } l && l.Enabled == enabled && nowUtc - l.AtUtc < RepeatWindow);
}

/// <summary>
/// Limits re-registration after the relay refuses an account credential: one attempt at a time,
/// at least <see cref="MinSpacing"/> apart, at most <see cref="MaxPerHour"/> an hour.
/// </summary>
public sealed class RegistrationHealPolicy
{
    public enum Verdict { Attempt, InFlight, TooSoon, HourlyCapReached }
    public readonly record struct Decision(Verdict Verdict);

    public static readonly TimeSpan MinSpacing = TimeSpan.FromMinutes(1);
    public const int MaxPerHour = 3;

    private readonly object _gate = new();
    private readonly Queue<DateTime> _attempts = new();
    private bool _inFlight;
    private DateTime? _lastFinished;

    public Decision Decide(DateTime nowUtc)
    {
        lock (_gate)
        {
            while (_attempts.Count > 0 && nowUtc - _attempts.Peek() >= TimeSpan.FromHours(1)) _attempts.Dequeue();
            if (_inFlight) return new(Verdict.InFlight);
            if (_lastFinished is { } f && nowUtc - f < MinSpacing) return new(Verdict.TooSoon);
            if (_attempts.Count >= MaxPerHour) return new(Verdict.HourlyCapReached);
            _attempts.Enqueue(nowUtc);
            _inFlight = true;
            return new(Verdict.Attempt);
        }
    }

    public void Finished(DateTime nowUtc)
    {
        lock (_gate) { _inFlight = false; _lastFinished = nowUtc; }
    }
}

/// <summary>Analytics payloads of a hosted session's start and end.</summary>
public static class SessionAnalytics
{
    public static Dictionary<string, object?> HostStarted(string sessionId, bool serviceClient, string surface) => new()
    {
        ["session_id"] = sessionId,
        ["role"] = "host",
        ["service_client"] = serviceClient,
        ["surface"] = surface,
    };

    /// <summary>Why a hosted session finished: replaced, ended at the host, failed, or the viewer left.</summary>
    public static string HostReasonFor(SessionCoordinator.State state, string? message, bool replaced, bool endedByHost) =>
        replaced ? "replaced"
        : endedByHost ? "host_ended"
        : state == SessionCoordinator.State.Failed ? (string.IsNullOrWhiteSpace(message) ? "failed" : "failed: " + message)
        : "viewer_left";

    public static (string Name, Dictionary<string, object?> Props) HostFinished(string sessionId, bool serviceClient, string surface,
        string reason, DateTime? connectedAtUtc, DateTime endedAtUtc)
    {
        var props = HostStarted(sessionId, serviceClient, surface);
        props["reason"] = reason;
        props["connected"] = connectedAtUtc is not null;
        if (connectedAtUtc is { } at)
            props["duration_s"] = (long)(endedAtUtc - at).TotalSeconds;
        return (reason.StartsWith("failed", StringComparison.Ordinal) ? "session_failed" : "session_ended", props);
    }
}
