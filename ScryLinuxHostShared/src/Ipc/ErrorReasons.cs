namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Canonical enum strings for the "reason" field carried by the protocol's
/// <c>error</c> message. They are platform-agnostic, so they live in the
/// shared package that both sender and receiver consume.
/// <para>
/// "reason" values are a fixed enum the peer compares against; a
/// one-character typo on either side fails silently, so a shared constant
/// is the least fragile shape.
/// </para>
/// </summary>
public static class ErrorReasons
{
    /// <summary>
    /// These values are compared as exact, case-sensitive strings, so renaming one breaks peers
    /// built with the old value.
    /// </summary>
    public const string AuthFailed = "auth_failed";

    public const string ProtocolViolation = "protocol_violation";

    public const string SocketLost = "socket_lost";

    /// <summary>
    /// Capture stalls are split by backend, X11 versus portal, so the peer can tell which capture
    /// path stalled.
    /// </summary>
    public const string CaptureStallX11 = "capture_stall_x11";

    public const string CaptureStallPortal = "capture_stall_portal";

    public const string InjectDenied = "inject_denied";

    public const string AgentCrash = "agent_crash";

    public const string SessionLogoff = "session_logoff";

    public const string ServiceShutdown = "service_shutdown";

    /// <summary>
    /// New reasons must be added on both sides; a peer that does not know a value cannot match it.
    /// </summary>
    public const string GreeterUnreachable = "greeter_unreachable";
}
