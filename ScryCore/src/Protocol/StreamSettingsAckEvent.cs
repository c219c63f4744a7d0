using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Acknowledgment from Mac back to Windows after applying (or rejecting) settings.
/// Payload contains the values Mac actually applied, proving delivery.
/// </summary>
public sealed record StreamSettingsAckEvent(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("notes")] IReadOnlyList<string> Notes,
    [property: JsonPropertyName("preset")] string? Preset = null,
    [property: JsonPropertyName("maxDimension")] int? MaxDimension = null,
    [property: JsonPropertyName("fps")] int? Fps = null,
    [property: JsonPropertyName("maxBitrateBps")] int? MaxBitrateBps = null
);
