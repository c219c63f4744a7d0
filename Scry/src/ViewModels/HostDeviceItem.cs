using System;
using Scry.Client;

namespace Scry.ViewModels;

/// <summary>
/// One row in the Devices list. Unlike <see cref="HostWindowItem"/> this has no
/// live preview — it is purely a roster entry — but it carries a presence flag
/// and an identity flag the list uses to draw the status dot and the
/// "This computer" subtitle.
/// </summary>
public sealed class HostDeviceItem
{
    /// <summary>
    /// How recent a relay <c>last_seen_at</c> must be to count a device as
    /// online in the Devices list (one minute).
    /// </summary>
    public const double OnlineWindowMs = 60000d;

    /// <summary>Stable relay id, e.g. "site-…/device-…".</summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Display name (e.g. "Fedora"); falls back to the hostname when the device
    /// has no custom name.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Platform token (e.g. "linux", "macos").</summary>
    public string Platform { get; init; } = string.Empty;

    /// <summary>System hostname (daemon <c>Name</c>); not shown as the row subtitle.</summary>
    public string Hostname { get; init; } = string.Empty;

    /// <summary>
    /// Optional user-chosen label from the setup wizard. When present it is the
    /// row subtitle instead of the hostname.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// True when the given <c>last_seen_at</c> falls inside
    /// <see cref="OnlineWindowMs"/> of the given <paramref name="nowMs"/>.
    /// </summary>
    /// <param name="nowMs">Current time as Unix milliseconds. Injected so tests stay deterministic.</param>
    public static bool ComputeIsOnline(double? lastSeenAtMs, double nowMs)
        => DeviceListRules.IsOnline(
            status: null, lastSeenAtMs: lastSeenAtMs, nowMs: nowMs);

    /// <summary>
    /// Plain mutable backing field with no change notification. Subtitle, AccessibleName,
    /// PresenceLabel and IconColor are computed on every read, so a view must re-read them itself
    /// after IsOnline is set.
    /// </summary>
    private bool _isOnline;

    /// <summary>
    /// True when the host has a recently-seen heartbeat on the relay. Drives the
    /// green/grey status dot in the Devices list.
    /// </summary>
    public bool IsOnline
    {
        // The getter and setter add no logic; writing here affects only this item and never
        // touches RelayIsOnline.
        get => _isOnline;
        set => _isOnline = value;
    }

    /// <summary>
    /// Presence as reported by the relay when the item was built. Kept separate
    /// from <see cref="IsOnline"/>, which can be changed afterwards.
    /// </summary>
    public bool RelayIsOnline
    {
        // Uses the C# field keyword for the compiler-made backing field. With only an init
        // accessor this value is fixed once the object initializer finishes, so it keeps the
        // relay's verdict even after IsOnline is changed.
        get => field;
        init => field = value;
    }

    /// <summary>
    /// True when this row is the computer Scry is currently running on.
    /// </summary>
    public bool IsThisComputer { get; set; }

    /// <summary>
    /// The subtitle the list should render under the display name: "This
    /// computer" when <see cref="IsThisComputer"/>, otherwise the user label,
    /// otherwise the raw hostname.
    /// </summary>
    public string Subtitle =>
        DeviceListRules.Subtitle(Label, Hostname, Platform, IsThisComputer);

    /// <summary>
    /// Full sentence for the row's <see cref="Gtk.Accessible.Property.Label"/>,
    /// assistive technology announces on navigation.
    /// </summary>
    public string AccessibleName =>
        DeviceListRules.AccessibleRowName(DisplayName, Platform, IsOnline, IsThisComputer);

    /// <summary>
    /// Friendly platform word for the row's accessible label and tooltip
    /// ("linux" to "Linux"), so announcements speak normally instead of reading
    /// raw capitalised tokens.
    /// </summary>
    public string PlatformLabel
        => DeviceListRules.PlatformWord(Platform);

    /// <summary>
    /// Short presence label ("Online" / "Offline") shown in the row's tooltip.
    /// </summary>
    public string PresenceLabel
        => IsOnline ? "Online" : "Offline";

    /// <summary>
    /// The status circle's fill colour as a CSS colour, recomputed from
    /// <see cref="IsOnline"/> on read.
    /// </summary>
    public string IconColor
        => IsOnline ? "#34C759" : "rgba(255,255,255,0.45)";

    /// <summary>
    /// Builds an item from a relay device-list entry. Identity ("This
    /// computer") is not knowable from the entry alone and is left unset.
    /// </summary>
    /// <param name="dto">The raw device entry from the relay.</param>
    /// <param name="nowMs">Current time as Unix milliseconds. Injected so tests stay deterministic.</param>
    public static HostDeviceItem From(ClientRelayClient.HostDeviceDto dto, double nowMs)
        => new()
        {
            DeviceId = dto.DeviceId,
            DisplayName = DeviceListRules.DisplayName(dto.Label, dto.Name),
            Platform = dto.Platform,
            Hostname = dto.Name,
            Label = string.IsNullOrWhiteSpace(dto.Label) ? null : dto.Label.Trim(),
            IsOnline = DeviceListRules.IsOnline(dto.Status, dto.LastSeenAt, nowMs),
            RelayIsOnline = DeviceListRules.IsOnline(dto.Status, dto.LastSeenAt, nowMs),
        };

    /// <summary>
    /// Reads the wall clock once. Every field built in From(dto, nowMs) is then judged against that
    /// one instant, so the result depends on when the call runs. Tests should call the overload
    /// that takes nowMs.
    /// </summary>
    public static HostDeviceItem From(ClientRelayClient.HostDeviceDto dto)
        => From(dto, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
}
