/*
 * JSON shape of a key event: a key code plus a modifiers value.
 */
using System.Text.Json.Serialization;

namespace Scry.Services.Input;

public sealed record KeyPayload(
    [property: JsonPropertyName("keyCode")] int KeyCode,
    [property: JsonPropertyName("modifiers")] int Modifiers);
