namespace Scry.Shared.Ipc;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Body of a <c>display-inventory</c> IPC frame. Carries the physical display
/// inventory, the currently active display ID, and whether a display mode switch
/// is currently possible.
/// </summary>
public sealed record DisplayInventoryBody(
    [property: JsonPropertyName("activeDisplayId")] int ActiveDisplayId,
    [property: JsonPropertyName("displays")] IReadOnlyList<DisplayInfo> Displays,
    [property: JsonPropertyName("modeChangeable")] bool ModeChangeable = false);

/// <summary>
/// Information about a single physical display.
/// Adapter, X, and Y are optional.
/// </summary>
public sealed record DisplayInfo(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("primary")] bool Primary,
    [property: JsonPropertyName("adapter")] string? Adapter = null,
    [property: JsonPropertyName("x")] int? X = null,
    [property: JsonPropertyName("y")] int? Y = null);
