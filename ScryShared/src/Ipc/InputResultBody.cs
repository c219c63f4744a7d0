namespace Scry.Shared.Ipc;

using System.Text.Json.Serialization;

/// <summary>
/// Body of an <c>input-result</c> IPC frame. Carries per-call <c>SendInput</c>
/// diagnostics: the event type literal, the number of events the OS accepted,
/// and an optional GetLastError code and name.
/// </summary>
public sealed record InputResultBody(
    [property: JsonPropertyName("eventType")] string EventType,
    [property: JsonPropertyName("sent")] int Sent,
    [property: JsonPropertyName("gle")] int? Gle,
    [property: JsonPropertyName("gleName")] string? GleName);
