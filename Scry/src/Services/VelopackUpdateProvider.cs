/*
 * Checks an update feed, downloads new releases and installs them with an app restart, but holds
 * back any install while a remote session is active. The constructor reads the feed from
 * configuration and builds the update manager. A placeholder or invalid feed leaves that manager
 * null, and every update flow then does nothing. The timer-driven background check, the
 * user-driven interactive check and the pending-update prompt all take one shared one-permit lock,
 * so they never overlap. Each install goes through the same steps: a session-readiness probe, then
 * stopping the host service, then Velopack's apply-and-restart. Separately, a change in installed
 * version since the last run is reported to analytics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velopack;
using Scry.Shared.Logging;
using Scry.Utilities;
using Scry.Views;

namespace Scry.Services;

/// <summary>
/// Thin wrapper around Velopack's UpdateManager. Hosts the background timer
/// that polls the update feed and applies downloaded updates. Falls back to a
/// no-op when the app wasn't installed via setup.exe or when the feed URL
/// is still a placeholder.
/// </summary>
public class VelopackUpdateProvider : IUpdateProvider
{
    /// <summary>
    /// Null when the feed is a placeholder or when constructing the manager threw;
    /// CanCheckForUpdates and every flow check this first.
    /// </summary>
    private readonly UpdateManager? _updateManager;
    /// <summary>
    /// Used as both the timer's due time and its period, so the first background check runs 12
    /// hours after StartPeriodicChecks, not at once.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);
    /// <summary>
    /// ResolveApplyReadinessAsync probes once at once, then again every 250 ms until this window
    /// ends, so there are at most about 20 more probes.
    /// </summary>
    private static readonly TimeSpan ApplyReadinessProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ApplyReadinessProbeInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Replaced by StartPeriodicChecks and cleared by StopPeriodicChecks.
    /// </summary>
    private Timer? _periodicTimer;
    private readonly Microsoft.Extensions.Logging.ILogger<VelopackUpdateProvider>? _logger;
    /// <summary>
    /// Never null after construction, because the constructor puts in a fallback probe;
    /// GetApplyReadiness wraps every call in a try/catch.
    /// </summary>
    private readonly Func<UpdateApplyReadiness> _applyReadinessProvider;
    /// <summary>
    /// Optional; when null, choosing "End session &amp; install" only waits briefly and then
    /// retries the apply.
    /// </summary>
    private readonly Func<Task>? _endActiveSessionsAsync;

    public bool CanCheckForUpdates => _updateManager != null;

    /// <summary>
    /// One permit, held for the whole of each public flow, so a check, download or apply never runs
    /// alongside another; PromptIfPendingAsync tries with a zero timeout and gives up, while the
    /// other flows wait.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Outcome of TryApplyPendingUpdateAsync; callers that asked the user show the end-session
    /// dialog on Deferred and an error dialog on Unreadable or NoPending.
    /// </summary>
    private enum PendingApplyResult
    {
        NoPending,
        /// <summary>
        /// Applied is returned after ApplyUpdatesAndRestart has been called.
        /// </summary>
        Applied,
        /// <summary>
        /// Covers two cases: an active session, and a host service that could not be stopped.
        /// </summary>
        Deferred,
        /// <summary>
        /// Also assigned by CheckInteractiveAsync when the pending apply throws, so that failure
        /// reaches the error dialog.
        /// </summary>
        Unreadable
    }

    /// <summary>
    /// The feed URL comes from the loaded configuration; a placeholder feed
    /// disables updates.
    /// <paramref name="applyReadinessProvider"/> is a synchronous, cheap
    /// "is a remote session active?" probe that guards every apply (applying
    /// stops ScryHost/service, so it must not happen while a client is
    /// mid-session). The default is a conservative-defer probe so an un-wired
    /// instance never interrupts a session.
    /// </summary>
    public VelopackUpdateProvider(
        AnalyticsService? analytics = null,
        Microsoft.Extensions.Logging.ILogger<VelopackUpdateProvider>? logger = null,
        Func<UpdateApplyReadiness>? applyReadinessProvider = null,
        Func<Task>? endActiveSessionsAsync = null)
    {
        // Assigned before the feed check so the placeholder and error paths below can log.
        _logger = logger;
        _endActiveSessionsAsync = endActiveSessionsAsync;
        // With no probe passed in, every readiness check gets an Unknown result with no connected
        // client; UpdateApplyReadiness decides what that means for deferral.
        _applyReadinessProvider = applyReadinessProvider
            ?? (() => UpdateApplyReadiness.Unknown("active-session probe unavailable", hasConnectedClientSession: false));
        // A missing feed becomes an empty string, and trimming keeps surrounding whitespace away
        // from the placeholder check and UpdateManager.
        var feedUrl = ConfigLoader.Load().UpdateFeedUrl?.Trim() ?? string.Empty;
        if (RuntimeConfig.IsPlaceholder(feedUrl))
        {
            _logger?.LogInformation("Update feed is a placeholder -- auto-updates disabled");
            // Version tracking still runs with updates disabled, so analytics records version
            // changes either way.
            TrackInstalledVersionIfNeeded(analytics);
            return;
        }
        try
        {
            // The channel follows the installed build's prerelease state as
            // resolved by HostSettingsStore: "beta" for beta updates, "win"
            // otherwise. Downgrades are never allowed here.
            var betaChannel = HostSettingsStore.ResolveBetaUpdates(InstalledIsPrerelease(feedUrl));
            // Prerelease installs resolved to beta get the "beta" channel, and everything else
            // gets "win".
            var options = new UpdateOptions
            {
                ExplicitChannel = betaChannel ? "beta" : "win",
                AllowVersionDowngrade = false
            };
            // Any exception from construction is caught below, and _updateManager then stays null.
            _updateManager = new UpdateManager(feedUrl, options);
            // Carriage returns and line feeds are replaced with spaces so that a feed value with
            // line breaks stays on one log line.
            _logger?.LogInformation("Update feed: {Feed} (channel={Channel})", feedUrl.Replace('\r', ' ').Replace('\n', ' '), betaChannel ? "beta" : "stable");
        }
        catch (Exception ex)
        {
            // The same line-break replacement as above; the instance then goes on in the disabled
            // state.
            _logger?.LogError(ex, "Update feed is invalid: {Feed}", feedUrl.Replace('\r', ' ').Replace('\n', ' '));
        }
        // Reached after both a successful and a failed manager setup.
        TrackInstalledVersionIfNeeded(analytics);
    }

    /// <summary>
    /// Is the INSTALLED BUILD itself a prerelease? Read from the installed
    /// package via a throwaway UpdateManager, falling back to the build's own
    /// version when the package version is unavailable. Null when
    /// undeterminable — placeholder feed, not installed, or an error. Must
    /// never throw — IsInstalled touches the filesystem.
    /// </summary>
    internal static bool? InstalledIsPrerelease(string? feedSource = null)
    {
        // Every failure, including config loading and filesystem access, ends in the catch below
        // and gives null.
        try
        {
            // Only loads config when the caller passed null; the constructor passes its trimmed
            // feed, which avoids a second load.
            feedSource ??= ConfigLoader.Load().UpdateFeedUrl?.Trim() ?? string.Empty;
            if (RuntimeConfig.IsPlaceholder(feedSource)) return null;
            // A separate manager with default options, used only to read install state and the
            // current version, never to update.
            var manager = new UpdateManager(feedSource, null);
            // Not installed through the setup package means the prerelease state is unknown, so
            // null rather than false.
            if (!manager.IsInstalled) return null;
            var version = manager.CurrentVersion;
            // For example, a package version "1.4.0-beta.2" has a prerelease label and gives true,
            // while "1.4.0" gives false; with no package version, the build's own version string
            // is judged by UpdateChannelPolicy instead.
            return version != null ? version.IsPrerelease : UpdateChannelPolicy.IsPrerelease(Constants.Version);
        }
        catch (Exception ex)
        {
            // Logged to the shared diagnostic buffer because this static method has no access to
            // the instance logger.
            DiagnosticLogBuffer.Shared.Warn("Updater", "Could not read the installed version", ex);
            return null;
        }
    }

    /// <summary>
    /// Starts the background timer that runs <see cref="CheckAndApplyAsync"/>
    /// every 12 hours.
    /// </summary>
    public void StartPeriodicChecks()
    {
        // Disposing any earlier timer first means a second call restarts the schedule instead of
        // leaving two timers running.
        _periodicTimer?.Dispose();
        // The returned task is discarded; CheckAndApplyAsync catches and logs exceptions inside
        // its body, and ticks that come during another operation wait on the lock.
        _periodicTimer = new Timer(
            state => _ = CheckAndApplyAsync(),
            null,
            RecheckInterval,
            RecheckInterval);
    }

    /// <summary>
    /// Disposing the timer stops future ticks, but a check already running carries on to
    /// completion.
    /// </summary>
    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>
    /// Reads the downloaded-and-waiting update. Returns false when that state
    /// could not be read, so callers can tell a read failure apart from
    /// "nothing pending". Without an update manager nothing is pending.
    /// </summary>
    private bool TryGetPendingRestart(out VelopackAsset? pending)
    {
        // No manager counts as a successful read of "nothing pending", not as a failure.
        if (_updateManager == null)
        {
            pending = null;
            return true;
        }

        try
        {
            // Reads the locally staged package state, which can throw on I/O or permission errors.
            pending = _updateManager.UpdatePendingRestart;
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not read the downloaded-and-waiting update state");
            pending = null;
            return false;
        }
    }

    /// <summary>
    /// One-shot silent update flow: check feed -> download -> safe-apply+restart.
    /// Safe to call when no update is available (does nothing). Safe to call
    /// when the app isn't Velopack-installed (does nothing). Swallows all
    /// exceptions and logs via the supplied logger; callers should not need a
    /// surrounding try/catch.
    /// </summary>
    /// <remarks>
    /// <paramref name="restartArgs"/> are used only when Velopack relaunches
    /// after an apply.
    /// </remarks>
    public async Task CheckAndApplyAsync(IReadOnlyList<string>? restartArgs = null)
    {
        // Waits with no timeout, so a tick during an interactive flow runs after it instead of
        // being skipped; the lock is released in the finally.
        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Silent no-op when updates are disabled, unlike the interactive flow, which shows
            // dialogs.
            if (_updateManager == null)
            {
                return;
            }

            // A portable or development run has no install to update, so the feed is not queried.
            if (!_updateManager.IsInstalled)
            {
                _logger?.LogDebug("App is not installed via setup, skipping update check.");
                return;
            }

            UpdateInfo? updateInfo = null;
            try
            {
                // A failed check is logged and treated like "no update", so the pending-apply
                // branch below still gets a chance this cycle.
                updateInfo = await _updateManager.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Background update check failed");
            }

            if (updateInfo == null)
            {
                // No download THIS cycle — but a previous cycle may have finished
                // downloading an update that's now waiting behind the host's
                // active remote session. Retry the safe-apply so it installs at
                // the first moment the host is idle.
                if (!TryGetPendingRestart(out var pending))
                {
                    // Unreadable state: apply nothing this cycle and leave the retry to the next
                    // tick.
                    return;
                }
                if (pending == null)
                {
                    _logger?.LogDebug("No update available.");
                    return;
                }

                // Auto-install OFF keeps a downloaded-and-waiting update HELD for
                // the user's explicit prompt. Without this, a manual or timer
                // check would silently auto-install behind the user's back.
                if (HostSettingsStore.AutoInstallUpdatesEnabled)
                {
                    // showUserPrompt false makes the readiness probe resume off the captured
                    // context; the result is ignored, so a Deferred update waits for the next
                    // tick.
                    await TryApplyPendingUpdateAsync("background", restartArgs, showUserPrompt: false)
                        .ConfigureAwait(false);
                }
                else
                {
                    _logger?.LogDebug(
                        "Update {Version} prepared and pending; auto-install OFF, holding for user prompt.",
                        pending.Version);
                }
                return;
            }

            // Reached only when the feed offers a release newer than the install on the configured
            // channel.
            _logger?.LogInformation(
                "Update found {Version} -- downloading", updateInfo.TargetFullRelease.Version);

            // Only downloads: nothing is applied in this cycle. On a later run where the feed has
            // nothing newer, the pending branch above finds this package.
            await _updateManager.DownloadUpdatesAsync(updateInfo);

            _logger?.LogInformation(
                "Update downloaded {Version}; prepared for the next safe app restart",
                updateInfo.TargetFullRelease.Version);
        }
        catch (Exception ex)
        {
            // Catches download failures and anything else unexpected, so the background caller
            // never sees an exception.
            _logger?.LogWarning(ex, "Update check failed");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Interactive update flow: check the feed, confirm with the user,
    /// download, and install — exits the app and relaunches the new version.
    /// Returns only when there's nothing to do (already up to date) or when
    /// the user cancels the confirm dialog or the install fails.
    /// Unlike <see cref="CheckAndApplyAsync"/>, this surfaces results and
    /// prompts the user.
    /// </summary>
    public async Task CheckInteractiveAsync(
        IProgress<int>? downloadProgress = null,
        bool ignorePendingRestart = false)
    {
        // ConfigureAwait(true) keeps the continuations on the calling context, which the dialogs
        // below need; a background run already in progress is waited out first.
        await _operationLock.WaitAsync().ConfigureAwait(true);
        try
        {
            // Each no-op case gets a dialog here, because the user asked for the check.
            if (_updateManager == null)
            {
                ScryDialog.Alert(null,
                    "Updates unavailable",
                    "Automatic updates are disabled in this preview build.");
                return;
            }

            if (!_updateManager.IsInstalled)
            {
                ScryDialog.Alert(null,
                    "Updates unavailable",
                    "Automatic updates are only available when Scry is installed via the official installer.");
                return;
            }

            UpdateInfo? updateInfo;
            try
            {
                // Unlike the background flow, a failed check ends the flow with an alert instead
                // of going on to the pending-update branch.
                updateInfo = await _updateManager.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Interactive update check failed");
                ScryDialog.Alert(null,
                    "Update check failed",
                    "Could not check for updates right now. Please try again later.");
                return;
            }

            if (updateInfo == null)
            {
                // No new version on feed — but a previous cycle may have
                // downloaded one that is waiting behind the safe-restart gate.
                // Offer to apply it now instead of only ever reporting
                // "you're on the latest version".
                // An I/O/permission failure reading that state must NOT
                // masquerade as "nothing pending".
                if (!TryGetPendingRestart(out var pending))
                {
                    // A failed read is reported as a failure, not as "you're on the latest
                    // version".
                    ScryDialog.Alert(null,
                        "Update check failed",
                        "Scry couldn't tell whether an update is already waiting to install. Please try again later.");
                    return;
                }

                if (pending != null)
                {
                    var pendingVersion = DisplayVersion(pending.Version.ToString());

                    // In this mode a staged update is only reported, never offered for install.
                    if (ignorePendingRestart)
                    {
                        ScryDialog.Alert(null,
                            "Scry",
                            $"Nothing newer on this channel yet. Scry {pendingVersion} is already " +
                            "downloaded and will install the next time Scry restarts.");
                        return;
                    }

                    var msg = "A downloaded Scry update is ready to install:\n\n" +
                        $"    Current: {AppVersion.Current}\n" +
                        $"    Available: {pendingVersion}\n\n" +
                        "Install now? The app will restart automatically.";
                    // Declining leaves the staged package in place for a later prompt or restart.
                    if (!ScryDialog.Confirm(null, "Update ready", msg, "Install now", "Cancel"))
                    {
                        return;
                    }

                    PendingApplyResult applyResult;
                    try
                    {
                        // showUserPrompt true keeps the readiness probe's continuation on the UI
                        // context for the dialog that may follow.
                        applyResult = await TryApplyPendingUpdateAsync(
                            "interactive-pending",
                            restartArgs: null,
                            showUserPrompt: true).ConfigureAwait(true);
                        // Deferred means either an active session or a host service that could not
                        // be stopped; both get this same dialog.
                        if (applyResult == PendingApplyResult.Deferred)
                        {
                            var choice = UpdateDeferredDialog.Show(
                                owner: null,
                                headline: "Finish your session to update",
                                body: "Scry doesn't install updates during an active remote session, " +
                                         "so it never interrupts you mid-screen. End your session now " +
                                         "and Scry will install the update and restart.",
                                primaryText: "End session & install",
                                secondaryText: "Not now",
                                isError: false);
                            if (choice)
                            {
                                if (_endActiveSessionsAsync != null)
                                {
                                    try
                                    {
                                        // A failure to end sessions is only logged; the retry
                                        // below still runs and probes readiness again.
                                        await _endActiveSessionsAsync().ConfigureAwait(true);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger?.LogWarning(ex, "End-active-sessions before pending update apply failed");
                                    }
                                }
                                // Gives the ended sessions 600 ms to wind down before the
                                // readiness probe runs again.
                                await Task.Delay(TimeSpan.FromMilliseconds(600)).ConfigureAwait(true);
                                // If the retry returns Deferred again, no further dialog is shown;
                                // only Unreadable and NoPending reach the error dialog below.
                                applyResult = await TryApplyPendingUpdateAsync(
                                    "interactive-pending-retry",
                                    restartArgs: null,
                                    showUserPrompt: false).ConfigureAwait(true);
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Interactive pending-update install failed");
                        // Any exception is mapped to Unreadable so the user sees the error dialog
                        // instead of nothing.
                        applyResult = PendingApplyResult.Unreadable;
                    }

                    // NoPending here means the staged package vanished between the check and the
                    // apply, which is reported the same way as an unreadable state.
                    if (applyResult == PendingApplyResult.Unreadable ||
                        applyResult == PendingApplyResult.NoPending)
                    {
                        UpdateDeferredDialog.Show(
                            owner: null,
                            headline: "Couldn't install the update",
                            body: "Scry couldn't install the downloaded update just now. It will be " +
                                     "applied the next time Scry restarts.",
                            primaryText: "OK",
                            secondaryText: null,
                            isError: true);
                    }
                    return;
                }

                // Reached only when the feed has nothing newer and nothing is staged.
                ScryDialog.Alert(null,
                    "Scry",
                    $"You're on the latest version ({AppVersion.Current}).");
                return;
            }

            // A blank formatter result falls back to the trimmed raw version string.
            var newVersion = DisplayVersion(updateInfo.TargetFullRelease.Version.ToString());
            var confirmMessage = "A new version of Scry is available:\n\n" +
                      $"    Current: {AppVersion.Current}\n" +
                      $"    Available: {newVersion}\n\n" +
                      "Download and install now? The app will restart automatically.";
            // Declining here skips the download as well.
            if (!ScryDialog.Confirm(null, "Update available", confirmMessage, "Download & install", "Cancel"))
            {
                return;
            }

            try
            {
                // Download percentages are passed to the optional progress sink; with no sink the
                // callback does nothing.
                await _updateManager.DownloadUpdatesAsync(
                    updateInfo,
                    progress: pct => downloadProgress?.Report(pct));

                // A fresh download is applied directly from updateInfo, so this path runs its own
                // readiness check instead of using TryApplyPendingUpdateAsync.
                var applyReadiness = await ResolveApplyReadinessAsync().ConfigureAwait(true);
                LogApplyReadiness("interactive-download", applyReadiness);
                if (applyReadiness.ShouldDeferApply)
                {
                    var choice = UpdateDeferredDialog.Show(
                        owner: null,
                        headline: "Finish your session to update",
                        body: "Scry doesn't install updates during an active remote session, " +
                                 "so it never interrupts you mid-screen. End your session now " +
                                 "and Scry will install the update and restart.",
                        primaryText: "End session & install",
                        secondaryText: "Not now",
                        isError: false);

                    if (!choice)
                    {
                        // Declining keeps the downloaded package staged, where the pending-update
                        // paths can find it later.
                        return;
                    }

                    if (_endActiveSessionsAsync != null)
                    {
                        try
                        {
                            await _endActiveSessionsAsync().ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "End-active-sessions before update apply failed");
                        }
                    }

                    // After this pause the flow goes straight on to the service stop and apply,
                    // with no second readiness check.
                    await Task.Delay(TimeSpan.FromMilliseconds(600)).ConfigureAwait(true);
                }

                // The host service must stop before the apply; if it cannot, the user gets an
                // error and the package stays staged.
                if (!StopHostServiceBeforeApply("interactive-download"))
                {
                    UpdateDeferredDialog.Show(
                        owner: null,
                        headline: "Couldn't install the update",
                        body: "Scry downloaded the update but couldn't pause its background service to install it. Please try again, or restart your PC and retry.",
                        primaryText: "OK",
                        secondaryText: null,
                        isError: true);
                    return;
                }

                // Installs the release just downloaded, with no restart arguments.
                ApplyPreparedUpdate(
                    updateInfo.TargetFullRelease,
                    source: "interactive-download",
                    restartArgs: null);
            }
            catch (Exception ex)
            {
                // Covers download, readiness, service-stop and apply failures, all reported
                // against the version that was found.
                _logger?.LogError(ex, "Interactive update install failed");
                UpdateDeferredDialog.Show(
                    owner: null,
                    headline: "Couldn't install the update",
                    body: $"Scry {newVersion} was found but couldn't be installed. Please try again later.",
                    primaryText: "OK",
                    secondaryText: null,
                    isError: true);
            }
        }
        catch (Exception ex)
        {
            // Outer catch for anything not handled above, such as a failing dialog; the lock is
            // still released in the finally.
            _logger?.LogError(ex, "Interactive update flow failed");
            ScryDialog.Alert(null,
                "Update failed",
                "Something went wrong while working on updates. Please try again later.");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Prompts the user to install a downloaded-and-waiting update.
    /// </summary>
    /// <remarks>
    /// Does nothing when auto-install is on (the background check applies the
    /// staged update itself), when no update is pending, when another update
    /// operation is running, or while a remote session is active.
    /// </remarks>
    public async Task PromptIfPendingAsync(System.Windows.Window? owner = null)
    {
        if (HostSettingsStore.AutoInstallUpdatesEnabled)
        {
            // Auto-install ON: the staged package is installed by
            // CheckAndApplyAsync's safe-apply, so no prompt is needed.
            return;
        }
        // Nothing can be staged without a manager.
        if (_updateManager == null) return;
        // Skip if another update operation is already running.
        if (!await _operationLock.WaitAsync(0).ConfigureAwait(true)) return;
        try
        {
            // A read failure and "nothing pending" both end the prompt silently here.
            if (!TryGetPendingRestart(out var pending) || pending == null) return;

            // This pre-check stops the prompt from appearing during a session;
            // TryApplyPendingUpdateAsync probes readiness again after the user confirms.
            var applyReadiness = await ResolveApplyReadinessAsync().ConfigureAwait(true);
            LogApplyReadiness("user-prompt-precheck", applyReadiness);
            if (applyReadiness.ShouldDeferApply)
            {
                _logger?.LogDebug("Pending update held: active session, skipping the non-modal install prompt.");
                return;
            }

            var newVersion = DisplayVersion(pending.Version.ToString());
            var msg = "A new version of Scry is ready to install:\n\n" +
                      $"    Current: {AppVersion.Current}\n" +
                      $"    Available: {newVersion}\n\n" +
                      "Install now? The app will restart automatically.";
            // "Later" leaves the staged update for the next prompt or restart.
            if (!ScryDialog.Confirm(owner,
                "Update ready",
                msg,
                "Install now",
                "Later"))
            {
                return;
            }

            // Applies the staged package found above; the method reads the pending state again
            // itself.
            var applyResult = await TryApplyPendingUpdateAsync(
                "user-prompt",
                restartArgs: null,
                showUserPrompt: true).ConfigureAwait(true);
            // Same end-session flow as the interactive pending branch: ending sessions, then a 600
            // ms pause, then one silent retry.
            if (applyResult == PendingApplyResult.Deferred)
            {
                var choice = UpdateDeferredDialog.Show(
                    owner: owner,
                    headline: "Finish your session to update",
                    body: "Scry doesn't install updates during an active remote session, " +
                             "so it never interrupts you mid-screen. End your session now " +
                             "and Scry will install the update and restart.",
                    primaryText: "End session & install",
                    secondaryText: "Not now",
                    isError: false);
                if (choice)
                {
                    if (_endActiveSessionsAsync != null)
                    {
                        try
                        {
                            await _endActiveSessionsAsync().ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "End-active-sessions before prompted update apply failed");
                        }
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(600)).ConfigureAwait(true);
                    // The retry shows no dialog of its own, so a second Deferred ends the prompt
                    // quietly.
                    applyResult = await TryApplyPendingUpdateAsync(
                        "user-prompt-retry",
                        restartArgs: null,
                        showUserPrompt: false).ConfigureAwait(true);
                }
                else
                {
                    return;
                }
            }

            // Only an unreadable state or a vanished package brings up the error dialog.
            if (applyResult == PendingApplyResult.Unreadable ||
                applyResult == PendingApplyResult.NoPending)
            {
                UpdateDeferredDialog.Show(
                    owner: owner,
                    headline: "Couldn't install the update",
                    body: "Scry couldn't install the downloaded update just now. It will be applied " +
                             "the next time Scry restarts.",
                    primaryText: "OK",
                    secondaryText: null,
                    isError: true);
            }
        }
        catch (Exception ex)
        {
            // Logged as a warning only, because this prompt is not something the user asked for.
            _logger?.LogWarning(ex, "PromptIfPendingAsync failed");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Returns true off Windows, so the apply goes ahead; on Windows it returns the result of
    /// stopping the host service, and any exception gives false, which callers treat as a reason
    /// not to apply.
    /// </summary>
    private bool StopHostServiceBeforeApply(string source)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return true;
            }

            var stopped = ServiceEnsurer.StopHostServiceForUpdate(_logger);
            _logger?.LogInformation(
                "Pre-apply ScryHost stop ({Source}): {Result}",
                source, stopped ? "stopped" : "could-not-stop");
            return stopped;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Pre-apply ScryHost stop failed ({Source})", source);
            return false;
        }
    }

    /// <summary>
    /// Runs the shared apply sequence: read the staged state, probe readiness, stop the host
    /// service, then apply; each failed step returns a result instead of throwing.
    /// </summary>
    private async Task<PendingApplyResult> TryApplyPendingUpdateAsync(
        string source,
        IReadOnlyList<string>? restartArgs,
        bool showUserPrompt)
    {
        if (_updateManager == null)
        {
            return PendingApplyResult.NoPending;
        }

        // An unreadable state is reported apart from NoPending so that callers can tell the user
        // something went wrong.
        if (!TryGetPendingRestart(out var pending))
        {
            _logger?.LogWarning(
                "Prepared-update state unreadable ({Source}); not treating it as 'nothing pending'.",
                source);
            return PendingApplyResult.Unreadable;
        }

        if (pending == null)
        {
            return PendingApplyResult.NoPending;
        }

        _logger?.LogInformation(
            "Prepared update pending restart ({Source}): version={Version}",
            source, pending.Version);

        // showUserPrompt picks the context: true resumes on the caller's context for UI callers,
        // while false lets the background path continue on any thread.
        var applyReadiness = await ResolveApplyReadinessAsync().ConfigureAwait(showUserPrompt);
        LogApplyReadiness(source, applyReadiness);

        if (applyReadiness.ShouldDeferApply)
        {
            _logger?.LogInformation(
                "Deferring prepared update apply ({Source}): hostActiveSessions={HostActiveSessions} clientConnected={ClientConnected} detail={Detail}",
                source,
                applyReadiness.HostActiveSessionCount,
                applyReadiness.HasConnectedClientSession,
                applyReadiness.Detail);
            return PendingApplyResult.Deferred;
        }

        // A host service that will not stop is reported as Deferred, so the staged package is kept
        // for a later attempt.
        if (!StopHostServiceBeforeApply(source))
        {
            _logger?.LogWarning(
                "Deferring prepared update apply ({Source}): ScryHost could not be stopped",
                source);
            return PendingApplyResult.Deferred;
        }

        // Reached only when no session blocks the apply and the host service has stopped.
        ApplyPreparedUpdate(
            pending,
            source,
            restartArgs);

        return PendingApplyResult.Applied;
    }

    /// <summary>
    /// Probes at once, and if the result has neither a reliable host-session signal nor a connected
    /// client, re-probes every 250 ms for up to 5 s; the last result is returned either way, so the
    /// caller still decides through ShouldDeferApply.
    /// </summary>
    private async Task<UpdateApplyReadiness> ResolveApplyReadinessAsync()
    {
        var last = GetApplyReadiness();
        // A connected client is enough to return early, because that result already settles
        // deferral without a host signal.
        if (last.HasReliableHostSessionSignal || last.HasConnectedClientSession)
        {
            return last;
        }

        // For example, a probe that stays unreliable for the whole window runs about 20 more times
        // before the warning below.
        using var timeout = new CancellationTokenSource(ApplyReadinessProbeTimeout);

        while (!timeout.IsCancellationRequested)
        {
            try
            {
                // Cancellation of the delay means the window has ended, which exits the loop
                // instead of throwing.
                await Task.Delay(ApplyReadinessProbeInterval, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            last = GetApplyReadiness();
            if (last.HasReliableHostSessionSignal || last.HasConnectedClientSession)
            {
                return last;
            }
        }

        // The best-effort result is still returned; only the log records that the signal never
        // became reliable.
        _logger?.LogWarning(
            "No reliable host active-session signal after {TimeoutMs}ms; continuing update apply decision with best-effort detail={Detail}",
            (int)ApplyReadinessProbeTimeout.TotalMilliseconds,
            last.Detail);

        return last;
    }

    /// <summary>
    /// A throwing probe becomes an Unknown result with no connected client, so readiness checks
    /// never throw.
    /// </summary>
    private UpdateApplyReadiness GetApplyReadiness()
    {
        try
        {
            return _applyReadinessProvider();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Active-session readiness probe failed");
            return UpdateApplyReadiness.Unknown("active-session probe threw", hasConnectedClientSession: false);
        }
    }

    /// <summary>
    /// Logged at every decision point, tagged by source, so the reason for each apply or deferral
    /// can be traced.
    /// </summary>
    private void LogApplyReadiness(string source, UpdateApplyReadiness readiness)
    {
        _logger?.LogInformation(
            "Update apply readiness ({Source}): reliableHostSignal={ReliableHostSignal} hostActiveSessions={HostActiveSessions} clientConnected={ClientConnected} detail={Detail}",
            source,
            readiness.HasReliableHostSessionSignal,
            readiness.HostActiveSessionCount,
            readiness.HasConnectedClientSession,
            readiness.Detail);
    }

    /// <summary>
    /// Callers reach this only after checking that _updateManager is not null, which the
    /// null-forgiving operator relies on.
    /// </summary>
    private void ApplyPreparedUpdate(
        VelopackAsset asset,
        string source,
        IReadOnlyList<string>? restartArgs)
    {
        // Only allowed arguments are forwarded to the relaunched process.
        var args = SafeRestartArgs(restartArgs);

        _logger?.LogInformation(
            "Applying prepared update ({Source}): version={Version} restartArgCount={RestartArgCount}",
            source, asset.Version, args.Length);

        // Hands the chosen package and filtered arguments to Velopack, which applies them and
        // restarts the app.
        _updateManager!.ApplyUpdatesAndRestart(asset, args);
    }

    /// <summary>
    /// Keeps only the exact "--background" argument and collapses duplicates; for example,
    /// ["--background", "--foo", "--background"] gives ["--background"], and null or empty input
    /// gives an empty array.
    /// </summary>
    private static string[] SafeRestartArgs(IReadOnlyList<string>? restartArgs)
    {
        if (restartArgs == null || restartArgs.Count == 0)
        {
            return Array.Empty<string>();
        }

        var args = new List<string>();
        foreach (var arg in restartArgs)
        {
            if (string.Equals(arg, "--background", StringComparison.Ordinal))
            {
                args.Add(arg);
            }
        }

        return args.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Uses the shared display formatter, and when it returns blank, falls back to the trimmed raw
    /// string, or to empty for null.
    /// </summary>
    private static string DisplayVersion(string rawVersion)
    {
        var displayVersion = Scry.Shared.Versioning.AppVersionFormat.ForDisplay(rawVersion);
        return string.IsNullOrWhiteSpace(displayVersion)
            ? rawVersion?.Trim() ?? string.Empty
            : displayVersion;
    }

    /// <summary>
    /// Compares the stored last-installed version, run through DisplayVersion, with the current
    /// version, and reports an update only when a previous value exists and differs; the current
    /// version is always stored afterwards.
    /// </summary>
    private static void TrackInstalledVersionIfNeeded(AnalyticsService? analytics)
    {
        var installedVersion = AppVersion.Current;
        // With no current version string, nothing is compared or stored.
        if (string.IsNullOrWhiteSpace(installedVersion))
        {
            return;
        }

        var lastInstalledVersion = DisplayVersion(HostSettingsStore.LastInstalledVersion);
        // For example, stored "1.2.0" and current "1.3.0" send both events; on a first run with
        // nothing stored, no event is sent.
        if (!string.IsNullOrWhiteSpace(lastInstalledVersion) &&
            !string.Equals(lastInstalledVersion, installedVersion, StringComparison.Ordinal))
        {
            analytics?.TrackUpdateInstalled(lastInstalledVersion, installedVersion);
            analytics?.TrackAppUpdated(lastInstalledVersion, installedVersion);
        }

        // Stored every time, so the same transition is reported only once.
        HostSettingsStore.LastInstalledVersion = installedVersion;
    }

    /// <summary>
    /// Runs Velopack's startup hooks. Failures (for example when the app
    /// wasn't installed via setup) are ignored.
    /// </summary>
    public static void HandleStartup()
    {
        // Velopack's startup hook handling, run through VelopackApp.Build().Run(); every exception
        // is swallowed so a run without setup still starts.
        try
        {
            VelopackApp.Build().Run();
        }
        catch
        {
        }
    }
}
