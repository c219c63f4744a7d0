using System.Text.Json.Serialization;

namespace Scry.Core.Protocol;

/// <summary>
/// Client info response containing the authenticated user's email.
/// Mac sends this to Windows to confirm account linking before RevenueCat logIn.
/// </summary>
public sealed record ClientInfoResponseEvent(
    [property: JsonPropertyName("email")] string Email
);
