// Stand-in for the maker's account library (diagnostics: log buffer, error-report consent), written from this
// project's calls. Nothing is uploaded: the consent choice is only kept in the local store.
using System.Globalization;
using System.Text;
using BravelyAccount.Diagnostics;

namespace BravelyAccount
{
    /// <summary>The region the device reports from.</summary>
    public sealed record GeoResult(string Region, bool IsInEu);

    /// <summary>Region probe. The stand-in has no geo service; it answers from the system's region setting.</summary>
    public sealed class GeoProbeClient
    {
        private static readonly HashSet<string> EuRegions =
        [
            "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU",
            "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE",
        ];

        public Task<GeoResult> ProbeAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var region = CultureInfo.CurrentCulture.Name.Length > 0 ? new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName : "";
            return Task.FromResult(new GeoResult(region, EuRegions.Contains(region)));
        }
    }
}

namespace BravelyAccount.Diagnostics
{
    /// <summary>The library's own recent diagnostic notes (bounded, in memory).</summary>
    public sealed class DiagnosticLogBuffer
    {
        private const int Capacity = 500;
        private readonly Queue<(DateTimeOffset At, string Level, string Category, string Message, string? Error)> _entries = new();

        public static DiagnosticLogBuffer Shared { get; } = new();

        public void Add(string level, string category, string message, Exception? ex = null)
        {
            lock (_entries)
            {
                if (_entries.Count == Capacity) _entries.Dequeue();
                _entries.Enqueue((DateTimeOffset.UtcNow, level, category, message, ex?.ToString()));
            }
        }

        public void Info(string category, string message, Exception? ex = null) => Add("info", category, message, ex);

        public void Warn(string category, string message, Exception? ex = null) => Add("warn", category, message, ex);

        public void Error(string category, string message, Exception? ex = null) => Add("error", category, message, ex);

        /// <summary>The buffered notes, oldest first.</summary>
        public IReadOnlyList<(DateTimeOffset At, string Level, string Category, string Message, string? Error)> Snapshot()
        {
            lock (_entries) return _entries.ToList();
        }
    }

    public enum ConsentToggleResult
    {
        /// <summary>Show the opt-out note; the choice is made by its confirm or keep button.</summary>
        ShowOptOutNote,
        /// <summary>The stored choice was changed elsewhere and stands.</summary>
        ServerWins,
    }

    /// <summary>
    /// The user's error-report choice: on by default outside the EU, asked for (opt-in) inside it.
    /// Kept in the app's <see cref="IBravelyStorage"/>.
    /// </summary>
    public sealed class ErrorTelemetryConsent(IBravelyStorage storage)
    {
        private const string ChoiceKey = "error_telemetry.choice.v1";
        private const string RegionKey = "error_telemetry.region.v1";
        private const string EuPromptKey = "error_telemetry.eu_prompt_shown.v1";

        public async Task<bool> IsEnabledAsync(CancellationToken ct = default)
            => await ReadChoiceAsync(ct).ConfigureAwait(false) switch
            {
                "on" => true,
                "off" => false,
                null => !await IsEuRegionAsync(ct).ConfigureAwait(false),
                _ => false,
            };

        /// <summary>Whether a stored choice exists but cannot be read (then reports stay off).</summary>
        public async Task<bool> IsUnreadableAsync(CancellationToken ct = default)
        {
            try
            {
                return await ReadChoiceAsync(ct).ConfigureAwait(false) is { } choice && choice is not ("on" or "off");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return true;
            }
        }

        public Task EnableAsync(CancellationToken ct = default) => WriteAsync(ChoiceKey, "on", ct);

        public Task KeepEnabledAsync(CancellationToken ct = default) => WriteAsync(ChoiceKey, "on", ct);

        public Task ConfirmOptOutAsync(CancellationToken ct = default) => WriteAsync(ChoiceKey, "off", ct);

        /// <summary>Opting out goes through a note first; null when reports are already off.</summary>
        public async Task<ConsentToggleResult?> TryRequestOptOutAsync(CancellationToken ct = default)
            => await IsEnabledAsync(ct).ConfigureAwait(false) ? ConsentToggleResult.ShowOptOutNote : null;

        public async Task<bool> IsEuRegionAsync(CancellationToken ct = default)
            => await ReadAsync(RegionKey, ct).ConfigureAwait(false) == "eu";

        /// <summary>Records the probed region once; a region already recorded stands.</summary>
        public async Task ResolveRegionAsync(GeoResult geo, CancellationToken ct = default)
        {
            if (await ReadAsync(RegionKey, ct).ConfigureAwait(false) is null)
                await WriteAsync(RegionKey, geo.IsInEu ? "eu" : "other", ct).ConfigureAwait(false);
        }

        public async Task<bool> IsEuOptInShownAsync(CancellationToken ct = default)
            => await ReadAsync(EuPromptKey, ct).ConfigureAwait(false) is not null;

        public async Task ConfirmEuOptInAsync(CancellationToken ct = default)
        {
            await WriteAsync(EuPromptKey, "1", ct).ConfigureAwait(false);
            await EnableAsync(ct).ConfigureAwait(false);
        }

        public async Task DismissEuOptInAsync(CancellationToken ct = default)
        {
            await WriteAsync(EuPromptKey, "1", ct).ConfigureAwait(false);
            await ConfirmOptOutAsync(ct).ConfigureAwait(false);
        }

        private Task<string?> ReadChoiceAsync(CancellationToken ct) => ReadAsync(ChoiceKey, ct);

        private async Task<string?> ReadAsync(string key, CancellationToken ct)
            => await storage.GetSecretAsync(key, ct).ConfigureAwait(false) is { } raw ? Encoding.UTF8.GetString(raw) : null;

        private Task WriteAsync(string key, string value, CancellationToken ct)
            => storage.SetSecretAsync(key, Encoding.UTF8.GetBytes(value), ct);
    }

    /// <summary>The error-report client of the app. The stand-in keeps the consent only; it uploads nothing.</summary>
    public sealed class ErrorFirehoseClient
    {
        private static ErrorFirehoseClient? _shared;

        private ErrorFirehoseClient(IBravelyStorage storage, string installId, string appSlug, string platform, string appVersion,
            string osVersion)
        {
            Consent = new ErrorTelemetryConsent(storage);
            InstallId = installId;
            AppSlug = appSlug;
            Platform = platform;
            AppVersion = appVersion;
            OsVersion = osVersion;
        }

        /// <summary>The client set up by <see cref="InitializeSharedAsync"/>.</summary>
        public static ErrorFirehoseClient Shared
            => Volatile.Read(ref _shared) ?? throw new InvalidOperationException("ErrorFirehoseClient.InitializeSharedAsync has not run.");

        public ErrorTelemetryConsent Consent { get; }
        public string InstallId { get; }
        public string AppSlug { get; }
        public string Platform { get; }
        public string AppVersion { get; }
        public string OsVersion { get; }

        public static Task InitializeSharedAsync(IBravelyStorage storage, string installId, string appSlug, string platform,
            string appVersion, string osVersion, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            Volatile.Write(ref _shared, new ErrorFirehoseClient(storage, installId, appSlug, platform, appVersion, osVersion));
            return Task.CompletedTask;
        }
    }
}
