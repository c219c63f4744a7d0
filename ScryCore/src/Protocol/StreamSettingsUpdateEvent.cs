using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Streaming settings push from Windows to Mac via WebSocket.
/// Mac decodes this, applies valid fields, ignores unrecognized ones.
/// </summary>
public sealed record StreamSettingsUpdateEvent(
    [property: JsonPropertyName("settings")] StreamSettingsPayload Settings
);

/// <summary>
/// Partial streaming settings. All fields nullable — only non-null fields are applied.
/// Mac sends back only the fields it applied in the ack.
/// </summary>
public sealed record StreamSettingsPayload(
    [property: JsonPropertyName("preset")] string? Preset = null,
    [property: JsonPropertyName("maxDimension")] int? MaxDimension = null,
    [property: JsonPropertyName("fps")] int? Fps = null,
    [property: JsonPropertyName("minBitrateBps")] int? MinBitrateBps = null,
    [property: JsonPropertyName("maxBitrateBps")] int? MaxBitrateBps = null,
    [property: JsonPropertyName("h264Level")] string? H264Level = null,
    [property: JsonPropertyName("codec")] string? Codec = null,
    [property: JsonPropertyName("colorMode")] string? ColorMode = null,
    [property: JsonPropertyName("scalingMode")] string? ScalingMode = null
);
