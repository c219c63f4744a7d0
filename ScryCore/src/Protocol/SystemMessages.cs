namespace Scry.Core.Protocol;

// The `system` and `bye` messages of the signaling socket and the system-channel events that
// ScryProtocolJsonContext serializes. Key names follow the context's camel-case policy, so
// DisplayID goes out as "displayID" and ActiveDisplayID as "activeDisplayID", as the peers read them.

/// <summary>A relay lifecycle message: <c>{"type":"system","event":"ready"}</c> (<see cref="SignalSystemEvents"/>).</summary>
public sealed record SystemSignalMessage(string Type, string Event);

/// <summary>Ends a session on the signaling socket; the reason is omitted when null.</summary>
public sealed record ByeMessage(string Type, string? Reason);

/// <summary>The common head of every system-channel event; a reader switches on <see cref="Event"/>.</summary>
public sealed record SystemEventEnvelope(string Type, string Event);

/// <summary>One host display as the system channel lists it.</summary>
public sealed record DisplayInfoWire(int Id, string Name, int Width, int Height, bool Primary = false);

/// <summary>The host's displays and the one being streamed (<see cref="SystemEvents.DisplayInventory"/>).</summary>
public sealed record DisplayInventoryEvent(string Type, string Event, IReadOnlyList<DisplayInfoWire> Displays, int? ActiveDisplayID);

/// <summary>The viewer asks to stream another display (<see cref="SystemEvents.DisplaySwitchRequest"/>).</summary>
public sealed record DisplaySwitchRequestEvent(string Type, string Event, int DisplayID);

/// <summary>The host could not switch (<see cref="SystemEvents.DisplaySwitchFailed"/>).</summary>
public sealed record DisplaySwitchFailedEvent(string Type, string Event, int DisplayID, string? Message);

/// <summary>The host could not move the active window (<see cref="SystemEvents.MoveActiveWindowFailed"/>).</summary>
public sealed record MoveActiveWindowFailedEvent(string Type, string Event, string? Message);

/// <summary>Clipboard text the other side copied (<see cref="SystemEvents.ClipboardUpdate"/>).</summary>
public sealed record ClipboardUpdateEvent(string Text);
