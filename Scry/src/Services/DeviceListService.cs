using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scry.Shell;
using Scry.Shared.Logging;

namespace Scry.Services
{
    /// <summary>
    /// Device list data service: fetches the signed-in user's account devices from the relay and
    /// transforms the wire data into service models. Device presence is the relay's live
    /// host-connection state, projected to online/offline at list time (network.md Account / Devices).
    /// </summary>
    public class DeviceListService
    {
        /// <summary>
        /// Each service instance owns its own relay client, which is reused for list, remove and
        /// rename.
        /// </summary>
        private readonly ClientRelayClient _relay = new();

        public async Task<DeviceList> FetchAsync(string idToken)
        {
            // Never call the relay without a credential: a missing token would surface as a
            // misleading network error rather than "no session".
            if (string.IsNullOrEmpty(idToken))
                return new() { ErrorMessage = "Sign in again to see your computers.", NoSession = true };
            try
            {
                // Any exception from this call, the mapping below or the presence check falls into
                // the catch, which reports a failure and leaves ErrorMessage set.
                var listing = await _relay.ListDevicesWithOrderAsync(idToken);
                // Presence is the ONLY place the relay-side liveness judgment (DevicePresence,
                // 5-day window) is projected into a device's online state: the wire no longer
                // carries a pre-computed label, so no DTO can hand a client a stale judgment.
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var devices = new List<ScryDevice>();
                foreach (var d in listing.Devices)
                {
                    devices.Add(new ScryDevice
                    {
                        DeviceId = d.DeviceId,
                        DeviceName = string.IsNullOrEmpty(d.Name) ? d.DeviceId : d.Name,
                        Label = string.IsNullOrWhiteSpace(d.Label) ? null : d.Label.Trim(),
                        Platform = d.Platform,
                        IsOnline = DevicePresence.IsOnline(d.Status, d.LastSeenAt, nowMs),
                        LastSeen = d.LastSeenAt?.ToString(),
                    });
                }
                // SharedWithMe stays empty: device-to-device sharing doesn't exist. Order carries
                // the relay's saved arrangement (null when unset) so the device tiles can show it.
                return new() { Mine = devices, SharedWithMe = new(), Order = listing.Order };
            }
            catch (Exception ex)
            {
                // A failure must not be reported as an empty list. Doing so would make
                // IsConfirmedEmpty true and show the pairing onboarding to an account that does
                // have computers.
                DiagnosticLogBuffer.Shared.Warn("DeviceListService", "FetchAsync: relay ListDevicesAsync threw; reporting a fetch failure (NOT an empty account)", ex);
                // Setting ErrorMessage is what keeps IsConfirmedEmpty false on this path.
                return new() { ErrorMessage = "Couldn't reach Scry just now. Check your connection and try again." };
            }
        }

        /// <summary>Removes a paired device from the signed-in account (owner only on the wire).</summary>
        public Task RemoveAsync(string deviceId, string idToken)
            => _relay.DeleteDeviceAsync(deviceId, idToken);

        /// <summary>Renames a paired device's personal label for this account (owner only); a blank label clears it back to the device's own name.</summary>
        public Task RenameAsync(string deviceId, string label, string idToken)
            => _relay.RenameDeviceAsync(deviceId, label, idToken);
    }

    /// <summary>
    /// Both lists start non-null, so a failed or no-session result can be read without null checks.
    /// </summary>
    public class DeviceList
    {
        public List<ScryDevice> Mine { get; set; } = new();
        public List<ScryDevice> SharedWithMe { get; set; } = new();

        /// <summary>Account arrangement from the relay (network.md PUT /api/account/order): the device ids to show first, in order. Null when the signed-in account has no stored arrangement.</summary>
        public List<string>? Order { get; set; }

        /// <summary>
        /// Null means the fetch succeeded; both the no-session and the failure paths set it.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// True when the fetch failed because there is no signed-in session to call the relay with.
        /// A first-run state with no account to save under, not a service failure: the page offers
        /// a "Set up" deep-link rather than an error.
        /// </summary>
        public bool NoSession { get; set; }

        /// <summary>
        /// True when the fetch succeeded and the signed-in account genuinely has no computers yet
        /// (the relay returned an empty <c>Mine</c> with no error). The HOME panel keys off this —
        /// together with multi-window state (a host app in this session, or another authed Scry
        /// window) — to show the zero-device pair onboarding rather than Live.
        /// </summary>
        public bool IsConfirmedEmpty => ErrorMessage is null && Mine.Count == 0;
    }

    public class ScryDevice
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string? Label { get; set; }
        public string Platform { get; set; } = string.Empty;
        /// <summary>
        /// This is computed when the list is fetched, so it goes stale until the next fetch.
        /// </summary>
        public bool IsOnline { get; set; }

        /// <summary>
        /// True when this row is the computer Scry is currently running on.
        /// </summary>
        public bool IsLocal { get; set; }
        /// <summary>
        /// This is the relay's last-seen value turned into text with ToString and no format, or
        /// null when the relay sent none.
        /// </summary>
        public string? LastSeen { get; set; }

        /// <summary>
        /// The name the user sees: the personal <see cref="Label"/> when set, else
        /// the broadcast device name. The owner's label (<c>PATCH /api/devices/{id}</c>)
        /// is the symmetric counterpart to display-name aliases.
        /// </summary>
        public string DisplayName => DeviceNaming.DisplayName(Label, DeviceName);

        /// <summary>
        /// True when the owner gave the device a personal label: the UI shows the
        /// broadcast name beneath it in that case (<see cref="Subtitle"/>), both
        /// on the shell row and in the in-stream device switcher.
        /// </summary>
        public bool HasLabel => !string.IsNullOrWhiteSpace(Label);

        /// <summary>
        /// The small text line under the name: the broadcast name when a label
        /// replaced it as the title (or "This device" for the host's own row);
        /// the platform otherwise (context that helps pick a row).
        /// </summary>
        public string Subtitle => DeviceNaming.Subtitle(Label, DeviceName, Platform, IsLocal);

        /// <summary>
        /// False for the local row: the computer you're on isn't offered as a connect target.
        /// </summary>
        public bool IsConnectable => !IsLocal;

        /// <summary>The screen-reader name of the device row.</summary>
        public string AccessibleName => DeviceNaming.RowAccessibleName(DisplayName, Platform, IsOnline, IsLocal);

        /// <summary>The screen-reader name of the row's options button.</summary>
        public string OptionsName => DeviceNaming.OptionsButtonName(DisplayName);

        /// <summary>The row's tooltip: set only on the local row.</summary>
        public string? RowToolTip => IsLocal ? "You're using this computer." : null;

        /// <summary>The icon-font glyph for the device's platform.</summary>
        public string PlatformGlyph => HostKeyTranslator.ParsePlatform(Platform) switch
        {
            HostKeyTranslator.HostPlatformKind.MacOS => "\uE7F8",
            HostKeyTranslator.HostPlatformKind.Windows => "\uEC4E",
            HostKeyTranslator.HostPlatformKind.Linux => "\uE756",
            _ => "\uE7F4",
        };

        /// <summary>The presence text shown for the row.</summary>
        public string PresenceLabel => IsOnline ? "Online" : "Offline";
    }
}
