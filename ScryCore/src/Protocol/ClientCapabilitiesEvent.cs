using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Client capability advertisement. The client sends its supported features to the server,
/// which intersects with its own features to determine what's safe to activate.
/// </summary>
public sealed record ClientCapabilitiesEvent(
    [property: JsonPropertyName("features")] IReadOnlyList<string> Features
);
