/*
 * Sends analytics events to a PostHog capture endpoint and, for a fixed subset of event names, to
 * a separate app-events URL. Capture and Identify discard the task returned by the internal
 * Dispatch methods, so callers never wait; the Dispatch methods return the combined task, so it
 * can be awaited. Each event's properties start from a baseline provider (by default built from
 * config and context), and caller-supplied keys overwrite baseline keys. Nothing is sent when the
 * context reports opt-out, and nothing goes to PostHog when the API key looks like a placeholder.
 * PostJson swallows every exception and discards the response status, so send failures never reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Scry.Core.Protocol;
namespace Scry.Core.Analytics
{
    public sealed class AnalyticsClient : IAnalyticsClient
    {
        private readonly AnalyticsConfig _config;
        private readonly IAnalyticsContext _context;
        private readonly HttpClient _http;
        private readonly string _captureEndpoint;
        /// <summary>
        /// Invoked afresh on every MergedProperties call, so the baseline reflects the context at
        /// dispatch time, not at construction.
        /// </summary>
        private readonly Func<IReadOnlyDictionary<string, object>> _baselineProvider;
        public AnalyticsClient(
            AnalyticsConfig config,
            IAnalyticsContext context,
            Func<IReadOnlyDictionary<string, object>> baselineProvider,
            HttpClient httpClient)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // A null provider falls back to DefaultBaselineProperties, which reads _config and
            // _context on each call.
            _baselineProvider = baselineProvider ?? DefaultBaselineProperties;
            // A null or whitespace host uses the built-in default; trailing slashes are trimmed so
            // a host "h/" gives "h/capture/" rather than "h//capture/".
            var host = string.IsNullOrWhiteSpace(config.PostHogHost) ? "https://us.i.posthog.com" : config.PostHogHost.TrimEnd('/');
            _captureEndpoint = host + "/capture/";
        }
        public void Capture(
            string eventName,
            IReadOnlyDictionary<string, object>? properties = null,
            string? overrideDistinctId = null)
        {
            // DispatchCapture is not async, so all work before the first HTTP await runs on the
            // caller's thread; an exception thrown by the baseline provider would surface here
            // rather than being swallowed.
            _ = DispatchCapture(eventName, properties, overrideDistinctId);
        }
        public void Identify(
            string anonymousDistinctId,
            string bravelyAccountId,
            IReadOnlyDictionary<string, object>? properties = null)
        {
            _ = DispatchIdentify(anonymousDistinctId, bravelyAccountId, properties);
        }
        /// <summary>
        /// Trims, then matches prefixes case-insensitively; for example " your_key " returns true,
        /// and so do null, empty and whitespace-only keys.
        /// </summary>
        public static bool IsPlaceholderKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return true;
            var trimmed = key.Trim();
            return trimmed.StartsWith("REPLACE_", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("YOUR_", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("REPLACE-", StringComparison.OrdinalIgnoreCase);
        }
        internal Task DispatchCapture(
            string eventName,
            IReadOnlyDictionary<string, object>? properties,
            string? overrideDistinctId)
        {
            if (_context.OptedOut)
                return Task.CompletedTask;
            if (string.IsNullOrEmpty(eventName))
                return Task.CompletedTask;
            // An explicit override wins even when it is empty; an empty override drops the event
            // instead of falling back to ResolveDistinctId.
            var distinctId = overrideDistinctId ?? ResolveDistinctId();
            if (string.IsNullOrEmpty(distinctId))
                return Task.CompletedTask;
            // Example: "scry_paywall_viewed" gives logical "paywall_viewed" and normalized
            // "scry_paywall_viewed"; "paywall_viewed" gives the same pair.
            var logicalName = LogicalEventName(eventName);
            var normalizedEvent = NormalizeEventName(eventName);
            var merged = MergedProperties(properties);
            // A placeholder key suppresses only the PostHog send; the app-events mirror below
            // still runs.
            var posthogTask = IsPlaceholderKey(_config.PostHogApiKey)
                ? Task.CompletedTask
                : SendToPostHog(normalizedEvent, distinctId, merged);
            var appTask = QueueAppEvent(distinctId, logicalName, merged);
            // Because PostJson catches everything, this task does not fault on network or HTTP
            // errors.
            return Task.WhenAll(posthogTask, appTask);
        }
        internal Task DispatchIdentify(
            string anonymousDistinctId,
            string bravelyAccountId,
            IReadOnlyDictionary<string, object>? properties)
        {
            if (_context.OptedOut)
                return Task.CompletedTask;
            if (string.IsNullOrWhiteSpace(anonymousDistinctId) || string.IsNullOrWhiteSpace(bravelyAccountId))
                return Task.CompletedTask;
            // Identify goes to PostHog only, so a placeholder key makes the whole call a no-op.
            if (IsPlaceholderKey(_config.PostHogApiKey))
                return Task.CompletedTask;
            var merged = MergedProperties(properties);
            // Written after merging, so these two keys override any baseline or caller value with
            // the same name.
            merged["$anon_distinct_id"] = anonymousDistinctId;
            merged["bravely_account_id"] = bravelyAccountId;
            // The account id, not the anonymous id, becomes the distinct id of the identify event.
            return SendToPostHog(AnalyticsEvents.Identify, bravelyAccountId, merged);
        }
        private Task SendToPostHog(
            string normalizedEvent,
            string distinctId,
            IReadOnlyDictionary<string, object> properties)
        {
            // The timestamp uses the round-trip "o" format in UTC.
            var body = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["api_key"] = _config.PostHogApiKey,
                ["event"] = normalizedEvent,
                ["distinct_id"] = distinctId,
                ["properties"] = properties,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            };
            return PostJson(_captureEndpoint, body, configureRequest: null);
        }
        private Task QueueAppEvent(
            string distinctId,
            string logicalEvent,
            IReadOnlyDictionary<string, object> properties)
        {
            // Mirroring is off entirely when no app-events URL is configured.
            if (string.IsNullOrWhiteSpace(_config.AppEventsUrl))
                return Task.CompletedTask;
            // Checked against the unprefixed name with ordinal, case-sensitive matching;
            // "SCRY_auth_started" strips to "auth_started" and is mirrored, while session events
            // are not in the set and reach PostHog only.
            if (!AnalyticsEvents.Mirrored.Contains(logicalEvent))
                return Task.CompletedTask;
            var body = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["event"] = logicalEvent,
                ["app_slug"] = _config.AppSlug,
                ["platform"] = _config.Platform,
                ["version"] = _config.Version,
                ["app_version"] = _config.Version,
                ["install_channel"] = _config.InstallChannel,
                ["distinct_id"] = distinctId,
                ["properties"] = properties,
                ["sent_at"] = DateTime.UtcNow.ToString("o"),
            };
            var sessionToken = _context.AppSessionToken;
            return PostJson(_config.AppEventsUrl, body, request =>
            {
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Slug", _config.AppSlug);
                request.Headers.TryAddWithoutValidation("X-Bravely-Platform", _config.Platform);
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Version", _config.Version);
                // When the token is blank, both the Authorization header and the session header
                // are omitted.
                if (!string.IsNullOrWhiteSpace(sessionToken))
                {
                    // The same token goes out twice: as a Bearer Authorization value and as a
                    // custom header.
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                    request.Headers.TryAddWithoutValidation("X-Bravely-App-Session", sessionToken);
                }
            });
        }
        /// <summary>
        /// Serialization, header setup and sending all sit inside the try, so a serializer failure
        /// is swallowed like a network failure; request and response are disposed on every path.
        /// </summary>
        private async Task PostJson(string endpoint, IReadOnlyDictionary<string, object?> payload, Action<HttpRequestMessage>? configureRequest)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload, ScryProtocolJson.Options);
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };
                configureRequest?.Invoke(request);
                using var response = await _http.SendAsync(request).ConfigureAwait(false);
                _ = response.StatusCode;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Copies the baseline, then overlays extra key by key: with baseline platform "windows"
        /// and extra platform "x" the result is "x". The result is a new mutable dictionary, so
        /// DispatchIdentify can add keys without touching the provider's data.
        /// </summary>
        private Dictionary<string, object> MergedProperties(IReadOnlyDictionary<string, object>? extra)
        {
            var merged = new Dictionary<string, object>(_baselineProvider(), StringComparer.Ordinal);
            if (extra != null)
            {
                foreach (var kv in extra)
                    merged[kv.Key] = kv.Value;
            }
            return merged;
        }
        /// <summary>
        /// The account id key is added only when non-blank; auth and entitlement flags are mapped
        /// to the strings "signed_in"/"signed_out" and "pro"/"free".
        /// </summary>
        private Dictionary<string, object> DefaultBaselineProperties()
        {
            var props = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["app_slug"] = _config.AppSlug,
                ["app"] = _config.AppSlug,
                ["platform"] = _config.Platform,
                ["version"] = _config.Version,
                ["app_version"] = _config.Version,
                ["install_channel"] = _config.InstallChannel,
                ["$os"] = _config.OsName,
                ["$app_version"] = _config.Version,
                ["$lib"] = _config.LibName,
                ["$lib_version"] = _config.Version,
                ["role"] = _context.Role,
                ["registered"] = _context.IsRegistered,
                ["auth_state"] = _context.IsAuthenticated ? "signed_in" : "signed_out",
                ["entitlement_state"] = _context.IsPro ? "pro" : "free",
            };
            if (!string.IsNullOrWhiteSpace(_context.BravelyAccountId))
                props["bravely_account_id"] = _context.BravelyAccountId;
            return props;
        }
        /// <summary>
        /// Prefers the account id; otherwise it prefixes the device id with "dev_" unless it
        /// already starts with that prefix case-insensitively ("abc" becomes "dev_abc", "DEV_abc"
        /// is unchanged). It returns empty when neither id is set, which makes DispatchCapture drop
        /// the event.
        /// </summary>
        private string ResolveDistinctId()
        {
            var account = _context.BravelyAccountId;
            if (!string.IsNullOrWhiteSpace(account))
                return account;
            var device = _context.DeviceId;
            if (string.IsNullOrWhiteSpace(device))
                return string.Empty;
            return device.StartsWith("dev_", StringComparison.OrdinalIgnoreCase) ? device : "dev_" + device;
        }
        /// <summary>
        /// Names starting with "$" (ordinal) and names already carrying the prefix (any case) pass
        /// through; others gain the prefix. Callers must pass a non-null name.
        /// </summary>
        internal static string NormalizeEventName(string eventName)
        {
            if (eventName.StartsWith("$", StringComparison.Ordinal))
                return eventName;
            if (eventName.StartsWith(AnalyticsEvents.Prefix, StringComparison.OrdinalIgnoreCase))
                return eventName;
            return AnalyticsEvents.Prefix + eventName;
        }
        /// <summary>
        /// The inverse of NormalizeEventName: it strips the prefix by length, so a prefix in any
        /// case is removed.
        /// </summary>
        internal static string LogicalEventName(string eventName)
        {
            if (eventName.StartsWith("$", StringComparison.Ordinal))
                return eventName;
            if (!eventName.StartsWith(AnalyticsEvents.Prefix, StringComparison.OrdinalIgnoreCase))
                return eventName;
            return eventName.Substring(AnalyticsEvents.Prefix.Length);
        }
    }
}
