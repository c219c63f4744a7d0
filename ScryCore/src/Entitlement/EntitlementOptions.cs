using System;

namespace Scry.Core.Entitlement;

/// <summary>
/// Per-app rules for <see cref="IEntitlementService"/>. "Did the user
/// pay?" becomes "does this account have the matching product?"
/// </summary>
/// <param name="AppSlug">The product family. Required.</param>
/// <param name="ProEntitlement">The entitlement ID within the app that
/// represents "pro" / premium access. For Scry: 'scry_pro'.</param>
/// <param name="BundleEntitlement">The cross-product bundle
/// entitlement — e.g. 'bravely_premium' grants every product at once.
/// Pass null to match the pro entitlement only.</param>
/// <param name="RevenueCatPublicKey">Inline RevenueCat public SDK key.
/// Pass empty to disable the native RevenueCat path entirely.</param>
/// <param name="OfflineGrace">Time since last successful refresh within
/// which cached entitlement state is still trusted. Default 72 hours.</param>
public sealed record EntitlementOptions(
    string AppSlug,
    string ProEntitlement,
    string? BundleEntitlement,
    string RevenueCatPublicKey,
    TimeSpan OfflineGrace)
{
    /// <summary>In-process refresh cadence. Default 12 hours.</summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromHours(12);

    /// <summary>Sensible Scry defaults for AppSlug = "scry",
    /// ProEntitlement = "scry_pro", BundleEntitlement = "bravely_premium".</summary>
    public static EntitlementOptions ForScry(TimeSpan? offlineGrace = null)
    {
        // Scry's RevenueCat public SDK key, centralised here so every
        // platform reads the same source.
        const string scryRevenueCatKey = "<revenuecat-public-key>";

        // When no grace period is passed, cached entitlement state is trusted for 72 hours after
        // the last successful refresh. An explicit value, including TimeSpan.Zero, is kept as
        // given because only null falls back. RefreshInterval is not set here, so it stays at its
        // 12 hour default. Those numbers mean about six scheduled refreshes fit inside one grace
        // window before cached state stops being trusted. Key matching in IsProEntitlement ignores
        // case, so "SCRY_PRO" also grants premium. Null, empty or whitespace keys never grant it.
        return new EntitlementOptions(
            AppSlug: "scry",
            ProEntitlement: "scry_pro",
            BundleEntitlement: "bravely_premium",
            RevenueCatPublicKey: scryRevenueCatKey,
            OfflineGrace: offlineGrace ?? TimeSpan.FromHours(72));
    }

    /// <summary>True if the given entitlement lookup_key matches either the
    /// app's pro entitlement or (when bundling is on) the bundle entitlement.</summary>
    public bool IsProEntitlement(string? lookupKey)
        => !string.IsNullOrWhiteSpace(lookupKey)
           && (string.Equals(lookupKey, ProEntitlement, StringComparison.OrdinalIgnoreCase)
               || (BundleEntitlement is not null
                   && string.Equals(lookupKey, BundleEntitlement, StringComparison.OrdinalIgnoreCase)));
}
