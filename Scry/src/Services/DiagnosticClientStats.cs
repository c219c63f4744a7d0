/*
 * Immutable snapshot of a client's decode counters, connection states and last error.
 */
namespace Scry.Services;

public sealed record DiagnosticClientStats(string? SessionId, string? Codec, long FramesDecoded, long FramesDropped, long InboundVideoRtpPacketsReceived, string IceState, string ConnectionState, string? LastError);
