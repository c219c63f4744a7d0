using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Linq;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared;
using SIPSorcery.Net;

namespace Scry.Client;

/// <summary>
/// Chooses the ICE servers a connection offers.
///
/// In Plane Mode the supplier's Plane Mode list is asked for first. It is used
/// when it has a relay this computer can use, or when one of its TLS relays can be
/// carried through a local tunnel. Otherwise the standard list is used, and when
/// that cannot be fetched either, a public STUN server. Whatever list is used, its
/// credentials are passed on unchanged.
/// </summary>
public static class PlaneModeIce
{
    // STUN only. A connection over it is NoRoute.
    public const string PublicFallbackServer = "stun:stun.l.google.com:19302";

    /// <summary>Everything one fetch of the supplier's list resolves into.</summary>
    /// <param name="Servers">The credentials to offer as ICE servers, never empty.</param>
    /// <param name="Route">Why that is the list it is, for the client's own view of it.</param>
    /// <param name="Tunnel">The local tunnel to a TLS relay, or null when none is used.</param>
    public sealed record Resolution(
        List<RTCIceServer> Servers,
        NetworkRoute Route,
        IRelayTunnel? Tunnel = null) : IDisposable
    {
        public void Dispose() => Tunnel?.Dispose();
    }

    /// <summary>
    /// Fetches the supplier's list and resolves it to what the connection should
    /// offer. A Plane-Mode choice asks for the Plane Mode list first and falls back
    /// to the standard list when that has nothing this computer can reach; no
    /// choice asks for the standard list only. When neither list can be had, the
    /// public STUN server is used.
    /// </summary>
    public static async Task<Resolution> ResolveAsync(
        bool planeMode,
        Func<bool, bool, Task<List<RTCIceServer>>> fetch,
        Action<string>? log = null,
        Func<string, int, Task<IRelayTunnel?>>? openTunnel = null)
    {
        if (planeMode)
        {
            var planeList = await TryFetchAsync(true, fetch, log).ConfigureAwait(false);
            // An empty or failed Plane Mode list drops straight to the standard list without
            // trying a tunnel.
            if (planeList is { Count: > 0 })
            {
                // A directly usable relay wins over tunneling, so no local tunnel is opened when
                // one is not needed.
                if (HasUsableRelay(planeList))
                {
                    return new Resolution(planeList, NetworkRoute.TlsRelay);
                }
                var tunneled = await TryTunnelAsync(
                        planeList,
                        openTunnel ?? (async (host, port) => await TlsRelayTunnel.OpenAsync(host, port, log).ConfigureAwait(false)),
                        log)
                    .ConfigureAwait(false);
                if (tunneled is not null) return tunneled;
                log?.Invoke("Plane Mode list has no server this computer can relay through; using the standard list.");
            }
        }
        var otherList = await TryFetchAsync(false, fetch, log).ConfigureAwait(false);
        if (otherList is { Count: > 0 })
        {
            // The same standard list is labeled Fallback under Plane Mode and UdpRelay otherwise,
            // so the route records that Plane Mode fell through.
            return new Resolution(otherList, planeMode ? NetworkRoute.Fallback : NetworkRoute.UdpRelay);
        }
        // Last resort: a single STUN-only entry, so the server list handed on is never empty.
        return new Resolution(
            new List<RTCIceServer> { new() { urls = PublicFallbackServer } },
            NetworkRoute.NoRoute);
    }

    /// <summary>
    /// One fetch of one list, returning null when it cannot answer so the caller can
    /// try the other list before resorting to STUN. A 401 is retried once with a
    /// refreshed sign-in.
    ///
    /// Cancellation is never swallowed: it is this attempt's own teardown and the
    /// caller is already gated on it.
    /// </summary>
    private static async Task<List<RTCIceServer>?> TryFetchAsync(
        bool planeModeList,
        Func<bool, bool, Task<List<RTCIceServer>>> fetch,
        Action<string>? log)
    {
        var expiredAuth = false;
        try
        {
            return await fetch(planeModeList, false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch, which would otherwise turn cancellation into a
            // null list and a fallback.
            throw;
        }
        catch (RelayStatusException ex) when (ex.Status == 401)
        {
            // Only the first 401 leads to a refresh; a second failure of any kind, a 401 included,
            // ends in null.
            expiredAuth = true;
        }
        catch (Exception ex)
        {
            log?.Invoke(
                $"Connection server list ({(planeModeList ? "Plane Mode" : "standard")}) failed: {Describe(ex)}.");
            return null;
        }

        if (expiredAuth)
        {
            log?.Invoke("Connection server list refused the sign-in (401); refreshing it once.");
            try
            {
                return await fetch(planeModeList, true).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Connection server list failed after the sign-in refresh: {Describe(ex)}.");
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether a list holds a relay the sipsorcery stack will use.
    /// </summary>
    public static bool HasUsableRelay(IEnumerable<RTCIceServer> servers) =>
        servers.Any(s => IceServerFilter.IsSipsorceryRelay(s.urls));

    /// <summary>
    /// Opens a loopback tunnel to the first <c>turns:</c> relay in the list and hands
    /// sipsorcery a <c>turn:</c> URI pointed at it, keeping the credentials the list
    /// gave unchanged.
    /// </summary>
    private static async Task<Resolution?> TryTunnelAsync(
        List<RTCIceServer> planeList,
        Func<string, int, Task<IRelayTunnel?>> openTunnel,
        Action<string>? log)
    {
        foreach (var server in planeList)
        {
            var tlsRelay = (server.urls ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(u => TlsRelayTunnel.TryParseTlsRelay(u, out _, out _));
            // Only the first server with a parseable TLS relay URL is tunneled; any tunnel failure
            // returns null rather than trying the next server.
            if (tlsRelay is null || !TlsRelayTunnel.TryParseTlsRelay(tlsRelay, out var host, out var port)) continue;

            IRelayTunnel? tunnel;
            try
            {
                tunnel = await openTunnel(host, port).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Plane Mode: could not open the secure relay tunnel ({ex.GetType().Name}).");
                return null;
            }
            if (tunnel is null)
            {
                log?.Invoke($"Plane Mode: the TLS relay {host}:{port} could not be reached.");
                return null;
            }
            log?.Invoke($"Plane Mode: the TLS relay {host}:{port} is carried through a local tunnel.");
            var tunneled = new RTCIceServer
            {
                urls = tunnel.LocalTurnUrl,
                username = server.username,
                credential = server.credential,
                credentialType = server.credentialType
            };
            // The Resolution owns the tunnel, so disposing it closes the tunnel; the original TLS
            // entry is left out of the list.
            return new Resolution(new List<RTCIceServer> { tunneled }, NetworkRoute.TlsRelay, tunnel);
        }
        return null;
    }

    private static string Describe(Exception ex) =>
        ex is RelayStatusException rse ? $"status {rse.Status}" : ex.GetType().Name;
}
