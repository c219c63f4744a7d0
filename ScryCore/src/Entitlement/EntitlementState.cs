namespace Scry.Core.Entitlement;

/// <summary>
/// Where the current Pro signal came from (diagnostic/UX only — all paths resolve to the
/// same <see cref="EntitlementState.IsPro"/> gate). <see cref="RevenueCat"/> is the RC-side
/// Pro signal; <see cref="OfflineCache"/> means "loaded from the offline-grace cache rather
/// than a fresh network signal"; <see cref="Identity"/> = the BA-side adapter (AC9).
/// </summary>
public enum EntitlementSource
{
    /// <summary>
    /// Zero value, so default/Empty states report no source.
    /// </summary>
    None = 0,
    Identity = 1,
    RevenueCat = 2,
    OfflineCache = 3,
}

/// <summary>
/// SCRY's resolved entitlement state (FR44, FR8) — the offline-grace/fail-open result
/// <see cref="EntitlementResolver"/> maintains. <see cref="SchemaVersion"/> lets a later
/// persisted shape change migrate/reject rather than misread. <see cref="LastVerified"/> is
/// the UTC anchor the offline grace window is measured from; null until a network resolution
/// has happened. <see cref="ActiveEntitlements"/> is the satisfied-plan lookup-key set from
/// the latest live signal that reported any.
/// Immutable record: every change produces a fresh copy (the <c>with</c> copies
/// <see cref="EntitlementResolver"/> makes), never an in-place mutation.
/// </summary>
public sealed record EntitlementState
{
    /// <summary>The no-info state.</summary>
    public static EntitlementState Empty { get; } = new();

    /// <summary>
    /// Written into each persisted copy so a reader can detect a shape it doesn't understand.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Whether SCRY currently treats this user as <c>Pro</c>.</summary>
    public bool IsPro { get; init; }

    public EntitlementSource Source { get; init; } = EntitlementSource.None;

    /// <summary>The masked <c>ba_…</c> recognized last — informational for the settings panel.</summary>
    public string? BravelyAccountId { get; init; }

    /// <summary>The Pro entitlement's own expiry — <c>null</c> for a Lifetime/no-expiry plan.</summary>
    public DateTimeOffset? Expiry { get; init; }

    /// <summary>
    /// UTC timestamp of the most recent live resolution (RC update or the BA-side adapter
    /// landing). <c>null</c> until one has happened — the offline grace window can never
    /// begin without a prior anchor.
    /// </summary>
    public DateTimeOffset? LastVerified { get; init; }

    /// <summary>
    /// The satisfied-plan set (never null, possibly empty — see the type remarks).
    /// </summary>
    public IReadOnlyList<string> ActiveEntitlements { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether a fallback Pro state is still within <paramref name="grace"/> of
    /// <paramref name="now"/> (allow offline use while still requiring a successful
    /// validation within the grace window — FR44 case 2). False when not Pro, when there is
    /// no anchor, the anchor is in the future, or the window has lapsed.
    /// </summary>
    public bool IsWithinOfflineGrace(TimeSpan grace, DateTimeOffset now)
    {
        // A non-Pro or never-verified state never gets grace, so a fresh install starts free
        // offline.
        if (!IsPro || LastVerified is not DateTimeOffset verified)
        {
            return false;
        }

        var elapsed = now - verified;
        // Both bounds inclusive; a negative elapsed (anchor after now, e.g. clock moved back)
        // fails. Example: verified 10:00, grace 72h, now +72h exactly → true, one tick later →
        // false.
        return elapsed >= TimeSpan.Zero && elapsed <= grace;
    }
}
