// Stand-in for the maker's account and billing library (access, trial and routing rules), written from this
// project's calls. The stand-in's own reads are unpaid (TrialAvailable when signed in, no trial granted); the rules
// below are plain logic over whatever AccessState they are given.
namespace BravelyAccount
{
    /// <summary>Why an access read is made (it picks cache-or-network on the real service).</summary>
    public enum BravelyEntitlementReadKind
    {
        Current,
        ColdStart,
        BackgroundUiRefresh,
        Forced,
        ReadAccessAfterOpen,
        RestorePurchasesReread,
        SettingsCacheOrRefresh,
        StartNoCardTrialReread,
        ExtendTrialReread,
    }

    /// <summary>The account's no-card trial.</summary>
    public sealed record TrialStatus(DateTimeOffset StartedAt, DateTimeOffset ExpiresAt, int ExtensionsUsed);

    /// <summary>The answer to a no-card trial start.</summary>
    public sealed record TrialGrantResult(bool Granted, string? Reason, TrialStatus? Trial);

    /// <summary>The answer to a trial extension.</summary>
    public sealed record TrialExtensionResult(bool Extended, string? Reason, TrialStatus? Trial);

    /// <summary>The answer to a download-link email request.</summary>
    public enum DownloadEmailResult
    {
        Requested,
        Unavailable,
        Failed,
    }

    /// <summary>Where the app goes once the onboarding experience ends.</summary>
    public enum BravelyLaunchRoute
    {
        /// <summary>On to the app (the content).</summary>
        App,
        /// <summary>Hold until access resolves.</summary>
        Hold,
        /// <summary>The money surface is due first.</summary>
        MoneySurface,
        ContentHandoff = App,
    }

    public static class BravelyLaunchRouter
    {
        public static bool IsHold(BravelyLaunchRoute route) => route == BravelyLaunchRoute.Hold;

        public static BravelyLaunchRoute RouteAfterExperience(global::BravelyAccount.Onboarding.AccessState access)
            => access.Kind == global::BravelyAccount.Onboarding.AccessStateKind.Unresolved ? BravelyLaunchRoute.Hold
                : access.IsCovered ? BravelyLaunchRoute.App
                : BravelyLaunchRoute.MoneySurface;
    }

}

namespace BravelyAccount.Onboarding
{
    using global::BravelyAccount.Offer;

    public enum AccessStateKind
    {
        /// <summary>Not read yet (or the read failed).</summary>
        Unresolved,
        /// <summary>No plan and no trial to start.</summary>
        None,
        TrialAvailable,
        ActiveTrial,
        TrialExpired,
        Entitled,
        Paid,
        Full,
        ActivePlan,
        ActiveDeviceOwner,
        SubscribedReachable,
        Grandfathered,
    }

    /// <summary>What the account may use right now.</summary>
    public sealed record AccessState(AccessStateKind Kind, DateTimeOffset? ExpiresAt = null, bool ExtensionAvailable = false)
    {
        public static AccessState Unknown { get; } = new(AccessStateKind.Unresolved);

        /// <summary>Whether this state covers the app (a plan, a grant or a running trial).</summary>
        public bool IsCovered => Kind is AccessStateKind.ActiveTrial or AccessStateKind.Entitled or AccessStateKind.Paid
            or AccessStateKind.Full or AccessStateKind.ActivePlan or AccessStateKind.ActiveDeviceOwner
            or AccessStateKind.SubscribedReachable or AccessStateKind.Grandfathered;

        /// <summary>Time left until <see cref="ExpiresAt"/> (zero when past or unknown).</summary>
        public TimeSpan Remaining(DateTimeOffset now)
            => ExpiresAt is { } end && end > now ? end - now : TimeSpan.Zero;
    }

    /// <summary>
    /// The money surface due for an access state. <see cref="None"/>, <see cref="App"/> and
    /// <see cref="Content"/> are one value under the names the library's versions used: nothing is
    /// due and the user goes on to the app.
    /// </summary>
    public enum MoneySurface
    {
        None = 0,
        App = None,
        Content = None,
        TrialOptions,
        ExpiryChoice,
        FinalPaywall,
    }

    public static class MoneySurfaceRouter
    {
        public static MoneySurface For(AccessState access) => access.Kind switch
        {
            AccessStateKind.None or AccessStateKind.TrialAvailable => MoneySurface.TrialOptions,
            AccessStateKind.TrialExpired => access.ExtensionAvailable ? MoneySurface.ExpiryChoice : MoneySurface.FinalPaywall,
            _ => MoneySurface.None,
        };

        /// <summary>
        /// Whether the surface skips the trial chooser: the final paywall always does, and the trial
        /// options do when the chooser has no no-card door.
        /// </summary>
        public static bool OpensOffersDirectly(MoneySurface surface, ResolvedOfferScreens screens) => surface switch
        {
            MoneySurface.FinalPaywall => true,
            MoneySurface.TrialOptions => screens.Chooser.Doors.All(d => d.Kind != ResolvedOfferScreens.DoorKind.NoCard),
            _ => false,
        };
    }

    /// <summary>Where the offers were opened from.</summary>
    public enum OffersOrigin
    {
        Launch,
        LaunchGate,
        Corridor,
        ExperienceHandoff,
        Expiry,
        TrialExpiry,
        TrialOptions,
        DirectFromTrialOptions,
        Nudge,
        ChipSheet,
        Settings,
        Updates,
        StayClosed,
        UnactHold,
        InAppLock,
        EntitledWithoutPlan,
    }

    public static class TrialChooserPolicy
    {
        /// <summary>A purchase (or trial door) may start only while nothing else runs.</summary>
        public static bool CanStartPurchase(bool isBusy) => !isBusy;

        /// <summary>The chooser may be left (quit, sign out) only while nothing runs.</summary>
        public static bool CanLeave(bool isBusy) => !isBusy;

        public static bool HasAccount(bool? isSignedIn, string? signedInEmail)
            => isSignedIn ?? !string.IsNullOrWhiteSpace(signedInEmail);

        /// <summary>Try Now shows only while a no-card trial can still be started.</summary>
        public static bool TryNowAvailable(AccessState access) => access.Kind == AccessStateKind.TrialAvailable;
    }

    /// <summary>What the expiry chooser shows around a trial extension.</summary>
    public sealed record TrialExtendPresentation(bool IsBusy, string? ErrorMessage, bool ExtensionAvailable);

    public static class TrialExtendInteraction
    {
        public static TrialExtendPresentation Started() => new(true, null, true);

        public static TrialExtendPresentation Resolve(TrialExtensionResult? result, Exception? failure)
            => failure is not null || result is null
                ? new(false, "We couldn't add those hours just now. Please try again.", true)
                : result.Extended
                    ? new(false, null, false)
                    : new(false, "There are no more hours to add to this trial.", false);
    }
}
