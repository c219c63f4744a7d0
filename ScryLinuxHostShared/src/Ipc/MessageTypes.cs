namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Wire names for every message the host and its controllers exchange. Both sides match on these
/// exact strings, so renaming a constant is harmless, but changing a value breaks messaging with
/// any peer built against the old value. Every value must stay unique, because two constants with
/// the same value used as case labels in one switch will not compile.
/// </summary>
public static class MessageTypes
{
    /// <summary>
    /// The handshake names use PascalCase while the rest use upper snake case. Keep each spelling
    /// as it is: a C# string switch compares ordinally, so "AgentHello" and "AGENT_HELLO" would be
    /// two different messages.
    /// </summary>
    public const string AgentHello = "AgentHello";
    public const string ControlHello = "ControlHello";
    public const string AuthChallenge = "AuthChallenge";
    public const string AuthProof = "AuthProof";
    public const string AuthAccepted = "AuthAccepted";
    public const string AuthRejected = "AuthRejected";
    /// <summary>
    /// StopSession here and EndSession further down carry different strings, so they are separate
    /// messages and are handled separately.
    /// </summary>
    public const string StartSession = "START_SESSION";
    public const string StopSession = "STOP_SESSION";
    public const string StreamSettings = "STREAM_SETTINGS";
    public const string SwitchDisplay = "SWITCH_DISPLAY";
    public const string ListDisplays = "LIST_DISPLAYS";
    public const string ForceReinitCapture = "FORCE_REINIT_CAPTURE";
    /// <summary>
    /// Inbound only. Controller asked the host to emit a hardware IDR even though the GPU encoder
    /// didn't think anything had changed. The natural trigger is the "Refresh video" button — the
    /// user noticed something was wrong (video froze, missing frame, weird artefacts) and wants to
    /// force the host back into a known-good state. Modern NVENC clears accumulated drift
    /// aggressively on every IDR, so requesting one is the cheapest reliable way to do this.
    /// Fire-and-forget; idempotent if an IDR is already pending.
    /// </summary>
    public const string ForceKeyframe = "FORCE_KEYFRAME";
    public const string InputEvent = "INPUT_EVENT";
    public const string ClipboardSet = "CLIPBOARD_SET";
    public const string Heartbeat = "HEARTBEAT";
    public const string SetCursorMode = "SET_CURSOR_MODE";
    /// <summary>
    /// Inbound — controller asks the host to move the currently-active X11 window so it sits centred
    /// within the requested output's work area. Used by the web UI's window picker.
    /// </summary>
    public const string MoveActiveWindow = "MOVE_ACTIVE_WINDOW";
    /// <summary>
    /// Hello is a distinct string from AgentHello and ControlHello, so a handler for one never
    /// receives the others.
    /// </summary>
    public const string Hello = "HELLO";
    public const string HeartbeatAck = "HEARTBEAT_ACK";
    public const string Frame = "FRAME";
    public const string CaptureStarted = "CAPTURE_STARTED";
    public const string CaptureStall = "CAPTURE_STALL";
    public const string CaptureBackendChanged = "CAPTURE_BACKEND_CHANGED";
    public const string DisplayInventory = "DISPLAY_INVENTORY";
    public const string ClipboardUpdate = "CLIPBOARD_UPDATE";
    public const string InputResult = "INPUT_RESULT";
    public const string SessionLocked = "SESSION_LOCKED";
    public const string SessionUnlocked = "SESSION_UNLOCKED";
    public const string SessionLogoff = "SESSION_LOGOFF";
    public const string CursorUpdate = "CURSOR_UPDATE";
    /// <summary>
    /// Reply message type for <see cref="MoveActiveWindow"/>. Reports the absolute screen rect modal
    /// dialogs were placed at (and the originals if they were restored), so the browser can compute
    /// per-dialog translations and apply live CSS transforms on top.
    /// </summary>
    public const string MoveActiveWindowResult = "MOVE_ACTIVE_WINDOW_RESULT";

    // Transparent mimic virtual display.
    public const string HostDisplayRequest = "HOST_DISPLAY_REQUEST";
    public const string HostDisplayRestore = "HOST_DISPLAY_RESTORE";
    public const string HostDisplayState = "HOST_DISPLAY_STATE";

    // Display arrangement (move/resize/rename/delete existing kernel heads).
    public const string DisplayArrangeRequest = "DISPLAY_ARRANGE_REQUEST";
    public const string DisplayArrangeState = "DISPLAY_ARRANGE_STATE";

    // Simple Multi-View (extra PipeWire NvFBC capture of one local X11 window).
    public const string SecondCaptureStart = "SECOND_CAPTURE_START";
    public const string SecondCaptureStop = "SECOND_CAPTURE_STOP";
    public const string SecondCaptureState = "SECOND_CAPTURE_STATE";

    // Linux-side virtual display ("Create Virtual Display" in the control panel). Adds / removes
    // an EVDI output managed by scry-evdi-helper as a child of the host -u, paired with the
    // PipeWire NvFBC stream the Windows client offers as a DesktopVideo tab.
    public const string VirtualDisplayAdd = "VIRTUAL_DISPLAY_ADD";
    public const string VirtualDisplayRemove = "VIRTUAL_DISPLAY_REMOVE";
    public const string VirtualDisplayState = "VIRTUAL_DISPLAY_STATE";

    // Opus audio capture (PipeWire default-sink .monitor stream). Independent from any video
    // session — the Windows client's Audio tab drives this lifecycle.
    public const string AudioStart = "AUDIO_START";
    /// <summary>
    /// The audio request names and the reply names differ only in tense. AUDIO_STOP and
    /// AUDIO_STOPPED are distinct values, so using one in place of the other still compiles but
    /// reaches the wrong handler.
    /// </summary>
    public const string AudioStop = "AUDIO_STOP";
    public const string AudioFrame = "AUDIO_FRAME";
    public const string AudioStarted = "AUDIO_STARTED";
    public const string AudioStopped = "AUDIO_STOPPED";
    public const string AudioCaptureFailed = "AUDIO_CAPTURE_FAILED";
    /// <summary>
    /// Host → Windows: the host's current audio playback sources (PulseAudio sink inputs with
    /// friendly names), sent once in response to <see cref="AudioStart"/> and refreshed when a
    /// source explicitly changes mute state. The audio tab shows this list with per-source
    /// mute toggles (the mute travels inside <see cref="AudioStart"/>/<see cref="AudioStop"/>),
    /// which keeps the client→host control channel simple.
    /// </summary>
    public const string AudioSource = "AUDIO_SOURCE";
    /// <summary>
    /// Host → Windows: the host's current global capture state
    /// (paused, and whether an existing session can be resumed), pushed each time the Linux
    /// tray's context menu opens. The client folds this into its own Pause item so the state
    /// can be driven from either machine. Never sent by the host when global capture isn't
    /// allowed, so this type is inert against older Windows clients.
    /// </summary>
    public const string HostStatus = "HOST_STATUS";
    /// <summary>
    /// The file transfer messages all share the HOST_FILE_ prefix. Offer, Update, Accept and
    /// Decline are four distinct values, and a peer handles each one on its own.
    /// </summary>
    public const string SetAdvertising = "SET_ADVERTISING";
    public const string EndSession = "END_SESSION";
    public const string PushCredential = "PUSH_CREDENTIAL";
    public const string HostFileOffer = "HOST_FILE_OFFER";
    public const string HostFileUpdate = "HOST_FILE_UPDATE";
    public const string HostFileAccept = "HOST_FILE_ACCEPT";
    public const string HostFileDecline = "HOST_FILE_DECLINE";
    /// <summary>
    /// Host → Windows: announces the host's current preferred physical monitor (the head its
    /// PipeWire DMA-BUF capture targets), or clears it. The inventory's monitor rows are keyed
    /// by list index, which drifts as displays hot-plug; this names the head durably by its
    /// gdk_monitor_get_model() string so peers can resolve it against their own numbering.
    /// </summary>
    public const string PreferredDisplayChanged = "PREFERRED_DISPLAY_CHANGED";
    /// <summary>
    /// Windows → host (manual controller only): choose the monitor the host's global capture
    /// targets for all clients. Rides the ordered manual-controller session socket (like
    /// START_SESSION / END_SESSION), not the control channel. Empty Value clears the
    /// preference; otherwise Value is a model / output / DRM connector string the host resolves
    /// against its current GdkMonitor inventory.
    /// </summary>
    public const string SetPreferredDisplay = "SET_PREFERRED_DISPLAY";
    /// <summary>
    /// Windows → host (manual controller only): toggle "Capture the host microphone / line-in
    /// along with system audio" for sessions not yet started, so the mix is part of the normal
    /// audio negotiation (no renegotiation while live). Nonzero LocalSourceId = enable that
    /// microphone as the extra leg, 0 = off. Inert against older hosts (unknown to the message
    /// switch).
    /// </summary>
    public const string SetHostMicrophone = "SET_HOST_MICROPHONE";
}
