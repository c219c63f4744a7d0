namespace Scry.Shared.Ipc;

using System.Text.Json.Serialization;

/// <summary>
/// Body of a <c>control-hello</c> IPC frame, advertising the control UI
/// program version.
/// </summary>
public sealed record ControlHelloBody(
    [property: JsonPropertyName("uiVersion")] string UiVersion);
