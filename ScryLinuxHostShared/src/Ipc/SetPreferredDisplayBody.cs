using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Wire body for <see cref="LinuxProtocol.MessageTypes.SetPreferredDisplay"/> / <see cref="LinuxProtocol.MessageTypes.PreferredDisplayChanged"/>:
/// <c>{ "displayId": int | null }</c> — null clears the preference ("next available display" / picker skip).
/// </summary>
public sealed record SetPreferredDisplayBody([property: JsonPropertyName("displayId")] int? DisplayId);

/// <summary>
/// Wire body for <see cref="LinuxProtocol.MessageTypes.PreferredDisplayChanged"/> (host → UI push): resolved preferred
/// display id after a change. <see cref="SetPreferredDisplayBody.DisplayId"/> is nullable (clear semantics); the
/// host-pushed echo is always non-null.
/// </summary>
public sealed record PreferredDisplayChangedBody([property: JsonPropertyName("displayId")] int DisplayId);
