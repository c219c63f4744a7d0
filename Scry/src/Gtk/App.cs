using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gtk;
using Microsoft.Extensions.Logging;
using Scry.Gtk;
using Scry.InstallTokens;
using Scry.Onboarding;
using Scry.Services;
using Scry.Settings;
using Scry.Shell;
using Scry.ViewModels;
using ScryLinuxHost.Services;
using ScryLinuxHost.Utilities;
using Application = Gtk.Application;
using Constants = ScryLinuxHost.Utilities.Constants;

namespace Scry;

/// <summary>
/// The GTK client's application: one <see cref="Gtk.Application"/> per user session (the
/// <see cref="SingleInstanceGuard"/> hands a second start's arguments to the first). On activate it installs the
/// themes, builds the services, backends, view models, the main window with its session view, the presenters and
/// the tray, and gates the main window on sign-in (and, once the first connection was delivered, on the money
/// surfaces) through <see cref="OnboardingFlowWindow"/>.
/// </summary>
public sealed class App
{
    private const string ApplicationId = "app.scry.Scry";

    private static App? _current;

    private Application? _gtk;
    private SingleInstanceGuard? _guard;
    private bool _activated;
    private ILogger<App>? _logger;

    private RuntimeConfig _config = null!;
    private GuiSettingsStore _settings = null!;
    private HostDeviceService _device = null!;
    private AnalyticsService _analytics = null!;
    private EntitlementService _entitlement = null!;
    private HostControlClient _control = null!;
    private HostServiceControl _hostService = null!;
    private SessionSupervisor _supervisor = null!;
    private BravelyAccountService? _account;
    private LiveOnboardingBackend? _onboarding;
    private LiveSettingsBackend? _settingsBackend;
    private SignOutSequence? _signOut;
    private MoneySurfaceViewModel? _money;
    private MainWindowViewModel? _mainVm;
    private DeviceListViewModel? _devices;
    private MainWindow? _main;
    private OnboardingFlowWindow? _gate;
    private SettingsWindow? _settingsWindow;
    private AccountHubWindow? _accountHub;
    private StatusNotifierTray? _tray;
    private readonly List<IDisposable> _presenters = [];
    private InstallTokenSignIn? _installToken;

    public static ILoggerFactory? LoggerFactory { get; private set; }

    /// <summary>Logging, crash handlers and the GTK application object; nothing is shown yet.</summary>
    public void InitializeComponent()
    {
        _current = this;
        CrashHandlers.InstallProcessWide();
        var verbose = new GuiSettingsStore().IsVerboseDiagnosticsActive;
        LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder
            .AddSimpleConsole(o => o.SingleLine = true)
            .SetMinimumLevel(verbose ? LogLevel.Debug : LogLevel.Information));
        _logger = LoggerFactory.CreateLogger<App>();
        Module.Initialize();
        // Uniqueness is the SingleInstanceGuard's job (it also works without a session bus).
        _gtk = Application.New(ApplicationId, Gio.ApplicationFlags.NonUnique);
        _gtk.OnActivate += (_, _) => OnActivate();
    }

    /// <summary>Runs the main loop until <see cref="QuitApplication"/>; a second instance forwards its arguments and returns.</summary>
    public void Run()
    {
        var args = Program.NormalizedStartupArgs;
        _guard = SingleInstanceGuard.TryAcquire(args.Count > 0 ? args : ["--show-client"],
            forwarded => UiDispatcher.Post(() => HandleArgs(forwarded)));
        if (_guard is null)
        {
            _logger?.LogInformation("Scry is already running; handed it this launch's arguments");
            return;
        }
        _logger?.LogInformation("Scry {Version} starting (args=[{Args}])", Constants.Version,
            string.Join(" ", args.Select(JoinLinkArgs.RedactForLog)));
        try
        {
            // GTK's own option parsing is not used: the app's arguments were read by Program.
            _gtk!.RunWithSynchronizationContext([]);
        }
        finally
        {
            Shutdown();
        }
    }

    /// <summary>Ends any viewer session and quits the main loop.</summary>
    public static void QuitApplication()
    {
        if (_current?._gtk is not { } gtk) return;
        _current._main?.EndViewerSession("quit");
        gtk.Quit();
    }

    /// <summary>Checks the update feed and walks the user through what it offers.</summary>
    public static async Task CheckForUpdatesInteractiveAsync()
    {
        if (_current?._gtk is not { } gtk) return;
        var dialog = new UpdateDialog(gtk, gtk.GetActiveWindow());
        dialog.ShowChecking();
        dialog.Present();
        var service = new VelopackUpdateService(VelopackUpdateService.ResolveChannel(_current._settings));
        var (reachable, update) = await service.TryCheckForUpdatesAsync().ConfigureAwait(true);
        if (!reachable)
        {
            dialog.ShowError("Couldn't check for updates", "Check your connection and try again.");
            return;
        }
        if (update is null)
        {
            dialog.ShowInfo("Scry is up to date", "You have version " + Constants.Version + ".");
            return;
        }
        if (!await dialog.AskInstallAsync("A new version of Scry is available", Constants.Version, update.TargetVersion,
                VelopackUpdateService.TryGetReleaseNoteLine(update) ?? string.Empty).ConfigureAwait(true))
            return;
        dialog.ShowDownloading();
        await service.DownloadUpdatesAsync(update, percent => UiDispatcher.Post(() => dialog.SetDownloadProgress(percent)))
            .ConfigureAwait(true);
        service.ApplyOnExit(update);
        dialog.ShowInfo("Update ready", "Scry " + update.TargetVersion + " is installed when you quit Scry.");
    }

    /// <summary>Uploads a diagnostic report and tells the user its code (or that it could not be sent).</summary>
    public static async Task SendDiagnosticReportInteractiveAsync(Window parent)
    {
        if (_current?._settingsBackend is not { } backend) return;
        string? code = null;
        try { code = await backend.SendDiagnosticReportAsync().ConfigureAwait(true); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "diagnostics", "Diagnostic report upload failed", ex); }
        await ConfirmDialog.ShowAsync(parent,
            code is null ? "Couldn't send the report" : "Report sent",
            code is null ? "Check your connection and try again." : "Your report code is " + code + ". Share it with support.",
            "OK").ConfigureAwait(true);
    }

    private async void OnActivate()
    {
        if (_activated) return;
        _activated = true;
        // The tray keeps Scry running with no window shown.
        _gtk!.Hold();
        try
        {
            InstallThemes();
            await BuildAsync().ConfigureAwait(true);
            HandleArgs(Program.NormalizedStartupArgs);
            // The launch's install token (held for this run, or left in the token file), then the file every few seconds.
            _ = _installToken!.StartAsync(Program.TakeLaunchInstallToken());
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Scry could not start");
            DiagnosticLogBuffer.Shared.Add("error", "app", "Start-up failed", ex);
            _gtk.Quit();
        }
    }

    private static void InstallThemes()
    {
        // Scry's palette is dark (the standard widget sheet LinuxChromeTheme loads is its dark one): GTK's own
        // widgets follow with the dark variant of the theme.
        if (global::Gtk.Settings.GetDefault() is { } gtkSettings) gtkSettings.GtkApplicationPreferDarkTheme = true;
        LinuxChromeTheme.Install();
        DisabledStateTheme.Install();
        if (Gdk.Display.GetDefault() is not { } display) return;
        var css = ScryUi.AppCss;
        var provider = CssProvider.New();
        provider.LoadFromData(css, System.Text.Encoding.UTF8.GetByteCount(css));
        StyleContext.AddProviderForDisplay(display, provider, 600);
    }

    private async Task BuildAsync()
    {
        var gtk = _gtk!;
        _config = ConfigLoader.Load();
        _settings = new GuiSettingsStore();
        _device = new HostDeviceService(_config);
        _analytics = new AnalyticsService(_config, _device);
        _entitlement = new EntitlementService(_analytics);
        _hostService = new HostServiceControl();
        _control = new HostControlClient(Constants.Version, LoggerFactory?.CreateLogger<HostControlClient>());
        _control.Start();
        _account = await BravelyAccountService.CreateAsync(_device.DeviceId).ConfigureAwait(true);
        var account = _account;
        var readiness = new CaptureReadinessProbe();
        var prefs = new OnboardingPreferences();
        var firehose = new ErrorFirehoseService();
        firehose.Attach(account.Storage);
        _supervisor = new SessionSupervisor(_device, _settings, readiness, _config.RelayBaseUrl, account.GetIdTokenAsync, _control);
        // The host service registers this machine at the relay with the signed-in account's credential.
        _control.CredentialSource = async () => await account.GetIdTokenAsync().ConfigureAwait(false) is { Length: > 0 } token
            ? new ScryLinuxHost.Shared.Ipc.PushCredentialBody("account", token, string.Empty, account.SignedInUid ?? string.Empty,
                account.SignedInEmail ?? string.Empty)
            : null;
        if (account.SignedInUid is { } uid)
        {
            _analytics.AccountId = uid;
            await _entitlement.LogInAsync(uid).ConfigureAwait(true);
        }

        _signOut = new SignOutSequence(
        [
            ("end the viewer session", () => { _main?.EndViewerSession("sign_out"); return Task.CompletedTask; }),
            ("stop sharing", () => { _control.SetAdvertising(false); return Task.CompletedTask; }),
            ("sign the account out", account.SignOutAsync),
            ("forget the install token", () => { _installToken?.Poller.ForgetOnSignOut(); return Task.CompletedTask; }),
            ("forget the account locally", () => { _analytics.AccountId = null; return Task.CompletedTask; }),
            ("return to sign-in", () => { UiDispatcher.Post(ReturnToSignIn); return Task.CompletedTask; }),
        ]);
        _onboarding = new LiveOnboardingBackend(account, _entitlement, new MarketingConsentService(_analytics),
            new SignupConsentService(_analytics), readiness, prefs, _analytics, _signOut);
        _settingsBackend = new LiveSettingsBackend(_settings, new AutostartManager(), _device, _entitlement, account, _supervisor,
            _hostService, _control, _analytics, firehose, new XrandrDisplayManager(), readiness, _signOut);

        _money = new MoneySurfaceViewModel(_onboarding);
        _ = _money.ResolveOfferScreensAsync();
        _gate = new OnboardingFlowWindow(gtk, _onboarding, _money, account.Manager.Journey);
        WireGate(_gate);
        var gate = _gate;
        _installToken = new InstallTokenSignIn(() => account.IsSignedIn, _onboarding.SignInWithInstallTokenAsync,
            LoggerFactory?.CreateLogger<InstallTokenSignIn>());
        _installToken.Busy += busy => UiDispatcher.Post(() => gate.SetInstallTokenBusy(busy));
        _installToken.SignedIn += () => UiDispatcher.Post(() => { gate.ShowInstallTokenSignedIn(); _control.PushCredential(); _ = RouteSignedInAsync(); });
        _installToken.Message += message => UiDispatcher.Post(() => gate.ShowSignInMessage(message));
        gate.InstallTokenCancelRequested += () => _installToken.Poller.CancelByPerson();

        _mainVm = new MainWindowViewModel(_supervisor, _control, prefs.ShareEnabled,
            onOpenSettings: () => ShowSettings(),
            onConnectToMachine: () => _main?.Present(),
            onJoinSomeone: () => _main?.RevealJoinCodeEntry(),
            onOpenAccountHub: ShowAccountHub,
            onSignOut: () => _ = _signOut.RunBestEffortAsync("main"),
            onRestartHostService: () => _hostService.RestartAsync(),
            hostServiceInstalled: () => _hostService.IsInstalled);
        _devices = new DeviceListViewModel(
            async () => await account.GetIdTokenAsync().ConfigureAwait(false) ?? string.Empty,
            onJoinDevice: item => UiDispatcher.Post(() => JoinDevice(account, item,
                start => _main?.StartDeviceSession(start.DeviceId, start.DisplayName, start.Platform), () => ShowOffers(OffersOrigin.InAppLock))),
            onJoinSupport: code => UiDispatcher.Post(() => _main?.StartSupportSession(code, "Remote session")),
            relayBaseUrl: _config.RelayBaseUrl,
            track: (evt, props) => _analytics.Track(evt, props),
            localDeviceId: () => _device.DeviceId);
        // The account's device changes (presence, rename, removal, order) pushed by the relay re-read the list.
        var accountEvents = new Scry.Client.AccountEventsClient(_config.RelayBaseUrl);
        accountEvents.DevicesChanged += () => UiDispatcher.Post(_devices.OnDevicesChangedPush);
        accountEvents.Start(async _ => await account.GetIdTokenAsync().ConfigureAwait(false) ?? string.Empty);
        _presenters.Add(accountEvents);
        var main = _main = new MainWindow(gtk, _mainVm, _devices, CopySupportCode);
        main.AttachSessionView(new SessionView(main, main.FileTransfer, account.GetIdTokenAsync,
            () => (account.SignedInEmail ?? string.Empty, _settings.DeviceName ?? _device.DeviceName),
            _settings.PlaneModeEnabled, _config.RelayBaseUrl,
            onShowSession: main.ShowSessionPane,
            onSessionEnded: main.ReturnToHostStatus,
            onSetFullscreen: main.SetFullscreen,
            onToggleSidebar: main.ToggleSidebar,
            onProRequired: () => ShowOffers(OffersOrigin.InAppLock),
            guiSettings: _settings,
            onUseDifferentAccount: () => _ = _signOut.RunBestEffortAsync("session"),
            analytics: _analytics,
            firstConnection: true,
            accountIdProvider: () => account.SignedInUid,
            entitlementReadoutProvider: () => !account.HasResolvedAccessVerdict ? EntitlementReadout.Unknown
                : account.Access.IsCovered || _entitlement.IsPro ? EntitlementReadout.Entitled : EntitlementReadout.NotEntitled,
            onShowOffer: () => ShowOffers(OffersOrigin.Corridor),
            connectAllowedProvider: () => ConnectAllowed(account),
            onOpenQualitySettings: () => { ShowSettings(); _settingsWindow?.ShowQualityTab(); }));
        main.OnSeePlans = () => ShowOffers(OffersOrigin.Corridor);

        var trialChip = new TrialChipPresenter(_onboarding);
        trialChip.Changed += expiresAt => UiDispatcher.Post(() => main.SetTrialChip(expiresAt));
        main.TrialChipRecheckRequested = trialChip.Check;
        main.TrialChipSeeOffersRequested += () => ShowOffers(OffersOrigin.ChipSheet);

        _presenters.Add(new ServiceSessionBannerPresenter(gtk, _control));
        _presenters.Add(new ServiceFileReceivePresenter(gtk, _control));
        _presenters.Add(new SharingBannerPresenter(gtk, _supervisor));

        var tray = _tray = StatusNotifierTray.Start(new StatusNotifierTray.TrayActions(
            OpenScry: () => UiDispatcher.Post(RouteAppOpen),
            GetCodeForJoin: () => UiDispatcher.Post(() => { RouteAppOpen(); _mainVm.StartSupportSessionCommand.Execute(null); }),
            JoinWithCode: () => UiDispatcher.Post(() => { RouteAppOpen(); main.RevealJoinCodeEntry(); }),
            CheckForUpdates: () => UiDispatcher.Post(() => _ = CheckForUpdatesInteractiveAsync()),
            Quit: () => UiDispatcher.Post(QuitApplication),
            OpenSettings: () => UiDispatcher.Post(() => ShowSettings()),
            SignOut: () => UiDispatcher.Post(() => _ = _signOut.RunBestEffortAsync("tray")),
            IsSignedIn: () => account.IsSignedIn,
            HostStatus: () => main.QuickStatus,
            SetSharing: on => UiDispatcher.Post(() => _mainVm.ToggleSharingCommand.Execute(on)),
            CopyPairingCode: () => UiDispatcher.Post(() => main.CopyPairingCode()),
            EndSession: () => UiDispatcher.Post(_mainVm.EndHostedSession)));
        tray.RegisteredChanged += () => UiDispatcher.Post(() => main.SetStatusAreaAvailable(tray.IsRegistered));
    }

    /// <summary>
    /// A device-list connect: once the first-connection rule gates the account (unpaid, its first connection had), the
    /// offers open instead of a session, as <see cref="SessionView"/>'s Try again does.
    /// </summary>
    internal static void JoinDevice(BravelyAccountService account, HostDeviceItem item, Action<HostDeviceItem> startSession, Action showOffers)
    {
        if (ConnectAllowed(account)) startSession(item);
        else showOffers();
    }

    private static bool ConnectAllowed(BravelyAccountService account) =>
        !FirstConnection.ShouldGateConnect(account.Access, account.HasResolvedAccessVerdict, account.SignedInUid);

    private void WireGate(OnboardingFlowWindow gate)
    {
        gate.GetStartedRequested += () => gate.ShowSurface(OnboardingFlowWindow.Surface.SignIn);
        gate.SignedIn += (_, _) => { _control.PushCredential(); _ = RouteSignedInAsync(); };
        gate.ContinueToPlansRequested += () => gate.ShowSurface(OnboardingFlowWindow.Surface.TrialChooser);
        gate.Entitled += ShowMain;
        gate.KeepTryingRequested += ShowMain;
        gate.SignedOut += ReturnToSignIn;
        gate.QuitRequested += QuitApplication;
        gate.RerouteRequested += RouteAppOpen;
        gate.HoldSignInRequested += () => gate.ShowSurface(OnboardingFlowWindow.Surface.SignIn);
        gate.HoldRetryRequested += RouteAppOpen;
    }

    /// <summary>
    /// The arguments of this launch or of a later one: <c>--show-settings</c>, <c>--show-login</c>, a join link
    /// (<c>--join=</c>), <c>--background</c> (stay in the tray); anything else opens the app.
    /// </summary>
    private void HandleArgs(IReadOnlyList<string> args)
    {
        if (_main is null) return;
        if (args.Contains("--show-settings")) { ShowSettings(); return; }
        if (args.Contains("--show-login") && _account?.IsSignedIn != true) { ShowSignIn(); return; }
        if (JoinLinkArgs.Extract(args) is { } join)
        {
            RouteAppOpen();
            if (_account?.IsSignedIn == true) _main.RevealJoinCodeEntry(join);
            return;
        }
        if (args.Contains("--background")) return;
        RouteAppOpen();
    }

    /// <summary>Signed out: the welcome (first run) or sign-in page; signed in: wherever the account's standing leads.</summary>
    private void RouteAppOpen()
    {
        if (_account is not { } account || _gate is null) return;
        if (!account.IsSignedIn)
        {
            _main?.Hide();
            _gate.SetAccountAware(null);
            _gate.ShowSurface(_onboarding!.OnboardingCompleted ? OnboardingFlowWindow.Surface.SignIn : OnboardingFlowWindow.Surface.Welcome);
            return;
        }
        _ = RouteSignedInAsync();
    }

    private void ShowSignIn()
    {
        _main?.Hide();
        _gate?.SetAccountAware(_account?.SignedInEmail);
        _gate?.ShowSurface(OnboardingFlowWindow.Surface.SignIn);
    }

    /// <summary>
    /// After sign-in (or on open while signed in): a covered account goes to the main window; so does one that has not
    /// yet had its first connection (the experience comes before the money). Otherwise the money surface its standing
    /// calls for.
    /// </summary>
    private async Task RouteSignedInAsync()
    {
        var account = _account!;
        if (!account.HasResolvedAccessVerdict)
        {
            try { await account.ReadAccessAsync(BravelyAccount.BravelyEntitlementReadKind.ReadAccessAfterOpen).ConfigureAwait(true); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "entitlement", "Access read after open failed", ex); }
        }
        if (account.SignedInUid is { } uid) _analytics.AccountId = uid;
        var access = account.Access;
        var surface = access.IsCovered || _entitlement.IsPro || !FirstConnection.HasCompleted(account.SignedInUid ?? string.Empty)
            ? MoneySurface.None
            : MoneySurfaceRouter.For(access);
        switch (surface)
        {
            case MoneySurface.TrialOptions:
                ShowMoney(MoneySurfaceRouter.OpensOffersDirectly(surface, _money!.Screens)
                    ? OnboardingFlowWindow.Surface.Offers : OnboardingFlowWindow.Surface.TrialChooser);
                break;
            case MoneySurface.ExpiryChoice:
                ShowMoney(OnboardingFlowWindow.Surface.TrialExpiry);
                break;
            case MoneySurface.FinalPaywall:
                ShowMoney(OnboardingFlowWindow.Surface.FinalPaywall);
                break;
            default:
                ShowMain();
                break;
        }
    }

    private void ShowMoney(OnboardingFlowWindow.Surface surface)
    {
        _main?.Hide();
        _gate?.ShowSurface(surface, OffersOrigin.LaunchGate);
    }

    private void ShowOffers(OffersOrigin origin) => _gate?.ShowSurface(OnboardingFlowWindow.Surface.Offers, origin);

    private void ShowMain()
    {
        _gate?.Hide();
        _main?.Present();
        // The chip's own rechecks run only while it shows: the settled standing is what first shows it.
        _main?.TrialChipRecheckRequested?.Invoke(TrialChipCheck.Settled);
    }

    private void ReturnToSignIn()
    {
        _settingsWindow?.Hide();
        _accountHub?.Hide();
        ShowSignIn();
    }

    private void ShowSettings()
    {
        if (_settingsBackend is null || _gtk is null) return;
        if (_settingsWindow is null)
        {
            var vm = new SettingsViewModel(_settingsBackend);
            vm.AccountHubRequested += ShowAccountHub;
            vm.UnlockProRequested += () => ShowOffers(OffersOrigin.Settings);
            _settingsWindow = new SettingsWindow(_gtk, vm, _mainVm,
                _account is { } account ? new InstallTokensViewModel(new AccountInstallTokenService(account)) : null);
        }
        _settingsWindow.Present();
    }

    private void ShowAccountHub()
    {
        if (_settingsBackend is null || _gtk is null) return;
        _accountHub ??= new AccountHubWindow(_gtk, _settingsBackend);
        _accountHub.Present();
    }

    private void CopySupportCode()
    {
        if (_mainVm is { SupportJoinCodeRaw.Length: > 0 } vm)
            _main?.GetClipboard().SetText(vm.SupportJoinCodeRaw);
    }

    private void Shutdown()
    {
        foreach (var presenter in _presenters) presenter.Dispose();
        _tray?.Dispose();
        _installToken?.Dispose();
        _mainVm?.Dispose();
        _supervisor?.Dispose();
        _control?.Dispose();
        _guard?.Dispose();
        if (_account is not null)
        {
            try { _account.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { _logger?.LogDebug(ex, "Account shutdown failed"); }
        }
        LoggerFactory?.Dispose();
    }
}
