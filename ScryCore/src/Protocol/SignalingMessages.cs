/*
 * Two immutable records carry signaling payloads as JSON, with wire field names fixed by the
 * attributes rather than by the property names.
 */
using System;
using System.Text.Json.Serialization;




namespace Scry.Core.Protocol;


public sealed record SdpMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("sdp")] string Sdp);




/// <summary>
/// SdpMLineIndex is a ushort, so a JSON value outside 0 to 65535 fails deserialization.
/// </summary>
public sealed record IceCandidateMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("candidate")] string Candidate,
    [property: JsonPropertyName("sdpMid")] string SdpMid,
    [property: JsonPropertyName("sdpMLineIndex")] ushort SdpMLineIndex);
