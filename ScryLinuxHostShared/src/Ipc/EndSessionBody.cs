namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Wire body for <see cref="LinuxProtocol.MessageTypes.EndSession"/>: optional request to stop the current streaming session.
/// </summary>
public sealed record EndSessionBody;
