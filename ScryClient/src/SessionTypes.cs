namespace Scry.Client;

/// <summary>The connection state the session screens draw from.</summary>
public enum SessionState
{
    Disconnected,
    Connecting,
    Connected,
    Recovering,
    Rebuilding,
}

/// <summary>How joining a support session by its code turned out.</summary>
public enum JoinSupportOutcome
{
    Joined,
    Connecting,
    Succeeded,
    AuthRequired,
    ProRequired,
    SeatNotHeld,
    NotFound,
    Error,
}

/// <summary>Which kind of session the lifecycle is running: none yet, a device the user owns, or a support join.</summary>
internal enum SessionKind
{
    None,
    Unattended,
    Support,
}

/// <summary>The one phase the lifecycle is in.</summary>
internal enum LifecyclePhase
{
    NoSession,
    Opening,
    Connecting,
    Connected,
    Recovering,
    Rebuilding,
    Closing,
    Failed,
}

/// <summary>Whether a failure ended the session on purpose or broke it.</summary>
internal enum FailureTone
{
    Failed,
    Ended,
}

/// <summary>The failure a card shows; each key has its own text in <see cref="SessionStrings"/>.</summary>
internal enum FailureKey
{
    None,
    EndHost,
    EndDisplaced,
    EndReplaced,
    EndContested,
    Lost,
    HostLeft,
    Timeout,
    NoVideo,
    Signal,
    Setup,
    Unreachable,
    SignIn,
    SignInJoin,
    Expired,
    Gone,
    Plan,
    Forbidden,
    HostPlan,
    HostCapture,
    HostInUse,
    NotFound,
    PlanRequired,
    Error,
    Generic,
    Custom,
}

/// <summary>Why the relay would not create a session.</summary>
internal enum CreateFailure
{
    NoToken,
    Unauthorized,
    PlanRequired,
    Forbidden,
    NotFound,
    Unreachable,
    PeerNotAllowed,
    Denied,
    NoDisplay,
    CaptureUnavailable,
    HostPlan,
    Other,
}

/// <summary>The codec names the lifecycle keeps, lower case as <see cref="SessionLifecycle.NormalizeCodec"/> gives them.</summary>
internal static class NegotiatedCodecs
{
    public const string Unknown = "unknown";
    public const string Vp8 = "vp8";
    public const string H264 = "h264";
}
