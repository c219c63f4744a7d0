using Microsoft.Extensions.Logging;
using Scry.Shared.Ipc;

namespace Scry.Host.Relay;

/// <summary>
/// The signed-in user's account credential as the user's agent hands it over (AgentCredentialOffer):
/// the service registers the device and opens presence with it. Held in memory; the agent offers
/// it again after every restart of either side and whenever it changes.
/// </summary>
public sealed class HostCredentialStore(ILogger<HostCredentialStore>? log = null)
{
    /// <summary>The account the token belongs to (its Bravely Account id) and its e-mail.</summary>
    public sealed record Snapshot(string? AccountHandoffBaId, string? Email, bool HasToken);

    private readonly object _lock = new();
    private AgentCredentialOfferBody? _offer;

    /// <summary>Raised after a new or changed credential arrived.</summary>
    public event Action? CredentialUpdated;

    public Snapshot GetSnapshot()
    {
        lock (_lock) return new Snapshot(_offer?.BaId, _offer?.Email, !string.IsNullOrEmpty(_offer?.IdToken));
    }

    public Task<string?> GetIdTokenAsync()
    {
        lock (_lock) return Task.FromResult(string.IsNullOrEmpty(_offer?.IdToken) ? null : _offer.IdToken);
    }

    public void Accept(AgentCredentialOfferBody offer)
    {
        lock (_lock)
        {
            if (_offer == offer) return;
            _offer = offer;
        }
        log?.LogInformation("Account credential handed over by the agent (baId={BaId})", offer.BaId);
        CredentialUpdated?.Invoke();
    }
}
