/*
 * Helpers for self-update and relay devices. Channel strings map to an enum that falls back to
 * stable. Feed strings are checked for unfilled template markers. Version strings are reduced to
 * System.Version so they can be compared. A cached device counts as usable only when it has both
 * an id and a token, and the null cache loads nothing and ignores saves and clears.
 */
#pragma warning disable
namespace Scry.Core.SelfUpdate {
    public sealed record AvailableUpdate(string TargetVersion, object Handle = null);

    public static class UpdateChannels {
        public const string StableSlug = "stable";
        public const string BetaSlug = "beta";
        public static UpdateChannel Normalize(string value) {
            // Any value other than "beta" after trimming, in any case, maps to Stable, including
            // null or empty: " Beta " gives Beta, while "nightly" gives Stable.
            if (!string.Equals(value?.Trim(), BetaSlug, System.StringComparison.OrdinalIgnoreCase))
                return UpdateChannel.Stable;
            return UpdateChannel.Beta;
        }
        public static string ToSlug(UpdateChannel channel) => channel switch {
            UpdateChannel.Beta => BetaSlug,
            _ => StableSlug,
        };
    }

    public static class UpdateFeedUrls {
        /// <summary>
        /// A feed that is null, blank, or contains REPLACE_ or YOUR_ in any case counts as unset.
        /// </summary>
        public static bool IsPlaceholder(string feed) => string.IsNullOrWhiteSpace(feed) || feed.Contains("REPLACE_", System.StringComparison.OrdinalIgnoreCase) || feed.Contains("YOUR_", System.StringComparison.OrdinalIgnoreCase);
    }

    public static class UpdateVersion {
        private static readonly System.Version Zero = new System.Version(0, 0, 0);
        public static System.Version Parse(string raw) {
            if (string.IsNullOrWhiteSpace(raw))
                return Zero;
            // Drops a leading v or V and anything after the first dash, so "v1.2.3-beta" parses as
            // 1.2.3. Unparsable text such as a single number "1" becomes 0.0.0.
            var trimmed = raw.Trim().TrimStart('v', 'V');
            var dash = trimmed.IndexOf('-');
            if (dash >= 0)
                trimmed = trimmed.Substring(0, dash);
            return System.Version.TryParse(trimmed, out var value) ? value : Zero;
        }
        public static int Compare(string left, string right) => Parse(left).CompareTo(Parse(right));
        /// <summary>
        /// An unparsable candidate compares as 0.0.0, so it is not newer than a current version of
        /// 0.0.0 or higher.
        /// </summary>
        public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;
    }
}
namespace Scry.Core.Relay {
    public sealed class CachedDevice {
        public string OwnerUid { get; set; }
        public string OwnerEmail { get; set; }
        /// <summary>
        /// The owner fields are not checked; only the id and the token need non-blank text.
        /// </summary>
        public bool IsUsable => !string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(RegistrationToken);
        public string DeviceId { get; set; } = string.Empty;
        public string RegistrationToken { get; set; } = string.Empty;
    }

    public sealed class NullRelayDeviceCache : IRelayDeviceCache {
        /// <summary>
        /// Returns null on each call, so callers always find no cached device.
        /// </summary>
        public CachedDevice TryLoad() => null;
        public void Save(CachedDevice device) {
        }
        public void Clear() {
        }
        public static readonly NullRelayDeviceCache Instance = new NullRelayDeviceCache();
    }
}
