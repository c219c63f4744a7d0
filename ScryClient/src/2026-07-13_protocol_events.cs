/*
 * Immutable event records deriving from LifecycleEvent, one per lifecycle change; every record
 * except NetworkLost and NetworkUsable carries the connection number it concerns.
 */
namespace Scry.Client;

internal sealed record SessionCreated(int Connection, string SessionId) : LifecycleEvent;

internal sealed record CodecNegotiated(int Connection, string Codec) : LifecycleEvent;

/// <summary>
/// As records, these compare by value, so two events with the same connection, relay flag and frame
/// count are equal.
/// </summary>
internal sealed record IceConnected(int Connection, bool Relayed, long Frames) : LifecycleEvent;

internal sealed record IceDropped(int Connection, bool Failed) : LifecycleEvent;

internal sealed record SignalClosed(int Connection) : LifecycleEvent;

internal sealed record HostLeft(int Connection) : LifecycleEvent;

internal sealed record NetworkLost() : LifecycleEvent;

internal sealed record NetworkUsable() : LifecycleEvent;

internal sealed record Displaced(int Connection, string SessionId) : LifecycleEvent;

internal sealed record Replaced(int Connection) : LifecycleEvent;

internal sealed record ByeReceived(int Connection, string Reason) : LifecycleEvent;

internal sealed record SystemError(int Connection, string Code, string Message) : LifecycleEvent;
