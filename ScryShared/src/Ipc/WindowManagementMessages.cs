using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Host asks the agent to prefer the display with the given device name.
/// </summary>
public sealed record SetPreferredDisplayBody([property: JsonPropertyName("deviceName")] string DeviceName);

/// <summary>
/// The agent's report of the display that is now preferred.
/// </summary>
public sealed record PreferredDisplayChangedBody([property: JsonPropertyName("deviceName")] string DeviceName);

/// <summary>
/// Result of moving the active window: <c>ok</c> is false when the agent
/// could not move the window.
/// </summary>
public sealed record MoveActiveWindowResultBody([property: JsonPropertyName("ok")] bool Ok);
