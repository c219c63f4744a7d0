/*
 * Wire names for events on the system lifecycle channel, covering clipboard, client info,
 * displays, stream settings, keyframes and codecs, cursor, capabilities, secure desktop state and
 * file transfer. Several come in pairs, such as a request and its response or an update and its
 * ack. ClientCapabilityFeatures lists the tokens a client can advertise in the client_capabilities
 * event.
 */
using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>Event names for the <c>system</c> lifecycle channel.</summary>
public static class SystemEvents
{
    public const string ClipboardUpdate = "clipboard_update";
    public const string ClientInfoRequest = "client_info_request";
    public const string ClientInfoResponse = "client_info_response";
    public const string DisplayInventory = "display_inventory";
    /// <summary>
    /// The response to this request is DisplayInventory; a failed DisplaySwitchRequest is reported
    /// with DisplaySwitchFailed.
    /// </summary>
    public const string DisplayInventoryRequest = "display_inventory_request";
    public const string DisplaySwitchRequest = "display_switch_request";
    public const string DisplaySwitchFailed = "display_switch_failed";
    public const string MoveActiveWindowToNextDisplay = "move_active_window_to_next_display";
    public const string MoveActiveWindowFailed = "move_active_window_failed";
    public const string StreamSettingsUpdate = "stream_settings_update";
    public const string StreamSettingsAck = "stream_settings_ack";
    public const string RequestKeyframe = "request_keyframe";
    public const string SwitchCodec = "switch_codec";
    public const string CursorUpdate = "cursor_update";
    public const string ClientCapabilities = "client_capabilities";
    /// <summary>
    /// This is the only hyphenated value in the list; keep its exact spelling wherever it is
    /// referenced.
    /// </summary>
    public const string SecureDesktopState = "secure-desktop-state";
    /// <summary>
    /// The file events carry the reason and error strings from FileDeclineReasons,
    /// FileCancelReasons and FileCompleteAckErrors.
    /// </summary>
    public const string FileOffer = "file_offer";
    public const string FileAccept = "file_accept";
    public const string FileDecline = "file_decline";
    public const string FileChunk = "file_chunk";
    public const string FileFlow = "file_flow";
    public const string FileComplete = "file_complete";
    public const string FileCompleteAck = "file_complete_ack";
    public const string FileCancel = "file_cancel";
    public const string FileSlots = "file_slots";
}

/// <summary>
/// Capability tokens advertised via the <c>client_capabilities</c> message.
/// </summary>
public static class ClientCapabilityFeatures
{
    /// <summary>
    /// Token: the client has its own local cursor and consumes the
    /// <c>cursor_update</c> system event.
    /// </summary>
    public const string LocalCursor = "local_cursor";
    /// <summary>
    /// A capability token advertised in the same way as LocalCursor.
    /// </summary>
    public const string FileTransfer = "file_transfer";
}
