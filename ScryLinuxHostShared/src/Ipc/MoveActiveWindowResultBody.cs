using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>Host reply to <see cref="IpcWireTypes.MoveActiveWindow"/> on stdin (optional follow-up on stdout).</summary>
public sealed record MoveActiveWindowResultBody(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string? Message = null);
