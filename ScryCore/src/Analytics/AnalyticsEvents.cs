/*
 * Event-name constants for AnalyticsClient, stored without the prefix. NormalizeEventName adds
 * Prefix before sending to PostHog, and names beginning with "$" pass through untouched. Mirrored
 * picks which logical names are also posted to the app-events URL.
 */
using System;
using System.Collections.Generic;
namespace Scry.Core.Analytics
{
    public static class AnalyticsEvents
    {
        /// <summary>
        /// Detected case-insensitively and stripped by its length, so changing it renames every
        /// PostHog event except the "$" ones.
        /// </summary>
        public const string Prefix = "scry_";
        /// <summary>
        /// The leading "$" keeps this name from being prefixed or stripped; the client sends it
        /// only from DispatchIdentify.
        /// </summary>
        public const string Identify = "$identify";
        public const string AppRelaunched = "app_relaunched";
        public const string SessionStarted = "session_started";
        public const string SessionEnded = "session_ended";
        public const string SessionFailed = "session_failed";
        public const string SessionRejected = "session_rejected";
        public const string SessionClientIdentified = "session_client_identified";
        public const string HostAdvertisingStarted = "host_advertising_started";
        public const string HostAdvertisingFailed = "host_advertising_failed";
        public const string OnboardingStarted = "onboarding_started";
        public const string OnboardingPageViewed = "onboarding_page_viewed";
        public const string OnboardingCompleted = "onboarding_completed";
        public const string ContinueWithFree = "continue_with_free";
        public const string AuthStarted = "auth_started";
        public const string AuthCompleted = "auth_completed";
        public const string AuthFailed = "auth_failed";
        public const string TrialStarted = "trial_started";
        public const string TrialBlocked = "trial_blocked";
        public const string PaywallViewed = "paywall_viewed";
        public const string PaywallDismissed = "paywall_dismissed";
        public const string CheckoutStarted = "checkout_started";
        public const string CheckoutCompleted = "checkout_completed";
        public const string CheckoutFailed = "checkout_failed";
        public const string CheckoutActivationDelayed = "checkout_activation_delayed";
        public const string CheckoutActivationFailed = "checkout_activation_failed";
        public const string SubscriptionActivated = "subscription_activated";
        public const string PurchaseCompleted = "purchase_completed";
        public const string RestoreStarted = "restore_started";
        public const string RestoreCompleted = "restore_completed";
        public const string RestoreFailed = "restore_failed";
        public const string EntitlementRefreshed = "entitlement_refreshed";
        public const string EntitlementActive = "entitlement_active";
        public const string EntitlementFailed = "entitlement_failed";
        public const string OfflineEntitlementServed = "offline_entitlement_served";
        public const string UpdateInstalled = "update_installed";
        public const string SettingsViewed = "settings_viewed";
        public const string StreamQualityChanged = "stream_quality_changed";
        /// <summary>
        /// An ordinal, case-sensitive set of unprefixed names that QueueAppEvent checks after
        /// stripping the prefix. The session, host-advertising and stream-quality events, and
        /// Identify, are absent, so they go to PostHog only. Adding a name here starts mirroring it
        /// whenever AppEventsUrl is set.
        /// </summary>
        public static readonly IReadOnlySet<string> Mirrored = new HashSet<string>(StringComparer.Ordinal)
        {
            AppRelaunched,
            OnboardingStarted,
            OnboardingPageViewed,
            OnboardingCompleted,
            ContinueWithFree,
            AuthStarted,
            AuthCompleted,
            AuthFailed,
            EntitlementRefreshed,
            EntitlementActive,
            EntitlementFailed,
            TrialStarted,
            TrialBlocked,
            PaywallViewed,
            PaywallDismissed,
            CheckoutStarted,
            CheckoutCompleted,
            CheckoutFailed,
            CheckoutActivationDelayed,
            CheckoutActivationFailed,
            SubscriptionActivated,
            PurchaseCompleted,
            RestoreStarted,
            RestoreCompleted,
            RestoreFailed,
            OfflineEntitlementServed,
            UpdateInstalled,
            SettingsViewed,
        };
    }
}
