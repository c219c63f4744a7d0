using BravelyAccount;
using BravelyAccount.Onboarding;

namespace Scry.Onboarding;

/// <summary>
/// The pure decisions of the first successful connection moment, pulled out of the host so
/// they can be tested answer for answer.
///
/// The ceremony is an end cap on a completed job that plays once. A user who is already a
/// paying subscriber at the moment the connection succeeds never sees it, while everyone
/// else does.
/// </summary>
public static class ScryFirstConnectionRules
{
    /// <summary>Versioned, because the same flag name already exists in a format this method cannot read.</summary>
    public const string DeliveredPrefix = "v2:";

    /// <summary>
    /// The members are listed in the order DecideOnConnected checks them: None first, then
    /// SkipEntitled before Defer.
    /// </summary>
    public enum ConnectedAction
    {
        /// <summary>The moment already happened; nothing to do.</summary>
        None,

        /// <summary>The user is already a subscriber — nothing to sell them, and marking it
        /// delivered is left to the caller.</summary>
        SkipEntitled,

        /// <summary>A user known not to be covered the moment the connection landed — show it.</summary>
        RunCelebration,

        /// <summary>The entitlement has not been read yet (offline, or the status check
        /// has not landed). Wait for it rather than guessing — a slow check can report a
        /// paid user as not entitled.</summary>
        Defer,
    }

    /// <summary>Whether the frame count has moved PAST the snapshot taken when the connect
    /// document was injected — "this device appeared WHILE the screen was up". A count of
    /// zero is not arrival.</summary>
    public static bool FramesProveConnection(long framesAtStart, long framesNow)
        => framesNow > framesAtStart && framesNow > 0;

    /// <summary>Trims and lowercases an account id so ids handed around in different casings
    /// still match; a blank id is null.</summary>
    public static string? NormalizeAccountId(string? baId)
        => string.IsNullOrWhiteSpace(baId) ? null : baId.Trim().ToLowerInvariant();

    /// <summary>
    /// Only values carrying the current prefix count as delivered; a value in any other format
    /// reads as not delivered, and so does null.
    /// </summary>
    public static bool IsDelivered(string? storedValue)
        => storedValue is not null && storedValue.StartsWith(DeliveredPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Round-trip "o" format, so for example 2000-01-02 03:04:05 UTC stores as
    /// "v2:2000-01-02T03:04:05.0000000Z".
    /// </summary>
    public static string DeliveredValue(DateTime utcNow) => DeliveredPrefix + utcNow.ToString("o");

    /// <summary>OnboardingCompleted fires when the step rail runs out, which is not
    /// the same as reaching the connect step. Gate the connect document only once access
    /// is resolved, the run has completed, and the router does not send the user straight
    /// to the content — an entitled user gets no connect gate. Unresolved access defers.</summary>
    public static bool ShouldGateConnect(AccessState access, bool accessResolved, bool hasCompleted)
    {
        // Unresolved access never gates, whatever hasCompleted says; the caller asks again once
        // access resolves.
        if (!accessResolved) return false;
        return MoneySurfaceRouter.For(access) != MoneySurface.Content && hasCompleted;
    }

    /// <summary>The resolution for "a connection has now appeared". `alreadyCompleted`
    /// covers the rash of frames that can follow one real connection; once the moment has
    /// run there is nothing more to do — that is what makes the ceremony fire once and
    /// only once.</summary>
    public static ConnectedAction DecideOnConnected(bool alreadyCompleted, bool accessResolved, AccessState access)
    {
        if (alreadyCompleted) return ConnectedAction.None;
        // Being covered is checked before resolution, so a subscriber is skipped even when access
        // is still unresolved; only uncovered users can defer.
        if (IsCovered(access)) return ConnectedAction.SkipEntitled;
        if (!accessResolved) return ConnectedAction.Defer;
        return ConnectedAction.RunCelebration;
    }

    /// <summary>Covered is read off the enum, not by matching name strings — a renamed
    /// value would otherwise silently stop celebrating for subscribers.</summary>
    private static bool IsCovered(AccessState access)
        => access.Kind is AccessStateKind.SubscribedReachable or AccessStateKind.Grandfathered;
}
