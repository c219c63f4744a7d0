using System.Diagnostics.CodeAnalysis;

namespace Scry.Client;

/// <summary>The always-on devices strip: the host's online machines, with the user's
/// saved drag order applied and the immortal This-computer entry pinned first.</summary>
/// <remarks>
/// Pure rules live here so they stay testable.
/// </remarks>
public static class DeviceListRules
{
    /// <summary>Online heartbeat window (device_list.rs <c>ONLINE_WINDOW_MS</c>).</summary>
    public const double OnlineWindowMs = 60_000;

    /// <summary>A device label is user text: at most 64 characters.</summary>
    public const int MaxLabelUnits = 64;

    /// <summary>Whether a device is online: the stored status when present, otherwise the
    /// host's own heartbeat-window verdict (device_list.rs <c>is_online_by_heartbeat</c>).</summary>
    public static bool IsOnline(string? status, double? lastSeenAtMs, double nowMs)
    {
        // A non-blank stored status always wins, even when the heartbeat is fresh; any word but
        // "online" counts as offline.
        if (!string.IsNullOrWhiteSpace(status))
        {
            return string.Equals(status.Trim(), "online", StringComparison.OrdinalIgnoreCase);
        }

        // The window is exclusive: seen 60 000 ms ago is offline, 59 999 ms ago is online. No
        // heartbeat means offline.
        return lastSeenAtMs is { } seen && nowMs - seen < OnlineWindowMs;
    }

    /// <summary>The row's title: the user label when one is set, otherwise the machine's
    /// name, otherwise "Computer" — the exact order the native strip uses
    /// (main.rs <c>device_display_name</c>).</summary>
    public static string DisplayName(string? label, string? name)
    {
        // A whitespace-only label falls through to the name, so "   " never becomes a blank title.
        var trimmed = (label ?? string.Empty).Trim();
        // The name is returned untrimmed, unlike the label.
        return trimmed.Length > 0 ? trimmed : !string.IsNullOrWhiteSpace(name) ? name : "Computer";
    }

    /// <summary>Whether the row has a custom label, so the machine's real name is shown as
    /// the second line (main.rs: "only show it when the label differs from the real name").</summary>
    public static bool HasLabel(string? label) => !string.IsNullOrWhiteSpace(label);

    /// <summary>"Mac" / "Windows" / "Linux", else the neutral word "Computer".</summary>
    public static string PlatformWord(string? platform) => (platform ?? string.Empty)
        .Trim().ToLowerInvariant() switch
        {
            "mac" or "osx" or "macos" or "darwin" => "Mac",
            "win" or "windows" or "pc" => "Windows",
            "linux" or "ubuntu" or "debian" => "Linux",
            _ => "Computer",
        };

    /// <summary>
    /// The second text line of a row: the real name plus the platform, with "This computer"
    /// leading for the pinned row — what a screen reader announces after the title.
    /// </summary>
    public static string Subtitle(string? label, string? name, string? platform, bool isThisComputer)
    {
        // HasLabel trims nothing, so a whitespace-only label with a name still counts here, while
        // DisplayName would show the name as the title.
        var suffix = HasLabel(label) && !string.IsNullOrWhiteSpace(name)
            ? $"{name} · {PlatformWord(platform)}"
            : PlatformWord(platform);
        return isThisComputer ? $"This computer · {suffix}" : suffix;
    }

    /// <summary>The announced row name: title, platform, online state, and "This computer"
    /// for the pinned row. Screen-reader output only.</summary>
    public static string AccessibleRowName(string displayName, string? platform, bool isOnline, bool isThisComputer)
    {
        var name = $"{displayName}, {PlatformWord(platform)}, {(isOnline ? "Online" : "Offline")}";
        return isThisComputer ? $"{name}, This computer" : name;
    }

    /// <summary>
    /// Order devices by the host order: a preferred id list (missing-safe), then known ids
    /// not in the list; ties keep API order (device_list.rs <c>apply_user_order</c>).
    /// </summary>
    public static List<T> ApplyOrder<T>(IReadOnlyList<T> devices, IEnumerable<string>? order, Func<T, string> idOf)
    {
        // The result never holds more rows than the API list, because order ids only pick from
        // known devices.
        var result = new List<T>(devices.Count);
        if (order is null)
        {
            result.AddRange(devices);
            return result;
        }

        // On duplicate API ids the first device wins, and later duplicates are dropped by the
        // placed set in both passes.
        var byId = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            byId.TryAdd(idOf(device), device);
        }

        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in order)
        {
            // Unknown, null and repeated ids in the order are skipped, so a stale saved order
            // cannot add or duplicate rows.
            if (id is not null && byId.TryGetValue(id, out var device) && placed.Add(id))
            {
                result.Add(device);
            }
        }

        // Devices the order misses keep their API order after the ordered ones, e.g. order [c,a]
        // over [a,b,c] gives [c,a,b].
        foreach (var device in devices)
        {
            if (placed.Add(idOf(device)))
            {
                result.Add(device);
            }
        }

        return result;
    }

    /// <summary>
    /// Move an id within an id list to <paramref name="newIndex"/>; null when the id is
    /// unknown or the move changes nothing (device_list.rs <c>move_device_in_order</c>).
    /// </summary>
    public static List<string>? MoveTo(IReadOnlyList<string> ids, string id, int newIndex)
    {
        // Only the first occurrence is moved when the id appears more than once.
        var from = -1;
        for (var i = 0; i < ids.Count; i++)
        {
            if (string.Equals(ids[i], id, StringComparison.Ordinal))
            {
                from = i;
                break;
            }
        }

        if (from < 0)
        {
            return null;
        }

        // Out-of-range targets clamp to the ends, so -5 moves to the top and 99 to the bottom of a
        // list of any length.
        var to = Math.Clamp(newIndex, 0, ids.Count - 1);
        // A clamped move that lands in place returns null, so the caller can skip a save.
        if (to == from)
        {
            return null;
        }

        // The index is applied after removal, so moving index 0 to 2 in [a,b,c] yields [b,c,a].
        var next = new List<string>(ids);
        next.RemoveAt(from);
        next.Insert(to, id);
        return next;
    }

    /// <summary>Cap a label at <see cref="MaxLabelUnits"/> UTF-16 units without splitting a
    /// pair — the same bound the native dialog enforces before sending.</summary>
    public static string TruncateLabel(string? text, int maxUnits = MaxLabelUnits)
    {
        var s = text ?? string.Empty;
        if (s.Length <= maxUnits)
        {
            return s;
        }

        // A negative cap is treated as zero, giving an empty string.
        var end = Math.Max(0, maxUnits);
        // A high surrogate right before the cut would be orphaned, so the cut backs off one unit
        // and the result may be one shorter than the cap.
        if (end > 0 && char.IsHighSurrogate(s[end - 1]))
        {
            end--;
        }

        return s[..end];
    }

    /// <summary>
    /// A device id's pairing code — the first eight characters of its normalised form.
    /// Ids whose normalised form is shorter than eight yield an empty string.
    /// </summary>
    [SuppressMessage("Design", "CA1055:URI return values should not be strings", Justification = "Not a URI: an eight-character pairing code.")]
    public static string PairingCodeOf(string deviceId)
    {
        var norm = JoinInputParser.Norm(deviceId);
        // Anything shorter than eight after normalising yields an empty code, never a partial one.
        return norm.Length < 8 ? string.Empty : norm[..8];
    }
}
