using System.Text.Json.Serialization;

namespace Scry.Shared.Ipc;

/// <summary>
/// Body returned when a client asks a privileged agent to change Windows display layout
/// on the interactive session. Includes the post-change inventory so the caller can
/// update its slot strip without a separate query round-trip.
/// </summary>
public sealed record DisplayArrangeResultBody(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("inventory")] DisplayInventoryBody Inventory);
