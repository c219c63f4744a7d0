using Microsoft.Extensions.Logging;
using ScryLinuxHost.Services;
using ScryLinuxHost.Utilities;
using Scry.Core.Relay;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// Composition root for the host service.
///
/// <para>Owns the device, analytics, account and entitlement services
/// plus the <see cref="RelayClient"/>. The factory wires them together
/// <em>exactly</em> once; the worker constructs a single instance and
/// passes it down via DI.</para>
///
/// <para>Why a composition root rather than DI by resolver: several
/// services have non-trivial wiring relationships (the entitlement
/// service takes the analytics service; the account service is created
/// asynchronously). Composing them in one async factory means the
/// ordering is explicit and readable.</para>
/// </summary>
public sealed class HostServiceContext : IAsyncDisposable
{
    /// <summary>Runtime config.</summary>
    public RuntimeConfig Config { get; }

    /// <summary>Device identity service.</summary>
    public HostDeviceService Device { get; }

    /// <summary>Analytics emitter.</summary>
    public AnalyticsService Analytics { get; }

    /// <summary>Account service.</summary>
    public BravelyAccountService Account { get; }

    /// <summary>Pro/free entitlement gate.</summary>
    public EntitlementService Entitlement { get; }

    /// <summary>Relay client.</summary>
    public RelayClient Relay { get; }

    private readonly ILogger _log;
    private readonly object _ownerGate = new();
    private string? _appliedOwnerUid;

    private HostServiceContext(
        ILogger log,
        RuntimeConfig config,
        HostDeviceService device,
        AnalyticsService analytics,
        BravelyAccountService account,
        EntitlementService entitlement,
        RelayClient relay)
    {
        _log = log;
        Config = config;
        Device = device;
        Analytics = analytics;
        Account = account;
        Entitlement = entitlement;
        Relay = relay;
    }

    /// <summary>
    /// Build the context in dependency order.
    /// </summary>
    public static async Task<HostServiceContext> CreateAsync(ILogger log, CancellationToken ct = default)
    {
        var config = ConfigLoader.Load();
        var device = new HostDeviceService(config);

        // Construct analytics first — EntitlementService needs it.
        var analytics = new AnalyticsService(config, device);

        // The account service is created with the device id, so device identity must exist before
        // this step.
        var account = await BravelyAccountService.CreateAsync(device.DeviceId, ct).ConfigureAwait(false);

        // Entitlement service: owner uid re-aliasing happens later,
        // in ApplyOwnerIdentity.
        var entitlement = new EntitlementService(analytics);

        // Relay client with the default handler and hub URL.
        var relay = new RelayClient(config.RelayBaseUrl);

        var ctx = new HostServiceContext(log, config, device, analytics, account, entitlement, relay);

        // Background refresh on a 6h interval.
        entitlement.StartBackgroundRefresh(TimeSpan.FromHours(6));

        return ctx;
    }

    /// <summary>
    /// Re-alias entitlement + analytics state to the user's owner
    /// uid. Only <c>ba_</c>-prefixed uids are applied, and each uid
    /// only once; analytics gets it as its account id.
    /// </summary>
    public void ApplyOwnerIdentity(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return;
        // Ordinal comparison, so case matters; any uid without this prefix is ignored and leaves
        // the earlier owner in place.
        if (!ownerUid.StartsWith("ba_", StringComparison.Ordinal)) return;

        // The check and the store happen under one lock so two concurrent calls with the same uid
        // cannot both start a retry loop.
        lock (_ownerGate)
        {
            // Repeat calls with the same uid are ignored; a different ba_ uid replaces the stored
            // one and starts a new retry loop.
            if (string.Equals(_appliedOwnerUid, ownerUid, StringComparison.Ordinal)) return;
            _appliedOwnerUid = ownerUid;
        }

        Analytics.AccountId = ownerUid;
        _log.LogInformation("entitlement: aliasing gate signal to owner {Owner} (RC ba_id-keyed; identity feed = device-cred seam)", Mask(ownerUid));

        // Fire-and-forget log-in + refresh, retried with backoff.
        _ = Task.Run(async () =>
        {
            const int MaxAttempts = 6;
            int attempt = 0;
            while (attempt < MaxAttempts)
            {
                try
                {
                    await Entitlement.LogInAsync(ownerUid).ConfigureAwait(false);
                    await Entitlement.RefreshAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed log-in or refresh does not end the loop; the stop condition below
                    // is still checked, so a failure after a resolved state can still stop it.
                    _log.LogWarning(ex, "entitlement: owner re-alias attempt {Attempt} failed; retrying", attempt + 1);
                }
                // Stop once the plan reads as paid, or once the entitlement service reports this
                // owner as its current user with a resolved result; a free owner still ends the
                // loop once resolved, so the loop does not run all six attempts.
                if (Entitlement.IsPro || (string.Equals(Entitlement.CurrentAppUserId, ownerUid, StringComparison.Ordinal) && Entitlement.EntitlementResolved))
                    break;
                if (attempt < MaxAttempts - 1)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * (attempt + 1)))).ConfigureAwait(false);
                attempt++;
            }
        });
    }

    /// <summary>
    /// Tear down the entitlement and account services.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Each teardown is wrapped separately so a failure in the entitlement service still lets
        // the account service be disposed.
        try { Entitlement.Dispose(); } catch { /* swallow */ }
        try { await Account.DisposeAsync().ConfigureAwait(false); } catch { /* swallow */ }
    }

    /// <summary>
    /// Keeps at most the first six characters; uids of six or fewer characters are fully hidden as
    /// "ba_***".
    /// </summary>
    private static string Mask(string uid) =>
        uid.Length > 6 ? uid[..6] + "***" : "ba_***";
}
