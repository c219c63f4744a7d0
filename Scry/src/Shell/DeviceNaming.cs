using System;
using System.Text;

namespace Scry.Shell;

/// <summary>
/// How a device is named in the window: the displayed name is the trimmed label, else the
/// broker's name.
/// </summary>
public static class DeviceNaming
{
    /// <summary>Label maximum, in UTF-16 units, before a label is clamped.</summary>
    public const int LabelMaxUtf16Units = 64;

    /// <summary>The row's marker for the computer this copy of Scry is running on.</summary>
    public const string LocalMark = "This computer";

    /// <summary>Tooltip of the row's local marker.</summary>
    public const string LocalRowToolTip = "You're using this computer.";

    /// <summary>The delete dialog's body.</summary>
    public const string RemoveMessage = "It won't be reachable from this list until it re-registers.";

    /// <summary>The trimmed label if set, otherwise the broker's name (empty when that is null).</summary>
    public static string DisplayName(string label, string name) =>
        label?.Trim() is { Length: > 0 } trimmed ? trimmed : name ?? string.Empty;

    /// <summary>Whether a label is set.</summary>
    public static bool HasLabel(string label) => !string.IsNullOrWhiteSpace(label);

    /// <summary>The operating-system word for a platform code.</summary>
    public static string PlatformWord(string platform) =>
        (platform ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "mac" or "osx" or "macos" or "darwin" => "Mac",
            "win" or "windows" or "windows-host" => "Windows",
            "linux" or "linux-host" => "Linux",
            _ => "Computer",
        };

    /// <summary>
    /// The row's second line: the platform word, preceded under a label by the broker's name for
    /// the computer, and for the local computer led by the local mark.
    /// </summary>
    public static string Subtitle(string label, string name, string platform, bool isLocal)
    {
        var platformWord = PlatformWord(platform);
        // The broker's name is shown only under a label, because without a label it is already the
        // display name.
        var line = HasLabel(label) ? $"{name} · {platformWord}" : platformWord;
        // The local mark always leads the line, for example "This computer · Office · Windows".
        return isLocal ? $"{LocalMark} · {line}" : line;
    }

    /// <summary>The row's accessible name: name, platform, state, and for the local computer the local mark.</summary>
    public static string RowAccessibleName(string displayName, string platform, bool online, bool isLocal)
    {
        var state = online ? "Online" : "Offline";
        var line = $"{displayName}, {PlatformWord(platform)}, {state}";
        // The accessible name ends with the local mark, while the subtitle puts it first.
        return isLocal ? $"{line}, {LocalMark}" : line;
    }

    /// <summary>The one action menu's accessible name.</summary>
    public static string OptionsButtonName(string displayName) => "Options for " + displayName;

    /// <summary>The offline button's secondary line of copy.</summary>
    public static string OfflineLine(string displayName) =>
        displayName + " is offline. Open Scry on it to bring it online.";

    /// <summary>The Connecting surface's line.</summary>
    public static string ConnectingText(string displayName) => "Connecting to " + displayName + "…";

    /// <summary>The session window's title: the device's display name, if any, before the app name.</summary>
    public static string WindowTitle(string displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? "Scry" : displayName + " - Scry";

    /// <summary>The delete prompt's title, naming the device exactly as it is displayed.</summary>
    public static string RemoveTitle(string displayName) =>
        "Remove \"" + displayName + "\"?";

    /// <summary>The sentence announced when a new computer shows up.</summary>
    public static string AddedAnnouncement(string displayName) => displayName + " was added.";

    /// <summary>
    /// Clamps a label to the 64-unit boundary without splitting a surrogate pair.
    /// </summary>
    public static string ClampLabel(string text)
    {
        // Null and empty text both come back as empty, so a caller never receives null.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= LabelMaxUtf16Units) return text;
        var cut = LabelMaxUtf16Units;
        // If unit 63 is a high surrogate and unit 64 is its low half, cutting at 64 would leave
        // half a pair, so the cut moves back one unit and the label comes out at 63 units.
        if (char.IsHighSurrogate(text[cut - 1]) && char.IsLowSurrogate(text[cut]))
            cut--;
        return text[..cut];
    }

    /// <summary>
    /// Whether a row is THIS copy of Scry's own computer, and therefore shows the "This computer" mark.
    /// When the running service's pairing code holds exactly eight hex digits, it must match the first
    /// eight hex digits of the device id; otherwise the cached relay device id must match exactly.
    /// </summary>
    public static bool IsLocalDevice(string deviceId, string cachedRelayDeviceId, string servicePairingCode)
    {
        if (string.IsNullOrEmpty(deviceId)) return false;
        // A usable pairing code decides the answer alone, so a code that does not match gives
        // false even when the cached id would match.
        if (NormalizeHex8(servicePairingCode) is { } predictedFromRunningService)
            return string.Equals(predictedFromRunningService, FirstEightHex(deviceId), StringComparison.Ordinal);
        return !string.IsNullOrEmpty(cachedRelayDeviceId) &&
               string.Equals(deviceId, cachedRelayDeviceId, StringComparison.Ordinal);
    }

    /// <summary>Exactly eight hexadecimal digits, uppercased — or null.</summary>
    static string NormalizeHex8(string code)
    {
        var hex = HexDigits(code);
        // Any other count, including zero for a null or empty code, returns null and sends
        // IsLocalDevice to the cached-id check.
        return hex.Length == 8 ? hex : null;
    }

    static string FirstEightHex(string deviceId)
    {
        var hex = HexDigits(deviceId);
        return hex.Length >= 8 ? hex[..8] : null;
    }

    static string HexDigits(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            var c = char.ToUpperInvariant(ch);
            // Anything that is not a hex digit, such as a dash, is skipped rather than rejected,
            // so "ab-12-cd-34" yields "AB12CD34".
            if (c is >= '0' and <= '9' or >= 'A' and <= 'F') sb.Append(c);
        }
        return sb.ToString();
    }
}
