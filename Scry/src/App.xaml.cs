/*
 * Runs the desktop app's lifecycle: startup checks, logging and data migration, then a per-session
 * named mutex that decides whether this process owns the app. A second process forwards its args
 * over the single-instance pipe and exits, while the owner picks a launch shape from its args:
 * Settings only, the client window, or the default host runtime with tray icon, host control
 * client and presenters. The account facade is built once, off the UI thread, through
 * EnsureAccountAsync under _accountLock, and install-token sign-in waits for it. Window-opening
 * requests funnel through RouteAppOpen on the Dispatcher, and OnExit tears things down in
 * dependency order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Scry.Shared.Ipc;
using Scry.Services;
using Scry.Services.InstallTokens;
using Scry.Shared.Logging;
using Scry.Shell;
using Scry.Shared.State;
using Scry.Utilities;
using Scry.Views;

namespace Scry
{
    /// <summary>
    /// Main application class, managing lifecycle and global state.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The deep link this launch, or a launch forwarded to it, carried.
        /// </summary>
        internal PendingJoinLink PendingJoinLink { get; } = new PendingJoinLink();

        /// <summary>
        /// Form of the most recently accepted join link, held until ReportJoinLinkOpened sends it.
        /// Null means nothing is waiting. A second link accepted before the first is reported
        /// overwrites it, so only the latest form is sent.
        /// </summary>
        private string? _joinLinkFormToReport;

        /// <summary>
        /// Stores the link and its form but reports nothing yet. The analytics event waits for
        /// RouteAppOpen, which shows the window first, so a link accepted before any window exists
        /// is reported only when the user can see it.
        /// </summary>
        private void AcceptJoinLink(string link)
        {
            PendingJoinLink.Hold(link);
            _joinLinkFormToReport = JoinLinkArgs.FormOf(link);
        }

        /// <summary>Emits <c>join_link_opened</c> once, and only once the window is telling the user about it.</summary>
        private void ReportJoinLinkOpened()
        {
            var form = _joinLinkFormToReport;
            // Returning before the field is cleared keeps the form pending when analytics does not
            // exist yet, as in a Settings-only launch, so a later call can still report it.
            if (form is null || _analytics is null)
                return;
            // Cleared before Capture runs, so each accepted link is reported at most once, even if
            // Capture throws.
            _joinLinkFormToReport = null;
            _analytics.Capture("join_link_opened", new Dictionary<string, object>
            {
                ["form"] = form,
            });
        }

        private Mutex? _mutex;
        /// <summary>
        /// True only in the process whose Mutex constructor created the mutex. It gates
        /// ReleaseMutex in OnExit and stops EnsureAccountAsync from building a facade in a process
        /// that is only forwarding its args.
        /// </summary>
        private bool _ownsSingleInstanceMutex;
        private TrayIcon? _trayIcon;
        private ActivationService? _activation;
        private HostDeviceService? _device;
        private ClientDeviceService? _clientDevice;
        private AnalyticsService? _analytics;
        private BravelyAuthService? _auth;
        private IUpdateProvider? _updateProvider;
        private HostControlClient? _hostControlClient;
        private HostFileReceivePresenter? _hostFileReceivePresenter;
        private SharingBannerPresenter? _sharingBannerPresenter;
        /// <summary>
        /// Volatile because BuildAccountAsync publishes it from a thread-pool thread, while the UI
        /// thread and property readers take it without _accountLock.
        /// </summary>
        private volatile BravelyAccountObserver? _bravelyAccountObserver;
        private DiagnosticUploader? _diagnosticUploader;
        private ILogger<App>? _logger;
        /// <summary>
        /// The in-flight or last facade build. It is read and replaced only under _accountLock, so
        /// concurrent callers share one build instead of starting several.
        /// </summary>
        private Task<BravelyAccountObserver?>? _accountBuild;
        /// <summary>
        /// Set under _accountLock in OnExit. Once true, EnsureAccountAsync starts no new build and
        /// BuildAccountAsync will not publish what it built.
        /// </summary>
        private bool _accountShuttingDown;
        private readonly object _accountLock = new();
        private InstallTokenSignInCoordinator? _installTokens;
        /// <summary>
        /// 0 until the launch install-token attempt starts, then 1. Interlocked.Exchange flips it,
        /// so the attempt runs once even though both the client path and the host path can call
        /// RunLaunchInstallTokenAsync.
        /// </summary>
        private int _launchInstallTokenRan;
        /// <summary>
        /// The live client window, or null once it closes. Many members read it with ?. because it
        /// can be absent at any time.
        /// </summary>
        private ClientWindow? _clientWindow;
        private SettingsWindow? _settingsWindow;

        /// <summary>
        /// How long the launch token attempt may hold up the rest of launch. An attempt that takes
        /// longer keeps running in the background while polling starts.
        /// </summary>
        private static readonly TimeSpan LaunchInstallTokenWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The BravelyAccount object layer the WPF shell reads the session from.
        /// </summary>
        internal BravelyAccountObserver? BravelyAccountObserver => _bravelyAccountObserver;

        /// <summary>
        /// The sign-out sequence is shared for the app's lifetime. Its IsRunning flag is also read
        /// by the host's reconnect sync. A step that fails is logged and the sequence moves on to
        /// the next one.
        /// </summary>
        private readonly SignOutSequence _signOut = new(
            onStepFailed: (what, ex) => DiagnosticLogBuffer.Shared.Warn("App", $"Sign-out could not {what}; carrying on", ex));
        private Shared.Logging.FileLoggerProvider? _fileLoggerProvider;

        /// <summary>
        /// Null until ConfigureLogging succeeds, null again if it fails, and reset to null at the
        /// end of OnExit, so every caller reaches it with ?.
        /// </summary>
        public static ILoggerFactory? LoggerFactory { get; private set; }

        /// <summary>Signs out on the UI thread, running every step of the sign-out sequence.</summary>
        public Task SignOutAsync()
        {
            // Called from another thread, this re-enters itself on the Dispatcher.
            // InvokeAsync<Task> yields a Task<Task>, and Unwrap returns the inner sign-out task,
            // so callers wait for the whole sequence and not just for the dispatch.
            if (!Dispatcher.CheckAccess())
                return Dispatcher.InvokeAsync<Task>(SignOutAsync).Task.Unwrap();
            // SignOutParts exposes this app's windows and services as the steps the sequence
            // drives.
            return _signOut.RunAsync(new SignOutParts(this));
        }

        /// <summary>
        /// Signing back in turns advertising on again when this PC was advertising for the same user.
        /// </summary>
        private void ResumeHostingAfterSignIn()
        {
            // Runs on the auth service's SignedIn event. It is subscribed only in the host
            // runtime, after _device and _auth have been assigned.
            try
            {
                // Captured locally so the background task below uses the client seen at this
                // moment, even if OnExit nulls the field meanwhile.
                var control = _hostControlClient;
                if (control is null)
                    return;
                // The decision uses the persisted advertise setting, whether this device is
                // registered, the device's owner uid and the uid that just signed in. If the check
                // says no, advertising is left as it is.
                if (!SignOutSequence.ResumesHostingOnSignIn(
                        HostSettingsStore.AdvertiseEnabled,
                        _device!.IsRegistered,
                        _device.OwnerUid,
                        _auth!.SignedInUid))
                    return;
                // Fire-and-forget so the SignedIn handler does not wait on the host pipe. A
                // failure is logged inside the task and never reaches the event raiser.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await control.SetAdvertisingAsync(true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogBuffer.Shared.Warn("App", "Advertising again after sign-in failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // The outer catch covers reading the settings store and the device and auth state;
                // none of it is allowed to throw back into the SignedIn event.
                DiagnosticLogBuffer.Shared.Warn("App", "Could not decide whether to advertise again after sign-in", ex);
            }
        }

        /// <summary>
        /// The launch's own args with any install token stripped, followed by the normalized startup args.
        /// </summary>
        internal static string[] ComposeStartupArgs(IEnumerable<string> wpfArgs, IEnumerable<string> normalized)
            => InstallTokenArgs.Strip(wpfArgs).Concat(normalized).Distinct().ToArray();

        /// <summary>
        /// The combined startup args, for the banner and the debug log. <c>--install-token</c>'s value
        /// is a credential (enough to sign in), so it is redacted here; nothing else is masked.
        /// </summary>
        internal static string StartupArgsLogText(IEnumerable<string> args)
            => string.Join(" ", InstallTokenArgs.RedactForLog(args)
                .Select(arg => arg.Replace('\r', ' ').Replace('\n', ' ')));

        /// <summary>
        /// Order matters here. The ensurer runs before logging exists, logging comes before the
        /// migrations and exception reporters that log, and the mutex check comes before any
        /// service or window, so a forwarding second process builds nothing.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The ensurer's failure is held back because no logger exists yet. It is logged right
            // after ConfigureLogging.
            Exception? ensurerError = null;
            try
            {
                ServiceEnsurer.EnsureInstalled();
            }
            catch (Exception ex)
            {
                ensurerError = ex;
            }

            ConfigureLogging();

            // Logged here because _logger only exists after ConfigureLogging.
            if (ensurerError != null)
                _logger?.LogError(ensurerError, "ServiceEnsurer (host-service install check) failed at startup; 'Advertise this PC' may not work");

            // Migrate data from the legacy app-data location.
            LegacyAppDataMigrator.Run(LoggerFactory?.CreateLogger(typeof(LegacyAppDataMigrator)));

            // Migrate the client's sign-in state out of the legacy settings.
            ClientDeviceService.MigrateFromLegacyIfNeeded();

            // Apply the persisted verbose-diagnostics toggle to both sinks.
            ApplyVerboseDiagnosticsLevel();

            // Wired after logging so the handlers can log. _analytics is still null here, so until
            // a branch below creates it, the handlers log without reporting.
            WireUnhandledExceptionReporters();

            var combinedArgs = ComposeStartupArgs(e.Args, Program.NormalizedStartupArgs);
            // The forwarded args keep any join link, because the running instance has to act on
            // it. Only the copy used here for logging and window intent has the links removed.
            var forwardArgs = combinedArgs;
            var joinLink = JoinLinkArgs.Extract(combinedArgs);
            combinedArgs = JoinLinkArgs.WithoutLinks(combinedArgs);

            _logger?.LogInformation("Scry {Version} starting (args=[{Args}])", Constants.Version, StartupArgsLogText(combinedArgs));
            // Logs which of three states the launch token is in: left in the token file, held in
            // memory, or the recorded problem text.
            if (Program.LaunchInstallTokenRequested)
            {
                _logger?.LogInformation("Launch carried --install-token: {What}",
                    Program.LaunchInstallTokenLeftInFile
                        ? "the token is waiting in the token file"
                        : Program.LaunchInstallToken != null
                            ? "a token is held in memory for sign-in"
                            : Program.LaunchInstallTokenProblem);
            }

            LogStartupBanner(combinedArgs);

            // initiallyOwned is true, and createdNew is false when another process in this logon
            // session already created the mutex. "Local\" scopes the name to the session, so other
            // users' sessions each get their own instance.
            _mutex = new Mutex(true, "Local\\Scry_SingleInstance", out var createdNew);
            if (!createdNew)
            {
                // Another instance owns the app: hand it this launch's args and exit.
                _ownsSingleInstanceMutex = false;
                // A bare relaunch forwards "--show-client", so clicking the app again brings up
                // the running instance's window.
                var forwarded = forwardArgs.Length != 0 ? forwardArgs : new[] { "--show-client" };
                // A token waiting in the file is handed over as flags, not as a value. Example:
                // ["--show-client"] becomes ["--show-client","--check-install-token"] after
                // Distinct drops the repeated flag.
                if (Program.LaunchInstallTokenLeftInFile)
                {
                    forwarded = forwarded.Concat(new[] { "--check-install-token", "--show-client" }).Distinct().ToArray();
                }
                else if (Program.TakeLaunchInstallToken() != null)
                {
                    _logger?.LogWarning("The install token could not be left for the running Scry ({Problem}); paste it on the sign-in screen instead",
                        Program.LaunchInstallTokenProblem);
                }

                var didForward = SingleInstancePipe.TryForwardArgs(forwarded, LoggerFactory?.CreateLogger("SingleInstancePipe"));
                // The dialog appears only when forwarding failed and the args asked for neither a
                // window nor a background start. A failed window-open request exits silently with
                // a log line.
                if (!didForward && !IsWindowOpenIntent(forwarded) && !forwarded.Contains("--background"))
                {
                    MessageBox.Show("Scry is already running.\nCheck your system tray.", "Scry", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (!didForward)
                {
                    _logger?.LogInformation("Second-instance window-open intent could not forward; exiting silently (NAVW-13).");
                }
                // This process never owned the mutex, so OnExit disposes the handle without
                // releasing it. The return keeps any service from being created.
                Shutdown();
                return;
            }

            _ownsSingleInstanceMutex = true;
            UrlSchemeRegistration.EnsureRegistered();
            // Held before any window exists, so the window opened later in startup can pick it up.
            if (joinLink != null)
                AcceptJoinLink(joinLink);

            // The pipe server hands args over on its own thread. Dispatcher.Invoke runs
            // HandleForwardedArgs on the UI thread and blocks the pipe thread until it finishes.
            SingleInstancePipe.StartServer(
                args => Dispatcher.Invoke(() => HandleForwardedArgs(args)),
                LoggerFactory?.CreateLogger("SingleInstancePipe"));

            var intent = ResolveStartupWindowIntent(combinedArgs);
            switch (intent.Kind)
            {
                // Settings-only launch: just the client device service and the window, with no
                // auth or analytics. Closing the window ends the app.
                case StartupWindowIntentKind.Settings:
                    _clientDevice = new ClientDeviceService();
                    var settings = new SettingsWindow(null, intent.SettingsPaneId);
                    settings.Closed += (_, _) => Shutdown();
                    settings.Show();
                    break;

                // Login and Client share one path: client services and the account facade, but no
                // tray, host control client or update provider. Closing the client window ends the
                // app.
                case StartupWindowIntentKind.Login:
                case StartupWindowIntentKind.Client:
                    var clientRuntimeConfig = ConfigLoader.Load();
                    _clientDevice = new ClientDeviceService();
                    _device = new HostDeviceService(LoggerFactory?.CreateLogger<HostDeviceService>());
                    _activation = new ActivationService(_device, LoggerFactory?.CreateLogger<ActivationService>());
                    // The client path gives analytics the client device service, while the host
                    // path below passes the host device service.
                    _analytics = new AnalyticsService(clientRuntimeConfig, _activation, _clientDevice);
                    _auth = new BravelyAuthService(clientRuntimeConfig, LoggerFactory?.CreateLogger<BravelyAuthService>());
                    _auth.AttachAnalytics(_analytics);
                    _ = Task.Run(InitErrorFirehoseAsync);
                    _activation.AttachAuthService(_auth);
                    _activation.AttachAnalytics(_analytics);
                    // Build the account facade, and let a token from this same launch sign in once it exists.
                    SetUpInstallTokens();
                    _ = EnsureAccountAsync();
                    _ = RunLaunchInstallTokenWhenAccountReadyAsync();
                    // The session controller is supplied as a callback, so each upload reads
                    // whichever client window is open at that moment.
                    _diagnosticUploader = WpfDiagnostics.CreateUploader(
                        _auth,
                        () => _clientWindow?.GetActiveSessionController(),
                        LoggerFactory?.CreateLogger<DiagnosticUploader>());
                    var clientWindow = new ClientWindow();
                    _clientWindow = clientWindow;
                    // Clears the field before shutting down, so nothing touches the closed window
                    // during OnExit.
                    clientWindow.Closed += (_, _) =>
                    {
                        _clientWindow = null;
                        Shutdown();
                    };
                    clientWindow.Show();
                    break;

                // No window flag: the host runtime with tray icon, host control client, update
                // checks and the shell's other services.
                default:
                    var runtimeConfig = ConfigLoader.Load();
                    var hostLoggerFactory = LoggerFactory;
                    _device = new HostDeviceService(hostLoggerFactory?.CreateLogger<HostDeviceService>());
                    // The client account service exists in the host runtime too, since the tray can open the client.
                    _clientDevice = new ClientDeviceService();
                    _activation = new ActivationService(_device, hostLoggerFactory?.CreateLogger<ActivationService>());
                    _analytics = new AnalyticsService(runtimeConfig, _activation, _device);
                    _auth = new BravelyAuthService(runtimeConfig, hostLoggerFactory?.CreateLogger<BravelyAuthService>());
                    // Wire device_id/device_name so sign-in can be tied to this machine.
                    _auth.AttachDeviceContext(
                        deviceIdProvider: () => _device.DeviceId,
                        deviceNameProvider: () => _device.DeviceName ?? Environment.MachineName);
                    _activation.AttachAuthService(_auth);
                    _activation.AttachAnalytics(_analytics);
                    _auth.AttachAnalytics(_analytics);

                    // Signing back in resumes the advertising this PC had.
                    _auth.SignedIn += ResumeHostingAfterSignIn;

                    SetUpInstallTokens();

                    // Must run after _analytics is assigned, because the event and the install-id
                    // seeding both read it.
                    EmitAppFirstOpenedIfNeeded();

                    _ = Task.Run(InitErrorFirehoseAsync);

                    _hostControlClient = new HostControlClient(
                        uiVersion: Constants.Version,
                        logger: hostLoggerFactory?.CreateLogger<HostControlClient>());
                    // Re-push every setting the host honours after each (re)connect. Each command is
                    // independent so a failure logs and skips alone.
                    _hostControlClient.OnConnectedSyncSettings = async ct =>
                    {
                        try { await _hostControlClient.SetHostAudioStreamingAsync(HostSettingsStore.HostAudioStreamingEnabled, ct).ConfigureAwait(false); }
                        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("App", "OnConnectedSyncSettings host audio resend failed", ex); }
                        try { await _hostControlClient.SetHostMicrophoneSharingAsync(HostSettingsStore.HostMicrophoneSharingEnabled, ct).ConfigureAwait(false); }
                        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("App", "OnConnectedSyncSettings host microphone resend failed", ex); }
                        try { await _hostControlClient.SetPreferredDisplayAsync(HostSettingsStore.PreferredDisplayDeviceName, ct).ConfigureAwait(false); }
                        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("App", "OnConnectedSyncSettings preferred display resend failed", ex); }
                        try
                        {
                            // Never while a sign-out is running.
                            if (!_signOut.IsRunning
                                && SignOutSequence.ResumesHostingOnSignIn(
                                    HostSettingsStore.AdvertiseEnabled,
                                    _device.IsRegistered,
                                    _device.OwnerUid,
                                    _auth.SignedInUid))
                            {
                                await _hostControlClient.SetAdvertisingAsync(true, ct).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("App", "OnConnectedSyncSettings advertising resend failed", ex); }
                    };
                    // A viewer switched displays: remember it so it survives a restart.
                    _hostControlClient.PreferredDisplayChanged += body =>
                    {
                        try
                        {
                            HostSettingsStore.PreferredDisplayDeviceName = body.DeviceName;
                        }
                        catch (Exception ex)
                        {
                            DiagnosticLogBuffer.Shared.Warn("App", "Saving the display a viewer switched to failed", ex);
                        }
                    };
                    // Started only after OnConnectedSyncSettings and the event handler are
                    // assigned, so the very first connection is synced and observed.
                    _hostControlClient.Start();
                    // Both presenters subscribe to the host control client, which is why OnExit
                    // disposes them before it.
                    _hostFileReceivePresenter = new HostFileReceivePresenter(
                        _hostControlClient,
                        hostLoggerFactory?.CreateLogger<HostFileReceivePresenter>());
                    _sharingBannerPresenter = new SharingBannerPresenter(
                        _hostControlClient,
                        hostLoggerFactory?.CreateLogger<SharingBannerPresenter>());
                    _updateProvider = CreateUpdateProvider();
                    _diagnosticUploader = WpfDiagnostics.CreateUploader(
                        _auth,
                        () => _clientWindow?.GetActiveSessionController(),
                        hostLoggerFactory?.CreateLogger<DiagnosticUploader>());
                    _trayIcon = new TrayIcon(
                        _activation,
                        _device,
                        _analytics,
                        _auth,
                        _hostControlClient,
                        _updateProvider,
                        hostLoggerFactory?.CreateLogger<TrayIcon>());
                    _trayIcon.InitializeTray();
                    // Not awaited. OnStartup returns so the Dispatcher can run, while the
                    // account-dependent steps continue on their own.
                    _ = CompleteStartupAfterAccountAsync(combinedArgs);
                    break;
            }
        }

        /// <summary>
        /// The launch work that has to wait for the started account, then the work after it: a token
        /// from the command line, the launch event, the background refresh and the update checks.
        /// </summary>
        private async Task CompleteStartupAfterAccountAsync(string[] startupArgs)
        {
            // A failed build already returns null. This catch covers anything thrown past that
            // handling, so the token check, launch event and update checks still run.
            try { await EnsureAccountAsync(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Account facade build threw past its own handling; continuing startup on the hold");
            }
            // The token attempt comes before the launch event and window. It waits at most
            // LaunchInstallTokenWait, so a slow sign-in does not hold up the window for long.
            await RunLaunchInstallTokenAsync();
            _analytics?.TrackAppLaunched();
            _activation?.StartBackgroundRefresh();
            if (_updateProvider != null)
            {
                // Not awaited. The first check runs alongside the periodic timer.
                _ = _updateProvider.CheckAndApplyAsync(startupArgs);
                _updateProvider.StartPeriodicChecks();
            }
            // A "--background" launch stays in the tray. Any other launch opens the client window
            // through the same route a tray click uses.
            if (!startupArgs.Contains("--background"))
                RouteAppOpen();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _logger?.LogInformation("Scry shutting down (exitCode={ExitCode})", e.ApplicationExitCode);
            // Stopped first, so no forwarded launch can open a window in the middle of teardown.
            SingleInstancePipe.StopServer();
            _installTokens?.Dispose();

            // The tray goes first, because its menu can call into the services disposed below.
            _trayIcon?.Dispose();
            _trayIcon = null;

            // Stop the presenters before the HostControlClient they listen to is torn down.
            if (_hostFileReceivePresenter != null)
            {
                try { _hostFileReceivePresenter.Dispose(); }
                catch (Exception ex) { Debug.WriteLine($"[App] HostFileReceivePresenter.Dispose failed: {ex.Message}"); }
                _hostFileReceivePresenter = null;
            }
            if (_sharingBannerPresenter != null)
            {
                try { _sharingBannerPresenter.Dispose(); }
                catch (Exception ex) { Debug.WriteLine($"[App] SharingBannerPresenter.Dispose failed: {ex.Message}"); }
                _sharingBannerPresenter = null;
            }

            if (_hostControlClient != null)
            {
                // OnExit is synchronous, so the async dispose is waited on here. A failure is only
                // written to the debug output, so the remaining teardown still runs.
                try { _hostControlClient.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                catch (Exception ex) { Debug.WriteLine($"[App] HostControlClient dispose failed: {ex.Message}"); }
                _hostControlClient = null;
            }

            // Background refresh and periodic update checks stop before the activation service is
            // disposed further down.
            _activation?.StopBackgroundRefresh();
            _updateProvider?.StopPeriodicChecks();

            // A build still running could finish after the disposed check below would have skipped it.
            // Take the task under the lock and wait it out before reading what it left behind.
            Task<BravelyAccountObserver?>? building;
            // Setting the flag under the same lock that BuildAccountAsync publishes under means no
            // build can publish after this point.
            lock (_accountLock)
            {
                _accountShuttingDown = true;
                building = _accountBuild;
            }
            // Waits at most 3 seconds, and only when nothing was published. A build that finishes
            // during the wait sees the flag, does not publish and disposes its own observer, so
            // the wait gives that dispose a chance to finish before exit.
            if (_bravelyAccountObserver is null && building is { IsCompleted: false })
            {
                try { building.Wait(TimeSpan.FromSeconds(3)); } catch { /* a faulted build must not stop the exit */ }
            }
            if (_bravelyAccountObserver != null)
            {
                try { _bravelyAccountObserver.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                catch (Exception ex) { Debug.WriteLine($"[App] BravelyAccountObserver dispose failed: {ex.Message}"); }
                _bravelyAccountObserver = null;
            }

            // Releases only a mutex this process owns. ReleaseMutex throws ApplicationException
            // when the calling thread does not own it, which the catch absorbs.
            if (_ownsSingleInstanceMutex)
            {
                try { _mutex?.ReleaseMutex(); }
                catch (ApplicationException) { /* already released — benign */ }
            }
            _mutex?.Dispose();
            try { _activation?.Dispose(); } catch { /* best-effort */ }
            // The factory is disposed before the file provider it was given, and the static is
            // cleared afterwards so late callers see null rather than a disposed factory.
            try { LoggerFactory?.Dispose(); } catch { /* nothing to flush */ }
            try { _fileLoggerProvider?.Dispose(); } catch { /* already closed the writer */ }
            LoggerFactory = null;
            base.OnExit(e);
        }

        /// <summary>
        /// Initialize the BravelyAccount error firehose, off the UI thread.
        /// </summary>
        /// <remarks>
        /// Failure is non-fatal and only logged. When the geo probe fails, the region defaults to non-EU.
        /// </remarks>
        private async Task InitErrorFirehoseAsync()
        {
            try
            {
                var storage = BravelyStorageFactory.CreateDefault("scry");
                // An empty install id is passed when analytics was never created.
                var installId = _analytics?.DeviceDistinctId ?? string.Empty;
                var appVersion = AppVersion.Current.ToString();
                var osVersion = Environment.OSVersion.VersionString;

                // Everything below depends on the shared client, so a failure here lands in the
                // outer catch and the consent and bridge steps are skipped.
                await ErrorFirehoseClient.InitializeSharedAsync(
                    storage,
                    installId,
                    "scry",
                    "windows",
                    appVersion,
                    osVersion);

                // Geo probe with a 6 s timeout; any failure defaults to non-EU.
                GeoResult geo;
                try
                {
                    // The probe gets 6 seconds. A timeout surfaces as a cancellation exception and
                    // takes the non-EU default below like any other failure.
                    using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    geo = await new GeoProbeClient().ProbeAsync(probeCts.Token);
                }
                catch (Exception ex)
                {
                    geo = new GeoResult(Region: string.Empty, IsInEu: false);
                    DiagnosticLogBuffer.Shared.Warn("App", "Error firehose geo probe failed (non-fatal; defaulting to non-EU)", ex);
                }

                try
                {
                    // Gets the geo result either way, real or the default; a throw leaves the
                    // stored consent as it was.
                    await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(geo);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("App", "Resolving the error report region default threw; nothing was changed", ex);
                }

                // Surface a corrupt consent record instead of showing off-by-default as if no choice had been made.
                try
                {
                    if (await ErrorFirehoseClient.Shared.Consent.IsUnreadableAsync())
                    {
                        DiagnosticLogBuffer.Shared.Warn(
                            "App",
                            "The error report choice cannot be read on this PC; reports stay off until it is made again in Settings");
                    }
                }
                catch
                {
                    // Reading the choice is best-effort.
                }

                // Bridge DiagnosticLogBuffer warn/error entries into BravelyAccount's diagnostic buffer.
                DiagnosticLogBuffer.FirehoseBridge = (level, cat, msg, ex) =>
                {
                    try
                    {
                        var fc = BravelyAccount.Diagnostics.DiagnosticLogBuffer.Shared;
                        // Only the exact level "warn" maps to Warn. Every other level that reaches
                        // the bridge is forwarded as Error.
                        if (level == "warn")
                            fc.Warn(cat, msg, ex);
                        else
                            fc.Error(cat, msg, ex);
                    }
                    catch
                    {
                        // The bridge must never throw back into the buffer.
                    }
                };
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("App", "ErrorFirehoseClient init failed (non-fatal)", ex);
            }
        }

        /// <summary>
        /// Returns the published facade if there is one; null during shutdown or in a non-owning
        /// process; the running build if one is in flight; otherwise a new build. A build that
        /// ended in null counts as completed, so the next call retries.
        /// </summary>
        internal Task<BravelyAccountObserver?> EnsureAccountAsync()
        {
            string? installId;
            lock (_accountLock)
            {
                var existing = _bravelyAccountObserver;
                if (existing is not null)
                    return Task.FromResult<BravelyAccountObserver?>(existing);

                // No facade is built during shutdown or in an instance that does not own the app.
                if (_accountShuttingDown || !_ownsSingleInstanceMutex)
                    return Task.FromResult<BravelyAccountObserver?>(null);

                if (_accountBuild is { IsCompleted: false } inFlight)
                    return inFlight;
                // Read under the lock, before Task.Run, so the build uses the install id as it was
                // at this call.
                installId = _analytics?.DeviceDistinctId;
                return _accountBuild = Task.Run(() => BuildAccountAsync(installId));
            }
        }

        /// <summary>
        /// Builds the facade off the UI thread, publishes it, then takes the snapshot on the Dispatcher.
        /// </summary>
        private async Task<BravelyAccountObserver?> BuildAccountAsync(string? installId)
        {
            BravelyAccountObserver observer;
            try
            {
                // ConfigureAwait(false) keeps the rest of the method off the UI thread until the
                // explicit Dispatcher hop below.
                observer = await BravelyAccountObserver.CreateAsync(installId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Returning null is not cached as a result: _accountBuild is complete, so the next
                // EnsureAccountAsync call starts a fresh build.
                _logger?.LogError(ex, "Account facade build failed; the shell holds and asks again");
                return null;
            }

            // Publishing under _accountLock pairs with OnExit setting _accountShuttingDown under
            // the same lock, so a build never publishes after shutdown began.
            lock (_accountLock)
            {
                if (!_accountShuttingDown)
                    _bravelyAccountObserver = observer;
            }
            // When the reference does not match, the flag blocked publication. The observer
            // belongs to no one else, so it is disposed here.
            if (!ReferenceEquals(_bravelyAccountObserver, observer))
            {
                try { await observer.DisposeAsync().ConfigureAwait(false); }
                catch { /* not published because the app is shutting down */ }
                return null;
            }

            // Awaited, so the returned task completes only after the auth service has bound to the
            // new manager on the UI thread.
            await Dispatcher.InvokeAsync(() => _auth?.BindToCurrentManagerAndSnapshot());
            return observer;
        }

        private void ConfigureLogging()
        {
            try
            {
                // The file sink logs Information and up by default, and Debug and up for the app's
                // own category.
                _fileLoggerProvider = new FileLoggerProvider(
                    AppPaths.LogsDirectoryTrusted,
                    appSlug: "scry",
                    minLevel: LogLevel.Information,
                    categoryMinimums: new Dictionary<string, LogLevel>
                    {
                        ["Scry"] = LogLevel.Debug
                    }
                );

                LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
                {
                    // Allow Debug in the builder globally; filter by category below.
                    builder.SetMinimumLevel(LogLevel.Debug);

                    // Default categories: Information+. Our "Scry" category: Debug+. SIPSorcery: Warning+.
                    builder.AddFilter("Default", LogLevel.Information);
                    // Category filters match by prefix, so a logger such as Scry.Services.X passes
                    // at Debug, while SIPSorcery categories pass only from Warning.
                    builder.AddFilter("Scry", LogLevel.Debug);
                    builder.AddFilter("SIPSorcery", LogLevel.Warning);

                    builder.AddProvider(_fileLoggerProvider);

                    // Single-line console output with millisecond timestamps, so each log call is
                    // one line.
                    builder.AddSimpleConsole(options =>
                    {
                        options.IncludeScopes = false;
                        options.SingleLine = true;
                        options.TimestampFormat = "HH:mm:ss.fff ";
                    });
                });

                _logger = LoggerFactory.CreateLogger<App>();
            }
            catch
            {
                // A logging failure must not take the app down.
                LoggerFactory = null;
                // With both set to null the app runs without logging; every later use goes through
                // ?.
                _logger = null;
            }
        }

        private async Task RunLaunchInstallTokenAsync()
        {
            // Without a coordinator this returns before the flag is set, so a later call with a
            // coordinator can still run. The exchange lets only the first caller through.
            if (_installTokens is null || Interlocked.Exchange(ref _launchInstallTokenRan, 1) == 1)
                return;

            // Sign in with this launch's token, or check the token file; wait a bounded time, then keep polling.
            var launchToken = Program.TakeLaunchInstallToken();
            Task check = launchToken is { }
                ? Task.Run(() => _installTokens.SignInAsync(launchToken, InstallTokenOrigin.Argument))
                : Task.Run(() => _installTokens.CheckFileAsync());
            try
            {
                // WhenAny resumes when the check ends or after 10 seconds, whichever comes first.
                // For example, a check done in 2 seconds lets launch continue at 2 seconds, while
                // one still running at 10 seconds keeps going alongside polling.
                await Task.WhenAny(check, Task.Delay(LaunchInstallTokenWait));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("The launch install token check threw {Type}", ex.GetType().Name);
            }
            // Polling starts in every case, even when the launch attempt is still running or has
            // failed.
            _installTokens.StartPolling();
        }

        /// <summary>
        /// The client path's counterpart to CompleteStartupAfterAccountAsync: same wait for the
        /// facade, then the same once-only token run.
        /// </summary>
        private async Task RunLaunchInstallTokenWhenAccountReadyAsync()
        {
            try { await EnsureAccountAsync(); }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Account facade build threw past its own handling; the install token check still runs");
            }
            await RunLaunchInstallTokenAsync();
        }

        /// <summary>
        /// These getters return null until the startup branch creates the service. Which ones exist
        /// depends on the branch; a Settings-only launch has only the client device service.
        /// </summary>
        public HostDeviceService? TryGetDevice() => _device;
        public ClientDeviceService? TryGetClientDevice() => _clientDevice;
        /// <summary>
        /// The activation service also serves as the paywall provider.
        /// </summary>
        public IPaywallProvider? TryGetPaywallProvider() => _activation;
        public ActivationService? TryGetActivation() => _activation;
        public AnalyticsService? TryGetAnalytics() => _analytics;

        /// <summary>The install id; same value as <see cref="AnalyticsService.DeviceDistinctId"/>.</summary>
        public string? TryGetInstallId() => _analytics?.DeviceDistinctId;
        public BravelyAuthService? TryGetAuth() => _auth;

        internal InstallTokenSignInCoordinator? TryGetInstallTokens() => _installTokens;

        /// <summary>
        /// Build the install-token coordinator with the token file of the current user, handing sign-in
        /// to the auth service.
        /// </summary>
        private void SetUpInstallTokens()
        {
            // Runs once per process, and only after the auth service exists. A second call, or a
            // Settings-only launch without auth, does nothing.
            if (_installTokens != null || _auth is null)
                return;
            // Captured so the sign-in callback keeps using this auth service whatever later
            // happens to the field.
            var auth = _auth;
            _installTokens = new InstallTokenSignInCoordinator(
                InstallTokenFile.ForCurrentUser(),
                AccountStateForInstallTokens,
                (token, options, ct) => auth.SignInWithInstallTokenAsync(token, options, ct),
                LoggerFactory?.CreateLogger<InstallTokenSignInCoordinator>());
            // AttemptEnded may fire off the UI thread. The hand-over is queued on the Dispatcher
            // and not awaited.
            _installTokens.AttemptEnded += ended =>
                _ = Dispatcher.InvokeAsync(() => InstallTokenHandOver.HandleAsync(ended, new InstallTokenShell(this)));
            // Ending the session also stops the token polling.
            auth.SignedOut += _installTokens.OnSignedOut;
        }

        /// <summary>
        /// Computed on each call from the current manager, so the coordinator sees sign-ins that
        /// happen after it was created; the manager is null until the facade is published.
        /// </summary>
        private InstallTokenAccountState AccountStateForInstallTokens()
            => InstallTokenAccountStates.For(_bravelyAccountObserver?.Manager);

        /// <summary>
        /// Gives the token hand-over a narrow view of the shell. Each member goes through the
        /// current client window and does nothing when it is closed.
        /// </summary>
        private sealed class InstallTokenShell : IInstallTokenShell
        {
            private App app;

            public InstallTokenShell(App app) => this.app = app;

            public bool HasWindow => app._clientWindow is not null;
            public void RouteAppOpen() => app.RouteAppOpen();
            public Task CompleteSignInAsync(AuthResult auth)
                => app._clientWindow?.CompleteInstallTokenSignInAsync(auth) ?? Task.CompletedTask;
            public void ShowRejected(string message) => app._clientWindow?.ShowInstallTokenRejected(message);
        }

        /// <summary>
        /// The steps the sign-out sequence runs against this app's windows and services.
        /// </summary>
        private sealed class SignOutParts : SignOutSequence.IParts
        {
            private readonly App _app;

            public SignOutParts(App app) => _app = app;

            public Task EndViewerSessionAsync()
                => _app._clientWindow?.EndViewerSessionForSignOutAsync() ?? Task.CompletedTask;

            public HostStatusBody? HostStatus => _app._hostControlClient?.CurrentStatus;

            public Task EndHostSessionAsync()
                => _app._hostControlClient?.EndActiveSessionAsync(CancellationToken.None) ?? Task.CompletedTask;

            public Task StopAdvertisingAsync()
                => _app._hostControlClient?.SetAdvertisingAsync(false, CancellationToken.None) ?? Task.CompletedTask;

            public void StopDeviceList() => _app._clientWindow?.StopDeviceListForSignOut();

            public Task SignOutAccountAsync() => _app._auth!.SignOutAsync();

            /// <summary>
            /// Local cleanup: forgets the signed-in client user, deactivates licensing and records
            /// the sign-out event.
            /// </summary>
            public void ForgetAccountLocally()
            {
                _app._clientDevice?.ClearSignedInUser();
                _app._activation?.DeactivateAsync();
                _app._analytics?.TrackSignOut();
            }

            /// <summary>
            /// Closes Settings and routes through RouteAppOpen, so the user lands on the client
            /// window whatever was open before.
            /// </summary>
            public void ReturnToSignIn()
            {
                _app._clientWindow?.ReturnToSignInAfterSignOut();
                _app._settingsWindow?.Close();
                _app.RouteAppOpen();
            }
        }

        /// <summary>
        /// Replace the update provider with a fresh one and start its periodic checks.
        /// </summary>
        public IUpdateProvider RecreateUpdateProvider()
        {
            // The old provider's timer is stopped before it is replaced, so two providers never
            // run periodic checks at once.
            _updateProvider?.StopPeriodicChecks();
            _updateProvider = CreateUpdateProvider();
            _updateProvider.StartPeriodicChecks();
            return _updateProvider;
        }

        /// <summary>
        /// The provider is given two callbacks: one asking whether an update may be applied now,
        /// and one that ends the client's session before applying.
        /// </summary>
        private IUpdateProvider CreateUpdateProvider()
            => new VelopackUpdateProvider(
                _analytics,
                LoggerFactory?.CreateLogger<VelopackUpdateProvider>(),
                GetUpdateApplyReadiness,
                EndActiveSessionsForUpdateAsync);

        private Task EndActiveSessionsForUpdateAsync()
            => _clientWindow?.EndActiveSessionForUpdateAsync() ?? Task.CompletedTask;

        /// <summary>
        /// Whether an update may be applied now, from the host's session count and the client's live session.
        /// </summary>
        private UpdateApplyReadiness GetUpdateApplyReadiness()
        {
            // Read first, so every outcome below carries the client's live-session state.
            var clientSessionLive = IsClientSessionConnectedForUpdate();
            var control = _hostControlClient;
            // Client-only and Settings-only launches have no host control client, so host
            // readiness is unknown, tagged with a fixed reason.
            if (control is null)
                return UpdateApplyReadiness.Unknown("host-control-not-created", clientSessionLive);

            var status = control.CurrentStatus;
            // A disconnected client, or a status the app writes itself, describes no real host.
            // Its session count is not trusted and readiness is reported as unknown with that
            // label.
            if (!control.IsConnected || IsSyntheticHostStatus(status.StatusLabel))
                return UpdateApplyReadiness.Unknown(status.StatusLabel, clientSessionLive);

            return UpdateApplyReadiness.FromHostStatus(status.ActiveSessionCount, status.StatusLabel, clientSessionLive);
        }

        private bool IsClientSessionConnectedForUpdate()
        {
            try
            {
                // The update provider may call from a background thread. Dispatcher.Invoke blocks
                // that thread until the UI thread reads the session. Any failure counts as no live
                // session.
                if (Dispatcher.CheckAccess())
                    return _clientWindow?.GetActiveSessionController()?.IsSessionLive ?? false;
                return Dispatcher.Invoke(() => _clientWindow?.GetActiveSessionController()?.IsSessionLive ?? false);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Update active-session probe could not read client session state");
                return false;
            }
        }

        /// <summary>
        /// Exact ordinal matches against the two labels that stand in for a real host report. Any
        /// other text counts as host data.
        /// </summary>
        private static bool IsSyntheticHostStatus(string label)
            => string.Equals(label, "Connecting to host service...", StringComparison.Ordinal)
               || string.Equals(label, "Host service unavailable", StringComparison.Ordinal);

        /// <summary>The live update provider, if one was created.</summary>
        public IUpdateProvider? TryGetUpdateProvider() => _updateProvider;

        public void ShowTrayBalloon(string title, string message)
        {
            _trayIcon?.ShowBalloon(title, message);
        }

        /// <summary>Sets the upgrade chip in the tray menu.</summary>
        public void UpdateTrayTrialChip(string chipText)
            => _trayIcon?.SetTrialChip(chipText);

        /// <summary>Trial-chip click: open ClientWindow and go to its offers.</summary>
        public void ShowClientWindowOffers()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ShowClientWindowOffers));
                return;
            }

            // Goes through RouteAppOpen first, so the window exists before the offers are shown in
            // it.
            RouteAppOpen();
            _clientWindow?.ShowOffersFromChip();
        }

        /// <summary>Wordmark bracket click: open ClientWindow and show the Unlock Scry Pro offers.</summary>
        public void ShowUnlockScryPro()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ShowUnlockScryPro));
                return;
            }

            RouteAppOpen();
            _clientWindow?.ShowUnlockRowOffers();
        }

        public FileLoggerProvider? TryGetFileLoggerProvider() => _fileLoggerProvider;

        public HostControlClient? TryGetHostControlClient() => _hostControlClient;


        public DiagnosticUploader? TryGetDiagnosticUploader() => _diagnosticUploader;

        /// <summary>
        /// Opens the client window through <see cref="RouteAppOpen"/>.
        /// </summary>
        public void ShowClientWindow()
            => RouteAppOpen();

        /// <summary>
        /// Every place that opens Scry — a launch, a tray click, a forwarded launch — goes through here:
        /// show the client window, report a pending join link and refresh the account UI.
        /// </summary>
        public void RouteAppOpen()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RouteAppOpen));
                return;
            }

            ShowClientWindowCore();
            ReportJoinLinkOpened();
            _clientWindow?.RefreshAccountUiPublic();
        }

        /// <summary>
        /// The tray's "Allow a support session" path: opens the window and shows the allow-connect sheet over it.
        /// </summary>
        public void ShowSupportSession()
        {
            // Re-queued onto the Dispatcher when called off the UI thread, like the other entry
            // points.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ShowSupportSession));
                return;
            }

            RouteAppOpen();
            // Without a window, auth or analytics the sheet is skipped after the window opens. The
            // host control client may be null, as in the client-only launch.
            if (_clientWindow is not { } window || _auth is null || _analytics is null)
                return;
            var view = new AllowConnectView(_auth, _analytics, _hostControlClient);
            // The sheet task is not awaited. dismissOnScrim false means a click outside does not
            // close it.
            window.ModalHost.ShowSheetAsync(view, dismissOnScrim: false);
        }

        /// <summary>
        /// The tray's "Join a session" entry point: opens the window and the join sheet once it is ready.
        /// </summary>
        public void ShowJoinSession()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ShowJoinSession));
                return;
            }

            RouteAppOpen();
            // Deferred inside the window until it is ready, because a window created just now by
            // RouteAppOpen may not have loaded yet.
            _clientWindow?.OpenJoinSheetWhenReady();
        }

        private void ShowClientWindowCore()
        {
            // Only a loaded window is reused. One that is not loaded yet leads to a new window
            // replacing the field.
            if (_clientWindow is { IsLoaded: true } existing)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                Current.MainWindow = existing;
                existing.Show();
                existing.Activate();
                NudgeForeground(existing);
                return;
            }
            _clientWindow = new ClientWindow();
            // Unlike the window made at startup, closing this one only clears the field; the app
            // keeps running in the tray.
            _clientWindow.Closed += (_, _) => _clientWindow = null;
            // Set before Show, so the window becomes the application's main window.
            Current.MainWindow = _clientWindow;
            WindowPlacement.CenterOnCursorScreen(_clientWindow);
            _clientWindow.Show();
            _clientWindow.Activate();
            NudgeForeground(_clientWindow);
        }

        /// <summary>
        /// Toggle Topmost so the window surfaces in front of other windows. Best-effort.
        /// </summary>
        private static void NudgeForeground(Window w)
        {
            try
            {
                // Setting Topmost true pulls the window above others, and clearing it at once
                // restores normal stacking while the window stays in front.
                w.Topmost = true;
                w.Topmost = false;
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Open Settings. Reuses an existing instance to avoid constructor
        /// churn.
        /// </summary>
        /// <param name="controller">
        /// Optional active session controller forwarded to the
        /// Settings window.
        /// </param>
        public void ShowSettings(SessionController? controller = null, string? paneId = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowSettings(controller, paneId)));
                return;
            }

            // A loaded Settings window is restored and moved to the requested pane instead of
            // being rebuilt. A null pane is passed through as it is.
            if (_settingsWindow is { IsLoaded: true } existing)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.NavigateToPane(paneId);
                existing.Show();
                existing.Activate();
                NudgeForeground(existing);
                return;
            }

            var settings = new SettingsWindow(controller, paneId);
            _settingsWindow = settings;
            // The reference check stops a stale window's Closed event from clearing the field
            // after a newer window has replaced it.
            settings.Closed += (_, _) =>
            {
                if (ReferenceEquals(_settingsWindow, settings))
                    _settingsWindow = null;
            };
            WindowPlacement.CenterOnCursorScreen(settings);
            settings.Show();
            settings.Activate();
            NudgeForeground(settings);
        }

        private void HandleForwardedArgs(string[] args)
        {
            // Only forwardable args are kept. Nothing left means the message is ignored.
            args = SingleInstancePipe.ForwardableArgs(args);
            if (args.Length == 0)
                return;

            // A relaunch may have left a token in the file.
            if (_installTokens is { } coordinator)
                _ = Task.Run(() => coordinator.CheckFileAsync());

            // A join link outranks every other flag. It is stored and the client window opens,
            // whatever else was sent.
            var joinLink = JoinLinkArgs.Extract(args);
            if (joinLink is not null)
            {
                AcceptJoinLink(joinLink);
                RouteAppOpen();
                return;
            }

            // Forwarded args prefer the client window. A None intent, for example a bare
            // "--background", opens nothing.
            var intent = ResolveStartupWindowIntent(args, preferClientBeforeSettings: true);
            switch (intent.Kind)
            {
                case StartupWindowIntentKind.Login:
                case StartupWindowIntentKind.Client:
                    RouteAppOpen();
                    break;

                case StartupWindowIntentKind.Settings:
                    ShowSettings(paneId: intent.SettingsPaneId);
                    break;
            }
        }

        /// <summary>
        /// Priority: login, then client when preferClientBeforeSettings is set, then Settings, then
        /// client, then None. Example: ["--show-settings:x","--show-client"] gives Settings at
        /// startup but Client when forwarded.
        /// </summary>
        private static StartupWindowIntent ResolveStartupWindowIntent(IEnumerable<string> args, bool preferClientBeforeSettings = false)
        {
            // Materialized once, so the several Contains checks do not enumerate a lazy sequence
            // again.
            var targetArgs = args as string[] ?? args.ToArray();
            if (targetArgs.Contains("--show-login"))
                return new StartupWindowIntent(StartupWindowIntentKind.Login);

            // Forwarded args prefer showing the client window over opening Settings.
            if (preferClientBeforeSettings && HasClientWindowIntent(targetArgs))
                return new StartupWindowIntent(StartupWindowIntentKind.Client);

            var showSettingsArg = targetArgs.FirstOrDefault(IsShowSettingsArg);
            if (showSettingsArg is not null)
                return new StartupWindowIntent(StartupWindowIntentKind.Settings, ParseShowSettingsPaneId(showSettingsArg));

            if (HasClientWindowIntent(targetArgs))
                return new StartupWindowIntent(StartupWindowIntentKind.Client);

            return new StartupWindowIntent(StartupWindowIntentKind.None);
        }

        private static bool HasClientWindowIntent(IReadOnlyCollection<string> args)
            => args.Contains("--show-client") || args.Contains("--show-client-window");

        /// <summary>
        /// Whether second-instance args ask for a window to open.
        /// </summary>
        private static bool IsWindowOpenIntent(IReadOnlyCollection<string> args)
            => args.Contains("--show-login")
               || HasClientWindowIntent(args)
               || JoinLinkArgs.HasJoinArg(args)
               || args.Any(IsShowSettingsArg);

        /// <summary>
        /// Matches the bare flag or the flag followed by a colon and a pane; "--show-settingsX"
        /// matches neither.
        /// </summary>
        private static bool IsShowSettingsArg(string arg)
            => arg.Equals("--show-settings", StringComparison.Ordinal)
               || arg.StartsWith("--show-settings:", StringComparison.Ordinal);

        private static string? ParseShowSettingsPaneId(string arg)
            => SettingsPaneId.ParseFromCliArg(arg);

        private readonly struct StartupWindowIntent
        {
            public StartupWindowIntent(StartupWindowIntentKind kind, string? settingsPaneId = null)
            {
                Kind = kind;
                SettingsPaneId = settingsPaneId;
            }

            public StartupWindowIntentKind Kind { get; }

            public string? SettingsPaneId { get; }
        }

        /// <summary>
        /// None is the default host runtime, meaning no window flag was given.
        /// </summary>
        private enum StartupWindowIntentKind
        {
            None,
            Login,
            Settings,
            Client
        }

        /// <summary>
        /// Emit a one-shot <c>app_first_opened</c> event the first time the host runtime launches on a
        /// given install. The legacy marker file lives under <see cref="AppPaths.AppDataDirectory"/>.
        /// </summary>
        private void EmitAppFirstOpenedIfNeeded()
        {
            var sentinelPath = Path.Combine(
                AppPaths.AppDataDirectory,
                "install-first-opened.json");

            try
            {
                var libStorage = BravelyStorageFactory.CreateDefault("scry");

                // Seed the lib's install id slot from the app's analytics device id when it is empty.
                var existingLibInstall = libStorage
                    .GetSecretAsync("install_id.v1")
                    .GetAwaiter().GetResult();
                var appInstall = _analytics?.DeviceDistinctId;
                // Seeds only when the library's slot is missing or empty and the app's id is not
                // blank, so an id already in the library is never overwritten.
                if (existingLibInstall is null || existingLibInstall.Length == 0)
                {
                    if (!string.IsNullOrWhiteSpace(appInstall))
                    {
                        libStorage.SetSecretAsync(
                            "install_id.v1",
                            System.Text.Encoding.UTF8.GetBytes(appInstall))
                            .GetAwaiter().GetResult();
                    }
                }

                // Read before the lib write, so an existing legacy marker suppresses the event.
                bool legacySentinelExistedBefore = File.Exists(sentinelPath);

                // A false result means the library has already seen a first open, and the method
                // stops there.
                var firstOpened = BravelyInstallMetrics.TryMarkFirstOpenAsync(libStorage).GetAwaiter().GetResult();

                if (!firstOpened) return;

                // A legacy marker existing before this run means an older install already reported
                // first open, so no event is sent even though the library's mark is new.
                if (legacySentinelExistedBefore) return;

                // The round-trip "o" format gives an ISO 8601 UTC timestamp, used for both the
                // marker file and the event.
                var isoNow = DateTimeOffset.UtcNow.ToString("o");
                Directory.CreateDirectory(AppPaths.AppDataDirectory);
                File.WriteAllText(sentinelPath, "{\"firstOpenedAt\":\"" + isoNow + "\"}");

                _analytics?.Capture("app_first_opened", new Dictionary<string, object>
                {
                    ["role"] = "host",
                    ["first_opened_at"] = isoNow,
                    ["os_version"] = Environment.OSVersion.VersionString
                });
            }
            catch (Exception ex)
            {
                // The fallback relies on the marker file alone. If the library path threw and no
                // marker exists, the marker is written and the event is sent; if a marker exists,
                // nothing happens.
                _logger?.LogWarning(ex, "EmitAppFirstOpenedIfNeeded lib path failed; falling back to legacy sentinel");
                try
                {
                    if (File.Exists(sentinelPath)) return;
                    var isoNow = DateTimeOffset.UtcNow.ToString("o");
                    Directory.CreateDirectory(AppPaths.AppDataDirectory);
                    File.WriteAllText(sentinelPath, "{\"firstOpenedAt\":\"" + isoNow + "\"}");
                    _analytics?.Capture("app_first_opened", new Dictionary<string, object>
                    {
                        ["role"] = "host",
                        ["first_opened_at"] = isoNow,
                        ["os_version"] = Environment.OSVersion.VersionString
                    });
                }
                catch (Exception inner)
                {
                    // First-open telemetry is best-effort.
                    _logger?.LogDebug(inner, "EmitAppFirstOpenedIfNeeded legacy sentinel fallback failed (non-fatal)");
                }
            }
        }

        /// <summary>
        /// Three last-chance sources. Each logs, flushes the diagnostic buffer and reports to
        /// analytics, with a source tag of app_domain, dispatcher or task_scheduler.
        /// </summary>
        private void WireUnhandledExceptionReporters()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // The process may be going down, so flush synchronously.
                try
                {
                    var ex = args.ExceptionObject as Exception;
                    // ExceptionObject may not be an Exception. The cast then gives null, and
                    // ReportUnhandledException skips the report.
                    _logger?.LogError(ex, "AppDomain.UnhandledException (terminating={Terminating})", args.IsTerminating);
                    DiagnosticLogBuffer.FlushSync();
                    ReportUnhandledException(ex, "app_domain", args.IsTerminating);
                }
                catch { /* must not throw inside UnhandledException */ }
            };

            DispatcherUnhandledException += (_, args) =>
            {
                // Mark handled so an unhandled UI exception doesn't take the whole
                // process down with it.
                try
                {
                    _logger?.LogError(args.Exception, "Dispatcher.UnhandledException");
                    DiagnosticLogBuffer.FlushSync();
                    ReportUnhandledException(args.Exception, "dispatcher", isTerminating: false);
                }
                catch { /* never rethrow from a last-chance handler */ }
                // Set in its own try, after the reporting, so a failed report still leaves the UI
                // exception marked as handled.
                try { args.Handled = true; } catch { /* handler property is plain settable */ }
            };

            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                // Log + post so failing fire-and-forget tasks become visible.
                try
                {
                    // Only logged and reported. Observe is never called on the exception.
                    _logger?.LogError(args.Exception, "TaskScheduler.UnobservedTaskException");
                    DiagnosticLogBuffer.FlushSync();
                    ReportUnhandledException(args.Exception, "task_scheduler", isTerminating: false);
                }
                catch { /* never rethrow from UnobservedTaskException */ }
            };
        }

        private void ReportUnhandledException(Exception? ex, string source, bool isTerminating)
        {
            // Nothing is sent before analytics exists or without an exception object, as when the
            // launch shape never created analytics.
            if (_analytics is null || ex is null)
            {
                return;
            }

            _analytics.Capture("unhandled_exception", new Dictionary<string, object>
            {
                ["source"] = source,
                ["terminating"] = isTerminating,
                ["exception_type"] = ex.GetType().FullName ?? "",
                ["message"] = ex.Message ?? "",
                ["inner_message"] = ex.InnerException?.Message ?? "",
                // Only the first stack frame is sent.
                ["stack_first_frame"] = FirstStackFrame(ex),
            });
        }

        /// <summary>
        /// Example: "   at A.B()\r\n   at C.D()" is cut at the first '\n' to "   at A.B()\r", and
        /// Trim leaves "at A.B()". When the newline is the first character, the whole trace is
        /// kept.
        /// </summary>
        private static string FirstStackFrame(Exception ex)
        {
            var stack = ex.StackTrace;
            if (string.IsNullOrEmpty(stack)) return "";
            var nl = stack.IndexOf('\n');
            return (nl > 0 ? stack[..nl] : stack).Trim();
        }

        /// <summary>
        /// Apply the persisted verbose-diagnostics toggle to the in-memory crumb trail and the on-disk file
        /// logger.
        /// </summary>
        private static void ApplyVerboseDiagnosticsLevel()
        {
            try
            {
                var on = HostSettingsStore.IsVerboseDiagnosticsActive();
                DiagnosticLogBuffer.SetMinLevel(on ? "debug" : "info");
                (Current as App)?.TryGetFileLoggerProvider()?.SetMinLevel(on ? LogLevel.Debug : LogLevel.Information);
            }
            catch
            {
                // Never block app startup on levelling the crumb trail.
            }
        }

        /// <summary>
        /// Does nothing without a logger. Each probe that can fail falls back to "unknown" on its
        /// own, so one failure does not lose the whole banner.
        /// </summary>
        private void LogStartupBanner(string[] startupArgs)
        {
            if (_logger is null) return;
            try
            {
                var os = RuntimeInformation.OSDescription;
                var build = Environment.OSVersion.Version.Build;
                var arch = RuntimeInformation.OSArchitecture;
                var procArch = RuntimeInformation.ProcessArchitecture;
                var elev = IsCurrentProcessElevated();
                var bg = startupArgs.Contains("--background");
                var displays = new System.Text.StringBuilder();
                try
                {
                    // Example output: "primary:1920x1080,secondary:1280x1024". A comma goes in
                    // front of every entry except the first.
                    foreach (var s in System.Windows.Forms.Screen.AllScreens)
                    {
                        if (displays.Length > 0) displays.Append(',');
                        displays.Append(s.Primary ? "primary:" : "secondary:");
                        displays.Append(s.Bounds.Width);
                        displays.Append('x');
                        displays.Append(s.Bounds.Height);
                    }
                }
                catch { displays.Append("unknown"); }
                string session;
                try { session = SessionStateProbe.Describe(); } catch { session = "unknown"; }
                // The machine and user names are logged only as short hashes, so the raw names
                // never reach the log.
                var machineHash = HashShort(Environment.MachineName);
                var userHash = HashShort(Environment.UserName);
                var dotnet = System.Environment.Version.ToString();
                _logger.LogInformation(
                    "STARTUP version={Version} os=\"{Os}\" osBuild={Build} arch={Arch} procArch={ProcArch} elevated={Elev} background={Bg} displays=[{Displays}] sessionState={Session} dotnet={Dotnet} machineHash={Machine} userHash={User} appSlug={Slug}",
                    Constants.Version, os, build, arch, procArch, elev, bg, displays.ToString(), session, dotnet, machineHash, userHash, "scry");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "LogStartupBanner failed (non-fatal)");
            }
        }

        private static bool IsCurrentProcessElevated()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// SHA-1 over the UTF-8 bytes, then the first 4 digest bytes as 8 lowercase hex characters.
        /// Example: bytes AB 01 FF 10 give "ab01ff10". Any failure returns "??".
        /// </summary>
        private static string HashShort(string s)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(s ?? "");
                using var sha = SHA1.Create();
                var digest = sha.ComputeHash(bytes);
                return Convert.ToHexString(digest, 0, 4).ToLowerInvariant();
            }
            catch { return "??"; }
        }
    }
}
