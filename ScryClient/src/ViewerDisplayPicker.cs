using System;
using System.Collections.Generic;
using System.Linq;

namespace Scry.Client;

/// <summary>
/// The viewer's whole part of display selection: which displays the host
/// named in this session, which one the viewer is watching, and the transient
/// pill for the switch's outcome — kept as a plain object so the controller
/// holds one instead of several scattered fields.
/// </summary>
public sealed class ViewerDisplayPicker
{
    /// <summary>How long an unanswered switch is waited on before it is
    /// reported as failed.</summary>
    public static readonly TimeSpan SwitchTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long a transient failure pill stays before fading back to
    /// the button face.</summary>
    public static readonly TimeSpan PillDuration = TimeSpan.FromSeconds(4);

    public const string SwitchingPill = "Switching displays…";
    public const string SwitchFailedFallback = "Couldn't switch displays right now.";
    public const string MoveFailedFallback = "Couldn't move that window.";
    public const string MoveLabel = "Move Window to Next Display";
    public const string ButtonTooltip = "Click to cycle displays · Click the arrow to pick one";

    public const string InOtherWindow = "In the other window";

    /// <summary>The displays the host published, in the host's own order.</summary>
    public IReadOnlyList<RemoteDisplay> Displays { get; private set; } = System.Array.Empty<RemoteDisplay>();

    /// <summary>
    /// The display the viewer is currently watching; null until the first
    /// inventory lands.
    /// </summary>
    public int? ActiveId { get; private set; }

    /// <summary>The display the viewer is watching in the other window; it is
    /// excluded from this window's cycle and menu.</summary>
    public int? ExcludedId { get; set; }

    /// <summary>
    /// A null ExcludedId matches no display id, so every display is offered.
    /// </summary>
    public bool Offers(RemoteDisplay d) => d.Id != ExcludedId;

    public bool Switching { get; private set; }

    /// <summary>
    /// Inline copy under the picker, null when nothing is showing: the
    /// fixed "Switching displays…" label while a switch is in flight, or a
    /// transient failure message.
    /// </summary>
    public string? Pill { get; private set; }

    /// <summary>The host's declared feature tokens. Null means the session
    /// advertised none at all — an older host — and the capability gates stay
    /// permissive then; a non-null set hides controls whose token is
    /// absent.</summary>
    public IReadOnlyCollection<string>? HostFeatures { get; set; }

    /// <summary>
    /// Clears inventory, active id, both transients, the host's capabilities
    /// and the excluded display.
    /// </summary>
    public void Reset() {
        Displays = System.Array.Empty<RemoteDisplay>();
        ActiveId = null;
        Switching = false;
        Pill = null;
        _pillUntil = null;
        HostFeatures = null;
        ExcludedId = null;
    }

    /// <summary>Advertisement gate: a null set is an older host and allows
    /// everything; a non-null one allows only what the host actually
    /// declared.</summary>
    private bool Advertises(string token) => HostFeatures?.Contains(token) != false;

    /// <summary>
    /// The picker is shown only while connected, with more than one offered
    /// display, and when the host advertises display switching.
    /// </summary>
    public bool ShowsPicker(bool connected) =>
        connected && Displays.Count(Offers) > 1 && Advertises("display_switch");

    /// <summary>Cross-display move: visible exactly when the picker is and the
    /// host advertises window moves.</summary>
    public bool ShowsMove(bool connected) => ShowsPicker(connected) && Advertises("move_window");

    public static string NameOf(RemoteDisplay d) =>
        string.IsNullOrWhiteSpace(d.Name) ? $"Display {d.Id}" : d.Name;

    public static string RowText(RemoteDisplay d) =>
        $"{NameOf(d)} ({d.Width}×{d.Height})";

    public string Label => Switching
        ? "Switching…"
        : Displays.FirstOrDefault(d => d.Id == ActiveId) is { } active
            ? NameOf(active)
            : "Displays";

    /// <summary>The next display in the host's own array order,
    /// wrapping — null when there's nothing to switch to (or a switch is
    /// already in flight: one switch at a time, no queue).</summary>
    public int? NextForCycle() {
        var ids = Displays.Where(Offers).Select(d => d.Id).ToArray();
        // Returns null while a switch is in flight, so a second click does nothing instead of
        // queuing.
        if (Switching || ids.Length < 2) return null;

        // If the active id is unknown or excluded, the cycle starts again at the first offered
        // display instead of stepping past it. With ids [3,5,7] and the active display 7, the next
        // is 3.
        int i = ActiveId is { } active ? System.Array.IndexOf(ids, active) : -1;
        return i < 0 ? ids[0] : ids[(i + 1) % ids.Length];
    }

    /// <summary>Marks a switch as in flight from <paramref name="now"/>.</summary>
    public void BeginSwitch(DateTime now) {
        Switching = true;
        _switchStartedAt = now;
        Pill = SwitchingPill;
        // The switching pill has no expiry; only an answer, an inventory or the timeout clears it.
        _pillUntil = null;
    }

    /// <summary>Applies a host inventory message: replaces the published
    /// array, takes its active id as authoritative, and clears any in-flight
    /// switch or pill. An empty inventory is ignored.</summary>
    public bool ApplyInventory(IReadOnlyList<RemoteDisplay> displays, int? activeId) {
        // An empty list leaves the existing inventory and any in-flight switch untouched; the
        // false return tells the caller nothing was applied.
        if (displays.Count == 0) return false;
        Displays = displays;
        ActiveId = activeId;
        // A failure pill is cleared too: a fresh inventory supersedes any earlier outcome message.
        if (Switching || Pill is not null) {
            Switching = false;
            Pill = null;
            _pillUntil = null;
        }
        return true;
    }

    /// <summary>The host refused a switch: clears the in-flight state and shows
    /// the given message, or this file's fallback when there is none.</summary>
    public void SwitchFailed(string? message, DateTime now) {
        Switching = false;
        // Setting the timed pill replaces the "Switching displays…" label; it fades only through
        // Tick.
        ShowTimed(string.IsNullOrWhiteSpace(message) ? SwitchFailedFallback : message!, now);
    }

    /// <summary>The host refused a move: shows the given message, or this
    /// file's fallback when there is none.</summary>
    public void MoveFailed(string? message, DateTime now) =>
        ShowTimed(string.IsNullOrWhiteSpace(message) ? MoveFailedFallback : message!, now);

    /// <summary>Clears an in-flight switch and any pill once the host has
    /// answered without a new inventory.</summary>
    public void NoteAnswered(DateTime now) {
        // The now parameter is not read; the clearing is unconditional.
        if (Switching || Pill is not null) {
            Switching = false;
            Pill = null;
            _pillUntil = null;
        }
    }

    /// <summary>Advances the switch timeout and pill fade-out, clearing
    /// either state once its horizon has passed. Returns whether anything
    /// changed, so the caller can re-render.</summary>
    public bool Tick(DateTime now) {
        // The timeout is checked before the pill fade, and the method returns at once. On the tick
        // where a switch times out, the failure pill is set fresh instead of being cleared in the
        // same call.
        if (Switching && now - _switchStartedAt >= SwitchTimeout) {
            SwitchFailed(null, now);
            return true;
        }

        if (_pillUntil is { } until && now >= until) {
            Pill = null;
            _pillUntil = null;
            return true;
        }
        return false;
    }

    /// <summary>Whether <see cref="Tick"/> has a horizon to watch: a switch in
    /// flight or a timed pill still showing.</summary>
    public bool NeedsTicks => Switching || _pillUntil is not null;

    private DateTime _switchStartedAt;
    private DateTime? _pillUntil;

    private void ShowTimed(string text, DateTime now) {
        Pill = text;
        _pillUntil = now + PillDuration;
    }
}
