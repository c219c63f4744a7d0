namespace Scry.Core.Diagnostics;

/// <summary>
/// Host-side snapshot for a diagnostics bundle. Carries no user identifiers, credentials,
/// clipboard contents, or mouse coordinates.
/// </summary>
public sealed record DiagnosticHostStats(
    string SessionId,
    string Codec,
    int Fps,
    int? MaxDim,
    long BitrateBps,
    long FramesEncoded,
    string IceState,
    string ConnectionState,
    string CaptureBackend,
    long FramesCaptured,
    long CaptureFailures,
    long CaptureConsecutiveFailures,
    long CaptureStallCount,
    long CaptureSecondsSinceLastFrame,
    bool? SecureDesktopActive = null,
    string? ClientRoleHint = null);
