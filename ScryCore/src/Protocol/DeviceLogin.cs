using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Device login — body for <c>action: 'start'</c>. Identifies the calling
/// device by platform, display name and device id.
/// </summary>
public sealed record DeviceLoginStartRequest(
    [property: JsonPropertyName("platform")]
    string Platform,

    [property: JsonPropertyName("name")]
    string Name,

    [property: JsonPropertyName("deviceId")]
    string DeviceId);

/// <summary>
/// Response from an action: 'start'. Carries the device code used for
/// polling, the user code to display, the verification URLs, the expiry
/// and the polling interval.
/// </summary>
public sealed record DeviceLoginStartResponse(
    [property: JsonPropertyName("deviceCode")]
    string DeviceCode,

    [property: JsonPropertyName("userCode")]
    string UserCode,

    [property: JsonPropertyName("verificationUri")]
    string VerificationUri,

    [property: JsonPropertyName("verificationUriComplete")]
    string VerificationUriComplete,

    [property: JsonPropertyName("expiresAt")]
    long ExpiresAt,

    [property: JsonPropertyName("interval")]
    int Interval);

/// <summary>Device login — body for <c>action: 'poll'</c>.</summary>
public sealed record DeviceLoginPollRequest(
    [property: JsonPropertyName("deviceCode")]
    string DeviceCode);

/// <summary>
/// Response from an action: 'poll'. <see cref="Status"/> tells the outcome;
/// the remaining fields are only present once the login was approved.
/// </summary>
public sealed record DeviceLoginStatusResponse(
    [property: JsonPropertyName("status")]
    string Status,

    [property: JsonPropertyName("deviceId")]
    string? DeviceId = null,

    [property: JsonPropertyName("registrationToken")]
    string? RegistrationToken = null,

    [property: JsonPropertyName("ownerUid")]
    string? OwnerUid = null,

    [property: JsonPropertyName("ownerEmail")]
    string? OwnerEmail = null,

    [property: JsonPropertyName("expiresAt")]
    long? ExpiresAt = null);
