/*
 * Defines immutable JSON bodies for IPC control messages; each property's wire name is pinned by
 * JsonPropertyName, so the camelCase keys stay fixed whatever the C# names or serializer naming
 * policy.
 */
using System.Text.Json.Serialization;

namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// The first five fields have no defaults and must be passed when constructing; the trailing
/// optional ones default to null or false, and System.Text.Json uses those defaults when their keys
/// are missing from incoming JSON.
/// </summary>
public sealed record HostStatusBody(
    [property: JsonPropertyName("advertising")] bool Advertising,
    [property: JsonPropertyName("registered")] bool Registered,
    [property: JsonPropertyName("activeSessionId")] string ActiveSessionId,
    [property: JsonPropertyName("posture")] string Posture,
    [property: JsonPropertyName("statusLabel")] string StatusLabel,
    [property: JsonPropertyName("connectedClientEmail")] string? ConnectedClientEmail = null,
    [property: JsonPropertyName("presenceMessage")] string? PresenceMessage = null,
    [property: JsonPropertyName("serviceVersion")] string? ServiceVersion = null,
    [property: JsonPropertyName("rejectedDeviceId")] string? RejectedDeviceId = null,
    [property: JsonPropertyName("viewerConnected")] bool ViewerConnected = false,
    [property: JsonPropertyName("hostAudio")] string? HostAudio = null,
    // "support" while a support session's guest is connected, "own" for any other viewer, null with no viewer.
    [property: JsonPropertyName("sessionKind")] string? SessionKind = null);

public sealed record SetAdvertisingBody(
    [property: JsonPropertyName("enabled")] bool Enabled);

/// <summary>
/// Unlike the status body, every field here is a required constructor argument with no default.
/// </summary>
public sealed record PushCredentialBody(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("ownerUid")] string OwnerUid,
    [property: JsonPropertyName("ownerEmail")] string OwnerEmail);
