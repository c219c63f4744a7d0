using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>Expand desktop vertically: layout/origins from app; Rust runs <c>kscreen-doctor</c>.</summary>
public sealed record DisplayArrangeRequestBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("displays")] IReadOnlyList<DisplayArrangeEntryBody> Displays,
    [property: JsonPropertyName("mainId")] int MainId);

/// <summary>KScreen output id and desired global upper-left (Qt logical px).</summary>
public sealed record DisplayArrangeEntryBody(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("x")] long X,
    [property: JsonPropertyName("y")] long Y);

/// <summary>Pull host state from stdin (same path as native quit); reply is <see cref="IpcWireTypes.DisplayArrangeState"/>.</summary>
public sealed record DisplayArrangeStateBody(
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("detail")] string? Detail = null,
    [property: JsonPropertyName("changed")] bool Changed = false);
