using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

// Capture stall payload: which backend stalled, for how long, and the
// failure and frame counters at that moment.
public sealed record CaptureStallBody(
    [property: JsonPropertyName("backend")] string Backend,
    [property: JsonPropertyName("secondsSinceLastFrame")] long SecondsSinceLastFrame,
    [property: JsonPropertyName("consecutiveFailures")] long ConsecutiveFailures,
    [property: JsonPropertyName("totalFramesCaptured")] long TotalFramesCaptured);

// Body for a `capture.backend.changed` line: the backend now in use.
public sealed record CaptureBackendChangedBody(
    [property: JsonPropertyName("backend")] string Backend);

/// <summary>
/// Display inventory payload: every connected display plus the active one's id. The last three
/// fields are nullable and default to null, so a caller sending only the display list can leave
/// them out.
/// </summary>
public sealed record DisplayInventoryBody(
    [property: JsonPropertyName("activeDisplayId")] string ActiveDisplayId,
    [property: JsonPropertyName("displays")] IReadOnlyList<DisplayInfo> Displays,
    [property: JsonPropertyName("modeChange")] bool? ModeChange = null,
    [property: JsonPropertyName("secondDisplayId")] string? SecondDisplayId = null,
    [property: JsonPropertyName("arrange")] bool? Arrange = null);
