using System.Text.Json;
namespace Scry.Core.Protocol;
/// <summary>
/// `POST /v1/pair/register` body — a mobile client registers itself as a
/// paired device under the authenticated account.
/// </summary>
public sealed record DeviceRegisterRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("deviceId")] string DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("platform")] string Platform,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name);
/// <summary>`POST /v1/pair/register` response — echoes the device id and returns a registration token.</summary>
public sealed record DeviceRegisterResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("deviceId")] string DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("registrationToken")] string RegistrationToken);
/// <summary>
/// ICE server entry.
/// </summary>
public sealed record IceServerDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("urls")] JsonElement Urls,
    [property: System.Text.Json.Serialization.JsonPropertyName("username")] string? Username = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("credential")] string? Credential = null);

/// <summary>
/// `GET /v1/ice` response.
/// </summary>
public sealed record IceResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("iceServers")] IReadOnlyList<IceServerDto> IceServers,
    [property: System.Text.Json.Serialization.JsonPropertyName("ttl")] int? Ttl = null);
