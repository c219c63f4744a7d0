using System.Text.Json;
namespace Scry.Core.Protocol;
/// <summary>
/// Wire-protocol vocabulary for viewer→controller input events.
/// Single source of truth for the v1 event types; one constant per event so a viewer/controller cannot
/// silently disagree on a name.
/// </summary>
public static class InputEventTypes
{
    /// <summary>
    /// These strings are the wire values themselves, so renaming one breaks every peer that still
    /// sends the old name.
    /// </summary>
    public const string MouseMove = "mouse-move";
    public const string MouseDown = "mouse-down";
    public const string MouseUp = "mouse-up";
    public const string MouseScroll = "mouse-scroll";
    public const string KeyDown = "key-down";
    public const string KeyUp = "key-up";

    /// <summary>
    /// The match is exact and case-sensitive, and any other type returns false.
    /// </summary>
    public static bool IsInputEvent(string type) => type is MouseMove or MouseDown or MouseUp or MouseScroll or KeyDown or KeyUp;
}
/// <summary>
/// Cross-language button-name vocabulary. Viewers send `event.button` either as a web
/// `MouseEvent.button` integer or as a `left`/`right`/`middle` string; this module maps
/// both forms to the lowercase string names.
/// </summary>
public static class MouseButtons
{
    /// <summary>
    /// These are the only values Normalize returns, and FromName matches its lowercased input
    /// against them, so they must stay lowercase.
    /// </summary>
    public const string Left = "left";
    public const string Right = "right";
    public const string Middle = "middle";

    /// <summary>
    /// Read `event.button` from a parsed JSON event (the viewer's wire shape) and normalize it
    /// to one of the three lowercase strings. Accepts both the integer (web `MouseEvent.button`)
    /// and the string form. Missing/unrecognized -> "left".
    /// </summary>
    public static string Normalize(System.Text.Json.JsonElement parent, string propertyName = "button")
    {
        // A missing property gives left, and so does a JSON null, which reaches the default arm
        // below.
        if (!parent.TryGetProperty(propertyName, out var b)) return Left;
        // A number that is not an Int32, such as 1.5 or a value outside the int range, fails
        // TryGetInt32 and falls to left. The strings "1" and "2" go through FromName and map to
        // middle and right, the same as the integer form.
        return b.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => FromName(b.GetString()),
            System.Text.Json.JsonValueKind.Number when b.TryGetInt32(out var i) => FromIndex(i),
            _ => Left,
        };
    }

    /// <summary>
    /// String form: expects one of `left` / `right` / `middle` (case-
    /// insensitive). Missing / null / unrecognized -> "left" so a viewer that does not pass
    /// `button` is always coerced to a safe left. Unknown strings deliberately fall back
    /// (not throw) so a not-yet-shipped new button name from a future viewer version still
    /// produces a left-down rather than a hung receiver.
    /// </summary>
    public static string FromName(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        Right or "2" => Right,
        Middle or "1" => Middle,
        _ => Left,
    };

    /// <summary>
    /// Lookup for the integer form (web `MouseEvent.button`). Unknown values fall back
    /// to left.
    /// </summary>
    public static string FromIndex(int index) => index switch
    {
        1 => Middle,
        2 => Right,
        _ => Left,
    };
}
/// <summary>
/// One input event sent from viewer to controller over the input data channel.
/// </summary>
public sealed record InputEvent(
    [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type,
    [property: System.Text.Json.Serialization.JsonPropertyName("x")] double? X = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("y")] double? Y = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("button")] string? Button = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("dx")] double? Dx = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("dy")] double? Dy = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("keyCode")] int? KeyCode = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("modifiers")] long? Modifiers = null);
