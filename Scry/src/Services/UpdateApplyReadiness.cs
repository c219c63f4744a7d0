namespace Scry.Services;

/// <summary>
/// Whether applying a downloaded update now would cut off a session in use.
/// </summary>
public readonly record struct UpdateApplyReadiness(
    bool HasReliableHostSessionSignal,
    int HostActiveSessionCount,
    bool HasConnectedClientSession,
    string Detail)
{
    /// <summary>
    /// Wait while a client session is connected, or while the host reliably reports active sessions.
    /// </summary>
    public bool ShouldDeferApply =>
        HasConnectedClientSession || (HasReliableHostSessionSignal && HostActiveSessionCount > 0);

    /// <summary>
    /// Without a reliable host signal the host count is ignored, so only a connected client session
    /// can defer the update.
    /// </summary>
    public static UpdateApplyReadiness Unknown(string detail, bool hasConnectedClientSession = false) =>
        new(false, 0, hasConnectedClientSession, detail);

    /// <summary>
    /// A negative count is clamped to 0 and so never defers. A null detail becomes an empty string
    /// so that Detail is never null.
    /// </summary>
    public static UpdateApplyReadiness FromHostStatus(int activeSessionCount, string? detail, bool hasConnectedClientSession = false) =>
        new(true, Math.Max(0, activeSessionCount), hasConnectedClientSession, detail ?? string.Empty);
}
