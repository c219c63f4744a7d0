/*
 * Declares immutable record messages: events derived from LifecycleEvent carry failures, frame
 * counts and end reasons, while LifecycleEffect subclasses describe actions. Records compare by
 * value, so two messages with equal fields are equal.
 */
namespace Scry.Client;

// --- Events ---------------------------------------------------------------

internal sealed record SetupFailed(int Connection, SessionFailure Failure) : LifecycleEvent;
internal sealed record CreateFailed(int Connection, CreateFailure Failure) : LifecycleEvent;
internal sealed record FirstFrame(int Connection) : LifecycleEvent;
internal sealed record Tick(long Frames) : LifecycleEvent;
internal sealed record UserEnded(string Reason) : LifecycleEvent;

// --- Effects --------------------------------------------------------------

internal abstract record LifecycleEffect;

/// <summary>
/// PreferCodec is nullable, so a Rebuild may carry no codec preference.
/// </summary>
internal sealed record Rebuild(int Connection, bool RelayOnly, string? PreferCodec) : LifecycleEffect;

/// <summary>
/// Teardown has no fields, so every instance equals every other.
/// </summary>
internal sealed record Teardown : LifecycleEffect;
internal sealed record RequestKeyframe(string Reason) : LifecycleEffect;
internal sealed record SwitchCodec(string Codec, string Reason) : LifecycleEffect;
internal sealed record ShowPill(string Text) : LifecycleEffect;
internal sealed record ShowFailure(SessionFailure Failure) : LifecycleEffect;
/// <summary>
/// Props values may be null.
/// </summary>
internal sealed record Track(string Name, IReadOnlyDictionary<string, object?> Props) : LifecycleEffect;
