using Scry.Core.SelfUpdate;
using ScryLinuxHost.Services;
using Velopack;
using Velopack.Locators;

namespace Scry.Services;

/// <summary>
/// The Linux update provider over Velopack. When the feed URL is still a placeholder
/// (a dev build), no update manager exists and every operation is a no-op.
/// </summary>
public sealed class VelopackUpdateService : IUpdateProvider
{
    /// <summary>The Velopack release feed (URL or folder): the <c>updateFeedUrl</c> setting of <see cref="ConfigLoader"/>.</summary>
    public static string FeedUrl => ConfigLoader.Load().UpdateFeedUrl?.Trim() ?? string.Empty;

    private readonly UpdateManager? _manager;

    /// <param name="channel">Which Velopack channel to read this build's releases from.</param>
    public VelopackUpdateService(UpdateChannel channel = UpdateChannel.Stable)
    {
        Channel = channel;
        // A placeholder feed leaves the manager null, so CanCheckForUpdates is false and every
        // download, apply and pending read below does nothing.
        if (UpdateFeedUrls.IsPlaceholder(FeedUrl))
        {
            _manager = null;
            return;
        }

        // Any failure building the manager is swallowed into the same null state as a dev build,
        // so constructing this service never throws.
        try
        {
            var options = new UpdateOptions
            {
                ExplicitChannel = channel == UpdateChannel.Beta ? "linux-beta" : "linux",
                AllowVersionDowngrade = false,
            };

            // The locator is left null so Velopack locates the installation itself.
            _manager = new UpdateManager(FeedUrl, options, locator: null);
        }
        catch
        {
            _manager = null;
        }
    }

    /// <summary>
    /// Whether the installed build is itself a prerelease; null when the feed is not
    /// wired (a dev build), the app is not installed, or the read failed.
    /// </summary>
    public static bool? InstalledIsPrerelease()
    {
        if (UpdateFeedUrls.IsPlaceholder(FeedUrl))
        {
            return null;
        }

        try
        {
            // A bare manager here is enough to read the installed version; the channel does not
            // matter for that.
            var probe = new UpdateManager(FeedUrl); // options + locator null: this is only the version read
            // An installed build with no readable current version also yields null rather than
            // false.
            return probe.IsInstalled ? probe.CurrentVersion?.IsPrerelease : null;
        }
        catch (Exception ex)
        {
            ScryLinuxHost.Services.DiagnosticLogBuffer.Shared.Add("warn", "update", "could not read the installed version", ex);
            return null;
        }
    }

    /// <summary>
    /// The channel to read from: beta when the settings resolve beta updates on
    /// (given whether the installed build is a prerelease), else stable only.
    /// </summary>
    public static UpdateChannel ResolveChannel(ScryLinuxHost.Services.GuiSettingsStore settings)
        => settings.ResolveBetaUpdates(InstalledIsPrerelease()) ? UpdateChannel.Beta : UpdateChannel.Stable;

    /// <inheritdoc />
    public UpdateChannel Channel { get; }

    /// <inheritdoc />
    public bool CanCheckForUpdates => _manager?.IsInstalled == true;

    /// <inheritdoc />
    public async Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        => (await TryCheckForUpdatesAsync(cancellationToken).ConfigureAwait(false)).Update;

    /// <inheritdoc />
    public async Task<(bool Reachable, AvailableUpdate? Update)> TryCheckForUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        // Without an installed manager the feed counts as reachable with nothing to offer, so
        // callers do not report a network failure for a dev or uninstalled build.
        if (!CanCheckForUpdates)
        {
            return (true, null);
        }

        try
        {
            // Velopack returns null when the feed has nothing newer on this channel; downgrades
            // are refused by the options.
            var info = await _manager!.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                return (true, null);
            }

            return (true, new AvailableUpdate(info.TargetFullRelease.Version.ToString(), info));
        }
        catch (Exception ex)
        {
            // Only a thrown check reports unreachable; the cancellation token is not passed to the
            // check itself.
            ScryLinuxHost.Services.DiagnosticLogBuffer.Shared.Add("warn", "update", "update check failed", ex);
            return (false, null);
        }
    }

    /// <inheritdoc />
    public Task DownloadUpdatesAsync(AvailableUpdate update, CancellationToken cancellationToken = default)
        => DownloadUpdatesAsync(update, progress: null, cancellationToken: cancellationToken);

    /// <inheritdoc />
    public async Task DownloadUpdatesAsync(
        AvailableUpdate update,
        Action<int>? progress,
        CancellationToken cancellationToken = default)
    {
        // A handle that is not an UpdateInfo, such as a pending-restart asset, is silently not
        // downloaded.
        if (_manager is not null && update.Handle is UpdateInfo info)
        {
            await _manager.DownloadUpdatesAsync(info, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public bool TryGetPendingRestart(out AvailableUpdate? pending)
    {
        // No manager means no pending update, which is a successful read rather than a failure.
        if (_manager is null)
        {
            pending = null;
            return true;
        }

        try
        {
            var asset = _manager.UpdatePendingRestart;
            pending = asset is null ? null : new AvailableUpdate(asset.Version.ToString(), asset);
            return true;
        }
        catch (Exception ex)
        {
            ScryLinuxHost.Services.DiagnosticLogBuffer.Shared.Add("warn", "update", "could not read the downloaded-and-waiting update", ex);
            pending = null;
            // False separates a failed read from a read that found nothing pending.
            return false;
        }
    }

    /// <summary>
    /// A one-line preview of the update's release notes: the first plain content line,
    /// else the first heading line, capped via <see cref="WordCap"/>; null when the notes
    /// have nothing usable.
    /// </summary>
    public static string? TryGetReleaseNoteLine(AvailableUpdate? update)
    {
        string? text = update?.Handle switch
        {
            UpdateInfo info => info.TargetFullRelease?.NotesMarkdown,
            VelopackAsset asset => asset.NotesMarkdown,
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string? firstPlainHeading = null;
        // Splitting on newline alone leaves a trailing carriage return on CRLF notes, which the
        // Trim below removes.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('#'))
            {
                // Only the first heading is kept, as a fallback for notes made only of headings.
                firstPlainHeading ??= WordCap(line.TrimStart('#', ' ').Trim());
                continue;
            }

            // List and quote markers are stripped, so a line of bare markers such as "- -" is
            // skipped, not returned empty.
            var content = line.TrimStart('-', '*', '>', ' ').Trim();
            if (content.Length > 0)
            {
                return WordCap(content);
            }
        }

        return firstPlainHeading;
    }

    /// <summary>
    /// Both handle kinds resolve to an asset, so an update from a check and one found pending can
    /// both be applied.
    /// </summary>
    private static VelopackAsset? AssetFor(AvailableUpdate update) => update.Handle switch
    {
        UpdateInfo info => info,
        VelopackAsset asset => asset,
        _ => null,
    };

    /// <inheritdoc />
    public void ApplyOnExit(AvailableUpdate update)
    {
        if (_manager is not null && AssetFor(update) is { } asset)
        {
            _manager.WaitExitThenApplyUpdates(asset);
        }
    }

    /// <inheritdoc />
    public void ApplyAndRestart(AvailableUpdate update)
    {
        if (_manager is not null && AssetFor(update) is { } asset)
        {
            _manager.ApplyUpdatesAndRestart(asset);
        }
    }

    /// <summary>Caps a line at 200 characters; null for an empty line.</summary>
    internal static string? WordCap(string s) => s.Length switch
    {
        0 => null,
        > 200 => s[..200],
        _ => s,
    };
}
