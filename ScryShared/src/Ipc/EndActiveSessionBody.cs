namespace Scry.Shared.Ipc;

/// <summary>
/// Body of an <c>end-active-session</c> IPC frame. It has no fields.
/// </summary>
public sealed record EndActiveSessionBody();
