using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Wire body for <see cref="LinuxProtocol.MessageTypes.SetHostMicrophone"/>: <c>{ "enabled": bool }</c>.
/// </summary>
public sealed record SetHostMicrophoneBody([property: JsonPropertyName("enabled")] bool Enabled);
