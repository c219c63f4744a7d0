namespace Scry.Services;

/// <summary>
/// The forwarded keyboard's key table: each key by its <c>KeyboardEvent.code</c> name, with its X11 hardware keycode
/// (evdev + 8), the macOS virtual keycode (what macOS and Linux hosts take on the wire) and the Windows virtual-key code
/// (what Windows hosts take), plus the modifier families and the US-layout characters each key types.
/// </summary>
public static class KeyTable
{
    /// <summary>Modifier families; <see cref="None"/> for every other key.</summary>
    public enum Family
    {
        None,
        Shift,
        Control,
        Alt,
        Meta,
    }

    private sealed record Key(string Code, int Evdev, int Mac, int Vk);

    private static readonly Key[] Keys =
    [
        new("KeyA", 30, 0, 0x41), new("KeyS", 31, 1, 0x53), new("KeyD", 32, 2, 0x44), new("KeyF", 33, 3, 0x46),
        new("KeyH", 35, 4, 0x48), new("KeyG", 34, 5, 0x47), new("KeyZ", 44, 6, 0x5A), new("KeyX", 45, 7, 0x58),
        new("KeyC", 46, 8, 0x43), new("KeyV", 47, 9, 0x56), new("KeyB", 48, 11, 0x42), new("KeyQ", 16, 12, 0x51),
        new("KeyW", 17, 13, 0x57), new("KeyE", 18, 14, 0x45), new("KeyR", 19, 15, 0x52), new("KeyY", 21, 16, 0x59),
        new("KeyT", 20, 17, 0x54), new("Digit1", 2, 18, 0x31), new("Digit2", 3, 19, 0x32), new("Digit3", 4, 20, 0x33),
        new("Digit4", 5, 21, 0x34), new("Digit6", 7, 22, 0x36), new("Digit5", 6, 23, 0x35), new("Equal", 13, 24, 0xBB),
        new("Digit9", 10, 25, 0x39), new("Digit7", 8, 26, 0x37), new("Minus", 12, 27, 0xBD), new("Digit8", 9, 28, 0x38),
        new("Digit0", 11, 29, 0x30), new("BracketRight", 27, 30, 0xDD), new("KeyO", 24, 31, 0x4F), new("KeyU", 22, 32, 0x55),
        new("BracketLeft", 26, 33, 0xDB), new("KeyI", 23, 34, 0x49), new("KeyP", 25, 35, 0x50), new("Enter", 28, 36, 0x0D),
        new("KeyL", 38, 37, 0x4C), new("KeyJ", 36, 38, 0x4A), new("Quote", 40, 39, 0xDE), new("KeyK", 37, 40, 0x4B),
        new("Semicolon", 39, 41, 0xBA), new("Backslash", 43, 42, 0xDC), new("Comma", 51, 43, 0xBC), new("Slash", 53, 44, 0xBF),
        new("KeyN", 49, 45, 0x4E), new("KeyM", 50, 46, 0x4D), new("Period", 52, 47, 0xBE), new("Tab", 15, 48, 0x09),
        new("Space", 57, 49, 0x20), new("Backquote", 41, 50, 0xC0), new("Backspace", 14, 51, 0x08), new("Escape", 1, 53, 0x1B),
        new("MetaRight", 126, 54, 0x5C), new("MetaLeft", 125, 55, 0x5B), new("ShiftLeft", 42, 56, 0xA0), new("CapsLock", 58, 57, 0x14),
        new("AltLeft", 56, 58, 0xA4), new("ControlLeft", 29, 59, 0xA2), new("ShiftRight", 54, 60, 0xA1), new("AltRight", 100, 61, 0xA5),
        new("ControlRight", 97, 62, 0xA3), new("F5", 63, 96, 0x74), new("F6", 64, 97, 0x75), new("F7", 65, 98, 0x76),
        new("F3", 61, 99, 0x72), new("F8", 66, 100, 0x77), new("F9", 67, 101, 0x78), new("F11", 87, 103, 0x7A),
        new("F10", 68, 109, 0x79), new("F12", 88, 111, 0x7B), new("Insert", 110, 114, 0x2D), new("Home", 102, 115, 0x24),
        new("PageUp", 104, 116, 0x21), new("Delete", 111, 117, 0x2E), new("F4", 62, 118, 0x73), new("End", 107, 119, 0x23),
        new("F2", 60, 120, 0x71), new("PageDown", 109, 121, 0x22), new("F1", 59, 122, 0x70), new("ArrowLeft", 105, 123, 0x25),
        new("ArrowRight", 106, 124, 0x27), new("ArrowDown", 108, 125, 0x28), new("ArrowUp", 103, 126, 0x26),
        new("NumpadEnter", 96, 76, 0x0D),
    ];

    private static readonly Dictionary<string, Key> ByCode = Keys.ToDictionary(k => k.Code, StringComparer.Ordinal);
    private static readonly Dictionary<uint, string> ByHardware = Keys.ToDictionary(k => (uint)(k.Evdev + 8), k => k.Code);

    // US layout: the unshifted and shifted character of each typing key.
    private const string Unshifted = "`1234567890-=[]\\;',./";
    private const string Shifted = "~!@#$%^&*()_+{}|:\"<>?";
    private static readonly string[] PunctuationCodes =
        ["Backquote", "Digit1", "Digit2", "Digit3", "Digit4", "Digit5", "Digit6", "Digit7", "Digit8", "Digit9", "Digit0",
         "Minus", "Equal", "BracketLeft", "BracketRight", "Backslash", "Semicolon", "Quote", "Comma", "Period", "Slash"];

    public static bool Has(string code) => ByCode.ContainsKey(code);

    public static Family FamilyOf(string? code) => code switch
    {
        "ShiftLeft" or "ShiftRight" => Family.Shift,
        "ControlLeft" or "ControlRight" => Family.Control,
        "AltLeft" or "AltRight" => Family.Alt,
        "MetaLeft" or "MetaRight" => Family.Meta,
        _ => Family.None,
    };

    public static bool IsModifier(string? code) => FamilyOf(code) != Family.None;

    /// <summary>A family's bit in the wire modifier mask (the macOS event-flag bits the hosts read).</summary>
    public static int Bit(Family family) => family switch
    {
        Family.Shift => 0x00020000,
        Family.Control => 0x00040000,
        Family.Alt => 0x00080000,
        Family.Meta => 0x00100000,
        _ => 0,
    };

    /// <summary>Whether the host takes its modifiers in the macOS layout (Command where this keyboard has Control).</summary>
    public static bool UsesMacModifierLayout(string? hostPlatform) =>
        (hostPlatform ?? string.Empty).ToLowerInvariant() is "macos" or "mac" or "osx" or "darwin";

    /// <summary>The key's code on the wire to <paramref name="hostPlatform"/>: Windows virtual keys for Windows, macOS keycodes otherwise.</summary>
    public static int? WireCode(string code, string? hostPlatform)
    {
        if (!ByCode.TryGetValue(code, out var key)) return null;
        return (hostPlatform ?? string.Empty).ToLowerInvariant() is "windows" or "win" ? key.Vk : key.Mac;
    }

    /// <summary>The key of an X11 hardware keycode (as GDK reports it), or null for keys outside the table.</summary>
    public static string? FromHardwareKeycode(uint keycode) => ByHardware.GetValueOrDefault(keycode);

    /// <summary>The key that types <paramref name="ch"/> on a US layout and whether Shift is needed; null for other characters.</summary>
    public static (string, bool)? ForAsciiChar(char ch)
    {
        if (ch is >= 'a' and <= 'z') return ("Key" + char.ToUpperInvariant(ch), false);
        if (ch is >= 'A' and <= 'Z') return ("Key" + ch, true);
        if (ch == ' ') return ("Space", false);
        if (ch == '\n') return ("Enter", false);
        if (ch == '\t') return ("Tab", false);
        int plain = Unshifted.IndexOf(ch);
        if (plain >= 0) return (PunctuationCodes[plain], false);
        int shifted = Shifted.IndexOf(ch);
        return shifted >= 0 ? (PunctuationCodes[shifted], true) : null;
    }

    /// <summary>
    /// On a Mac host, whether this keyboard's Control goes over as Control rather than as Command: while AltGr (level
    /// shift) is down, or while Super is held too (then Super is the Command).
    /// </summary>
    public static bool CtrlStaysControl(ScryModifiers held, bool levelShift, string? key) =>
        levelShift || (held & ScryModifiers.Meta) != 0;

    /// <summary>The host key a held modifier becomes on a Mac-layout host: Control as Command unless it stays Control.</summary>
    public static string HostKey(string physical, string? hostPlatform, bool control)
    {
        if (!UsesMacModifierLayout(hostPlatform) || control) return physical;
        return physical switch
        {
            "ControlLeft" => "MetaLeft",
            "ControlRight" => "MetaRight",
            _ => physical,
        };
    }

    /// <summary>The modifier flags the host should see for <paramref name="held"/>, with the same Control-as-Command rule.</summary>
    public static ScryModifiers HostFlags(ScryModifiers held, string? hostPlatform, bool control)
    {
        if (!UsesMacModifierLayout(hostPlatform) || control || (held & ScryModifiers.Control) == 0) return held;
        return (held & ~ScryModifiers.Control) | ScryModifiers.Meta;
    }
}
