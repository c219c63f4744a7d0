using System.Windows.Input;

namespace Scry.HostAgent.Input;

public static class HostKeyTranslator
{
    /// <summary>Host OS kinds this translator can target.</summary>
    public enum HostPlatformKind
    {
        /// <summary>
        /// The explicit numbers fix each member's integer value, so reordering the members does not
        /// change it.
        /// </summary>
        Windows = 0,
        MacOS = 1,
        Linux = 2,
        Unknown = 3,
    }

    /// <summary>Maps the wire-form platform string to the kind the
    /// per-keystroke dispatch consults. Case-insensitive and
    /// alias-tolerant — accepts the literal values (<c>"macos"</c>,
    /// <c>"linux"</c>) and the common shorthands (<c>"mac"</c>,
    /// <c>"win"</c>, etc.).
    /// Returns <see cref="HostPlatformKind.Unknown"/> for null / empty /
    /// unrecognized values so callers that don't send the field keep the
    /// existing Windows behavior.</summary>
    public static HostPlatformKind ParsePlatform(string? raw)
    {
        // Null, empty and whitespace all give Unknown, which Translate and ModifiersFor treat the
        // same as Windows.
        if (string.IsNullOrWhiteSpace(raw)) return HostPlatformKind.Unknown;
        // Lower-cased invariantly, so "MacOS" or "LINUX" match. No trimming is done, so padded
        // values give Unknown.
        return raw.ToLowerInvariant() switch
        {
            "macos" or "mac" or "osx" or "ios" or "darwin" => HostPlatformKind.MacOS,
            "win" or "windows" or "windows-host" or "windows-client" or "pc" => HostPlatformKind.Windows,
            "linux" or "ubuntu" or "debian" or "linux-host" => HostPlatformKind.Linux,
            _ => HostPlatformKind.Unknown,
        };
    }

    /// <summary>True when the host uses the macOS CGKeyCode table rather
    /// than Win32 VK codes (macOS and Linux hosts).</summary>
    public static bool UsesMacKeyCodes(HostPlatformKind kind) =>
        kind is HostPlatformKind.MacOS or HostPlatformKind.Linux;

    /// <summary>
    /// Resolve the WPF Key enum to the host's keycode table, selecting per
    /// <paramref name="host"/>. Returns null for unmapped (host, key) pairs,
    /// which the agent treats as a no-op rather than sending a wrong key.
    /// </summary>
    public static int? Translate(Key wpfKey, HostPlatformKind host) =>
        UsesMacKeyCodes(host) ? MacCGKeyCode(wpfKey) : KeyInterop.VirtualKeyFromKey(wpfKey);

    /// <summary>
    /// WPF carries shift/ctrl/alt/win in a single <see cref="ModifierKeys"/>
    /// bitmask; macOS posts them as separate flags in the CGEvent. Returns 0
    /// for Windows hosts. For macOS/Linux hosts each modifier is mapped to
    /// its CGEventFlags bit and the bits are OR-ed together for the wire field.
    /// </summary>
    public static int ModifiersFor(ModifierKeys wpfModifiers, HostPlatformKind host)
    {
        // Windows and Unknown hosts always get 0, so modifier state for them has to come from
        // separate key events.
        if (!UsesMacKeyCodes(host)) return 0;
        int flags = 0;
        // For example, Ctrl+Shift gives 0x40000 | 0x20000 = 0x60000.
        if ((wpfModifiers & ModifierKeys.Control) != 0) flags |= 0x40000;   // Control
        if ((wpfModifiers & ModifierKeys.Alt) != 0) flags |= 0x80000;       // Option
        if ((wpfModifiers & ModifierKeys.Shift) != 0) flags |= 0x20000;     // Shift
        if ((wpfModifiers & ModifierKeys.Windows) != 0) flags |= 0x100000;  // Command
        return flags;
    }

    /// <summary>
    /// WPF Key → macOS CGKeyCode mapping. Letters target the ANSI layout.
    /// Function keys F1–F12 are the standard CGKeyCode virtual range. Arrows,
    /// paging and modifier keys follow the CGKeyCode table. Insert maps to
    /// the Help key and Delete to forward-delete.
    /// </summary>
    private static int? MacCGKeyCode(Key key) => key switch
    {
        // Letters (kVK_ANSI_A = 0x00, then alphabetical order)
        Key.A => 0x00, Key.B => 0x0B, Key.C => 0x08, Key.D => 0x02,
        Key.E => 0x0E, Key.F => 0x03, Key.G => 0x05, Key.H => 0x04,
        Key.I => 0x22, Key.J => 0x26, Key.K => 0x28, Key.L => 0x25,
        Key.M => 0x2E, Key.N => 0x2D, Key.O => 0x1F, Key.P => 0x23,
        Key.Q => 0x0C, Key.R => 0x0F, Key.S => 0x01, Key.T => 0x11,
        Key.U => 0x20, Key.V => 0x09, Key.W => 0x0D, Key.X => 0x07,
        Key.Y => 0x10, Key.Z => 0x06,

        // Top-row digits
        Key.D0 => 0x1D, Key.D1 => 0x12, Key.D2 => 0x13, Key.D3 => 0x14,
        Key.D4 => 0x15, Key.D5 => 0x17, Key.D6 => 0x16, Key.D7 => 0x1A,
        Key.D8 => 0x1C, Key.D9 => 0x19,

        // Top-row punctuation
        Key.OemMinus => 0x1B, Key.OemPlus => 0x18,
        Key.OemOpenBrackets => 0x21, Key.OemCloseBrackets => 0x1E,
        Key.OemPipe => 0x2A, Key.OemSemicolon => 0x29,
        Key.OemQuotes => 0x27, Key.OemComma => 0x2B,
        Key.OemPeriod => 0x2F, Key.OemQuestion => 0x2C,
        Key.OemTilde => 0x32,

        // Control keys (Enter, Tab, Space, Esc, Backspace, Delete)
        Key.Enter => 0x24, Key.Tab => 0x30, Key.Space => 0x31,
        Key.Escape => 0x35, Key.Back => 0x33, Key.Delete => 0x75,

        // Modifiers — also carried in the flags field for chord intent
        Key.LeftShift => 0x38, Key.RightShift => 0x3C,
        Key.LeftCtrl => 0x3B, Key.RightCtrl => 0x3E,
        Key.LeftAlt => 0x3A, Key.RightAlt => 0x3D,
        Key.LWin => 0x37, Key.RWin => 0x36,
        Key.CapsLock => 0x39,

        // Arrows
        Key.Left => 0x7B, Key.Right => 0x7C, Key.Down => 0x7D, Key.Up => 0x7E,

        // Function keys
        Key.F1 => 0x7A, Key.F2 => 0x78, Key.F3 => 0x63, Key.F4 => 0x76,
        Key.F5 => 0x60, Key.F6 => 0x61, Key.F7 => 0x62, Key.F8 => 0x64,
        Key.F9 => 0x65, Key.F10 => 0x6D, Key.F11 => 0x67, Key.F12 => 0x6F,

        // Paging / home / end / insert
        Key.Home => 0x73, Key.End => 0x77,
        Key.PageUp => 0x74, Key.PageDown => 0x79,
        Key.Insert => 0x72,

        // Numpad
        Key.NumPad0 => 0x52, Key.NumPad1 => 0x53, Key.NumPad2 => 0x54,
        Key.NumPad3 => 0x55, Key.NumPad4 => 0x56, Key.NumPad5 => 0x57,
        Key.NumPad6 => 0x58, Key.NumPad7 => 0x59, Key.NumPad8 => 0x5B,
        Key.NumPad9 => 0x5C,

        // Numpad operators
        Key.Add => 0x45, Key.Subtract => 0x4E,
        Key.Multiply => 0x43, Key.Divide => 0x4B,
        Key.Decimal => 0x41,

        _ => null,
    };
}
