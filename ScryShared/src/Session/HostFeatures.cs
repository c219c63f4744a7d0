using System.Collections.Generic;

namespace Scry.Shared.Session;

/// <summary>
/// Capability advertisement for the data channel — the protocol contract between a host and the
/// viewer web app. Every string here is a byte on the wire the viewer compares against; native
/// mirrors must stay byte-identical.
/// </summary>
public static class HostFeatures
{
    /// <summary>The event bearing <see cref="BuildHostInfo"/>'s payload over the data channel.</summary>
    public const string HostInfoEvent = "host_info";

    /// <summary>Text-to-target typing ("Type clipboard"): real key events for supported ASCII and
    /// printable Unicode UTF-16 code units via KEYEVENTF_UNICODE, independent of viewer keyboard layout.</summary>
    public const string TextInputV1 = "text_input_v1";

    /// <summary>The viewer's show-cursor control is supported end to end.</summary>
    public const string ShowCursor = "show_cursor";

    /// <summary>Client-drawn cursor over the video's real coordinate space (data-channel cursor
    /// JSON).</summary>
    public const string CursorUpdate = "cursor_update";

    /// <summary>Viewer-initiated "your connection is lost — ask the host to restart us". The host
    /// answers by rebuilding the WebRTC stack in place when capable.</summary>
    public const string MoveWindow = "move_window";

    /// <summary>Viewer-initiated monitor switch — the viewer shows a monitor picker when the host
    /// enumerates more than one display.</summary>
    public const string DisplaySwitch = "display_switch";

    /// <summary>Viewer-initiated Ctrl+Alt+Del (Secure Attention Sequence), Windows hosts only, with
    /// consent + audit. The wire type is <c>send_sas</c> and the viewer addresses the
    /// <c>__scry_sas__</c> pseudo-display.</summary>
    public const string SendSas = "send_sas";

    /// <summary>Viewer-initiated recovery keyframe request; the host forces a fresh keyframe.</summary>
    public const string KeyframeRequest = "keyframe_request";

    /// <summary>Host supports <c>display_mode_v1</c>: change the host's real display mode
    /// (resolution/fps). The viewer gates the desktop choice on this, so hosts that cannot stand
    /// behind the button never advertise it.</summary>
    public const string DisplayModeV1 = "display_mode_v1";

    /// <summary>Host can provision a virtual display — advertised only on owner devices.</summary>
    public const string VirtualDisplayV1 = "virtual_display_v1";

    /// <summary>A second display entry. The viewer enumerates <c>"vd:0"</c> as a monitor
    /// entry only when this is advertised; the host resolves it by slot on every frame
    /// request.</summary>
    public const string SecondDisplayV1 = "second_display_v1";

    /// <summary>Multi-monitor layout arrange/align. Gated on real multi-monitor.</summary>
    public const string DisplayArrangeV1 = "display_arrange_v1";

    /// <summary>The capabilities a Windows host advertises for one session: the fixed
    /// <see cref="WindowsHost"/> set plus the display capabilities this device and desktop can
    /// actually honour. An unknown capability is ignored by readers, never blocking.</summary>
    public static IReadOnlyList<string> ForSession(
        bool ownDevice,
        bool displayModeChangeable,
        bool onUserDesktop,
        int realDisplayCount = 0,
        bool virtualDisplayAvailable = false,
        bool virtualDisplayExists = false,
        bool displaysArrangeable = false)
    {
        // A copy of the fixed set, so session additions never change the shared WindowsHost list.
        var list = new List<string>(WindowsHost);
        // Display-mode changes need all three conditions; on a non-user desktop or a guest device
        // the viewer never sees the button.
        if (ownDevice && displayModeChangeable && onUserDesktop)
        {
            list.Add(DisplayModeV1);
        }

        // A virtual display means there are two monitors — the picker must show the second
        // entry even when the real count is one, or a second display that already exists is
        // unswitchable. Both stay owner-device only.
        var secondDisplay =
            ownDevice && virtualDisplayAvailable && (onUserDesktop || virtualDisplayExists);
        // Two real displays or any virtual display makes a second entry; realDisplayCount defaults
        // to 0, so callers that omit it rely on the virtual flags alone.
        if (ownDevice && (realDisplayCount >= 2 || secondDisplay || virtualDisplayExists))
        {
            list.Add(SecondDisplayV1);
        }

        if (secondDisplay)
        {
            list.Add(VirtualDisplayV1);
        }

        // Drag-to-arrange only means something with more than one real display, so its
        // capability is advertised in exactly that case; the viewer gates on it.
        if (displaysArrangeable && ownDevice && onUserDesktop && realDisplayCount >= 2)
        {
            list.Add(DisplayArrangeV1);
        }

        // Order is the fixed set first, then additions in this order; each capability is added at
        // most once.
        return list;
    }

    /// <summary>The <c>host_info</c> event payload. <paramref name="platform"/>: "windows" | "macos" | "linux".</summary>
    public static Dictionary<string, object?> BuildHostInfo(
        string version,
        string platform,
        IReadOnlyList<string> features)
    {
        // Ordinal keys keep the wire names case-exact for the viewer's comparison.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["version"] = version,
            ["platform"] = platform,
            ["features"] = features,
        };
    }

    /// <summary>What a Windows host's <c>host_info</c> always advertises: text input, cursor,
    /// move-window, display switching, secure attention sequence and keyframe request — all live
    /// protocol. Session-gated capabilities are added by <see cref="ForSession"/>.</summary>
    public static readonly IReadOnlyList<string> WindowsHost = new[]
    {
        TextInputV1, ShowCursor, CursorUpdate, MoveWindow, DisplaySwitch, SendSas, KeyframeRequest,
    };
}
