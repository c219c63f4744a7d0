using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

// Extended body types for outbound events (Helper → Service) and new inbound handlers. ME-LH-001 (display listing),
// ME-LH-002 (clipboard), ME-LH-003 (input relay), ME-LH-004 (session logon/lock), ME-LH-005 (audio).

/// <summary>One row in a DisplayInfoResult response. ME-LH-001.</summary>
public sealed record DisplayInfo(
    [property: JsonPropertyName("id")]      string Id,
    [property: JsonPropertyName("name")]    string Name,
    [property: JsonPropertyName("width")]   int Width,
    [property: JsonPropertyName("height")]  int Height,
    [property: JsonPropertyName("primary")] bool Primary,
    [property: JsonPropertyName("virtual")] bool? Virtual = null,
    [property: JsonPropertyName("x")]       int X = 0,
    [property: JsonPropertyName("y")]       int Y = 0);

// ------------------------- M06 — Clipboard sync (ME-LH-002). -------------------------

public sealed record ClipboardUpdateBody([property: JsonPropertyName("text")] string Text);

// ------------------------- M07 — Input relay results (ME-LH-003 continued). -------------------------

/// <summary>
/// Reply for an input relay request. `ok=true` means the backend accepted the event; `backend` reports which path was
/// used (virtual-pointer / virtual-keyboard); `error` is set when `ok=false`. ME-LH-003.
/// </summary>
public sealed record InputResultBody(
    [property: JsonPropertyName("eventType")]  string EventType,
    [property: JsonPropertyName("ok")]         bool Ok,
    [property: JsonPropertyName("backend")]    string Backend,
    [property: JsonPropertyName("error")]      string Error);

// ------------------------- M07 — Session lock/logon (ME-LH-004). -------------------------

public sealed record SessionLockedBody;

/// <summary>
/// Carries no fields, so System.Text.Json writes it as an empty object and any two instances
/// compare equal. The type alone tells unlock apart from lock and logoff, so keep these three as
/// separate records rather than merging them into one body with a flag.
/// </summary>
public sealed record SessionUnlockedBody;

/// <summary>
/// Also empty. A property added here later is skipped by readers built before the change, because
/// System.Text.Json ignores unknown JSON members by default.
/// </summary>
public sealed record SessionLogoffBody;

// ------------------------- M08 — Audio capture (ME-LH-005). -------------------------

/// <summary>Start the audio capture stream. ME-LH-005.</summary>
public sealed record AudioStartBody;

/// <summary>Stop the active capture stream. ME-LH-005.</summary>
public sealed record AudioStopBody;

/// <summary>Format of one PCM frame batch: sample rate and channel count. ME-LH-005.</summary>
public sealed record AudioFrameBody(int SampleRate = 48_000, int Channels = 2);

/// <summary>Reply to AudioStart; `Tool` reports which capture pipeline is active. ME-LH-005.</summary>
public sealed record AudioStartedBody(string? Tool = null);

/// <summary>Acknowledgement of a stop or capture-end event. ME-LH-005.</summary>
public sealed record AudioStoppedBody;

/// <summary>Emitted when the capture driver crashes without an explicit stop. ME-LH-005.</summary>
public sealed record AudioCaptureFailedBody(string Reason);
