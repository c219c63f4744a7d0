namespace Scry.Client;

/// <summary>
/// The Host's answer to <c>StreamSettings/1</c>, as the Client reads it: whether it applied and
/// the values it would actually run at, plus the human-readable notes behind anything it declined.
///
/// Every "would actually run at" value is nullable: a Host that answered without the field
/// means that setting is not confirmed, and the panel must then show the last
/// *confirmed* value rather than guessing the backend promised what was asked.
/// </summary>
public sealed record StreamSettingsAck(
    bool Accepted,
    IReadOnlyList<string> Notes,
    int? MaxDimension,
    int? Fps,
    int? MaxBitrateBps,
    string? H264Level,
    bool? ShowCursor);
