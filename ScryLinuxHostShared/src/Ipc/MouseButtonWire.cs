using System.Text.Json;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Wire identifiers for mouse buttons. Updates either carry these canonical
/// strings or a numeric encoding.
/// </summary>
public static class MouseButtonWire
{
    public const string Left = "left";
    public const string Right = "right";
    public const string Middle = "middle";

    /// <summary>
    /// Reads a button selector from <paramref name="propertyName"/> on
    /// <paramref name="parent"/>. String values are canonicalised; the
    /// integer encoding (1 = middle, 2 = right, anything else = primary) is
    /// also accepted. Omitted fields default to <see cref="Left"/>.
    /// </summary>
    public static string Normalize(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var value))
        {
            return Left;
        }

        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return FromName(value.GetString());
            // Numbers that don't fit an Int32, such as 1.5, fall through to Left.
            case JsonValueKind.Number when value.TryGetInt32(out var index):
                return FromIndex(index);
            default:
                return Left;
        }
    }

    public static string FromName(string? name)
    {
        // Null, empty or whitespace-only names default to Left.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Left;
        }

        // The strings "1" and "2" map like FromIndex, so a number sent as a string reads the same.
        // Any other name, "left" included, yields Left.
        return name.Trim().ToLowerInvariant() switch
        {
            Right or "2" => Right,
            Middle or "1" => Middle,
            _ => Left
        };
    }

    public static string FromIndex(int index) => index switch
    {
        1 => Middle,
        2 => Right,
        _ => Left
    };
}
