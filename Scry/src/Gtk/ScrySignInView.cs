using System.Net.Http;
using BravelyAccount.OAuthClient;
using BravelyAccountGtk;
using GObject;
using Gtk;
using ScryLinuxHost.Services;
using Scry.Onboarding;

namespace Scry.Gtk;

/// <summary>
/// The first onboarding screen. Built with the shared sign-in screen and backed by the onboarding
/// backend; below it sits a collapsible install token panel as an alternative to the browser flow.
/// </summary>
internal sealed class ScrySignInView : Box
{
    private readonly IOnboardingBackend _backend;
    private readonly BravelySignInScreen _screen;
    private bool _didTrackShown;
    private bool _isSigningIn;
    private CancellationTokenSource? _signInCts;
    // An account is already signed in: the screen shows it instead of the provider sign-in.
    private bool _isAccountAware;

    // The install token panel under the provider screen, and its sign-in/file state (mutually
    // exclusive with the browser flow and with each other).
    private readonly InstallTokenSignInPanel _tokenPanel;
    private bool _isTokenSigningIn;
    private bool _tokenFileBusy;
    private CancellationTokenSource? _tokenCts;
    private bool _cancelWired;

    private const string BrowserBusyText = "Finish signing in using your browser.";

    public event Action<bool, string?>? SignedIn;

    /// <summary>Fires when a signed-in user taps Continue to plans. Wired by <see cref="ScryOnboardingWindow"/>.</summary>
    public event Action? ContinueToPlansRequested;

    /// <summary>Fires after "Use a different account" has signed out, just before the screen resets
    /// and re-checks connectivity.</summary>
    public event Action? SignedOut;

    public ScrySignInView(IOnboardingBackend backend)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _backend = backend;
        Hexpand = true;
        Vexpand = true;
        _screen = new BravelySignInScreen(BravelyProviderButtonStyle.Dark("#A78BFA"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = "Scry",
            ValueLine = "Reach your other machine. Share this one.",
            AppIcon = ScryUi.LoadLogoMark(),
            PrivacyUri = "https://vendor.example/privacy/scry",
            TermsUri = "https://vendor.example/terms/scry",
        };
        // Handlers are async fire-and-forget; their own guards keep a second tap from starting a
        // parallel flow.
        _screen.ProviderTapped += (_, hint) => _ = OnProviderTappedAsync(hint);
        _screen.RetryRequested += (_, _) => _ = OnRetryAsync();
        _screen.CancelRequested += OnCancelRequested;
        // Tracks the Cancel subscription so ShowSignedInRouting and OnShown can remove it and add
        // it back without doubling it.
        _cancelWired = true;
        _screen.ContinueToPlansRequested += (_, _) => ContinueToPlansRequested?.Invoke();
        _screen.UseDifferentAccountRequested += (_, _) => _ = OnUseDifferentAccountAsync();
        Append(_screen);

        _tokenPanel = new InstallTokenSignInPanel();
        _tokenPanel.Submitted += token => _ = OnInstallTokenSubmittedAsync(token);
        // Placement needs the shared screen's child tree, so it runs after the screen is built;
        // SyncTokenPanel then sets the first visibility.
        PlaceTokenPanel();
        SyncTokenPanel();
    }

    /// <summary>Test hook: the panel under the provider screen.</summary>
    internal InstallTokenSignInPanel TokenPanel => _tokenPanel;

    /// <summary>One Cancel input: during a browser flow it cancels the browser; during a token sign-in
    /// it cancels that; while the host reads a token file it asks the host to cancel.</summary>
    private void OnCancelRequested(object? sender, EventArgs e)
    {
        // Checks run in order browser, token, file, and only the first busy one is cancelled. With
        // none busy, Cancel does nothing.
        if (_isSigningIn)
        {
            _screen.BusyText = "Cancelling…";
            _signInCts?.Cancel();
            return;
        }

        if (_isTokenSigningIn)
        {
            _screen.BusyText = "Cancelling…";
            _tokenCts?.Cancel();
            return;
        }

        if (_tokenFileBusy)
        {
            _screen.BusyText = "Cancelling…";
            // The file read belongs to the host, so the view can only ask it to stop; the busy
            // state clears when the host calls SetInstallTokenBusy(false).
            InstallTokenCancelRequested?.Invoke();
        }
    }

    /// <summary>Host signed in and is routing forward: keep the screen busy while that lands, and stop
    /// any further Cancel press from reaching this view.</summary>
    public void ShowSignedInRouting()
    {
        _tokenFileBusy = false;
        if (_cancelWired)
        {
            // Unsubscribing means a Cancel press during the hand-off cannot undo a sign-in that
            // already happened. OnShown subscribes again.
            _screen.CancelRequested -= OnCancelRequested;
            _cancelWired = false;
        }

        _screen.BusyText = "Signed in. One moment…";
        _screen.IsBusy = true;
        _tokenPanel.IsBusy = true;
    }

    /// <summary>Cancel pressed while the host is busy with the install token file.</summary>
    public event Action? InstallTokenCancelRequested;

    /// <summary>Puts the panel just above the shared screen's footer (found by walking the screen's
    /// content box), falling back to appending it below the screen if that shape ever changes.</summary>
    private void PlaceTokenPanel()
    {
        try
        {
            // Expects the screen's first child to be a Box whose last child is the footer; the
            // panel goes right after the footer's previous sibling, which puts it just above the
            // footer.
            if (_screen.GetFirstChild() is Box contentBox && contentBox.GetLastChild() is { } footer)
            {
                var above = footer.GetPrevSibling();
                if (above is not null)
                {
                    contentBox.InsertChildAfter(_tokenPanel, above);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "Install token panel: the shared screen's shape was unexpected", ex);
        }

        // Fallback when the shape differs or throws: the panel goes below the whole screen, with
        // its own bottom margin.
        _tokenPanel.MarginBottom = 24;
        Append(_tokenPanel);
    }

    /// <summary>The panel is hidden while a signed-in account owns the screen or while offline.</summary>
    private void SyncTokenPanel()
    {
        _tokenPanel.Visible = !_isAccountAware && !_screen.IsOffline;
        // During a browser flow the panel is locked but not busy, so it cannot start a second
        // sign-in.
        _tokenPanel.IsLocked = _isSigningIn;
        _tokenPanel.IsBusy = _isTokenSigningIn || _tokenFileBusy;
    }

    /// <summary>Host-driven install token file busy flag. Ignored while a browser or token sign-in is
    /// running.</summary>
    public void SetInstallTokenBusy(bool busy)
    {
        // A running browser or token flow owns the busy text and state, so host updates are
        // dropped until it finishes.
        if (_isSigningIn || _isTokenSigningIn)
        {
            return;
        }

        _tokenFileBusy = busy;
        _screen.BusyText = busy ? "Signing in with your install token…" : BrowserBusyText;
        _screen.IsBusy = busy;
        SyncTokenPanel();
    }

    public void ShowMessage(string message) => _tokenPanel.Notice = message;

    private async Task OnInstallTokenSubmittedAsync(string token)
    {
        // Only one sign-in may run at a time across browser, typed token and token file.
        if (_isSigningIn || _isTokenSigningIn || _tokenFileBusy)
        {
            return;
        }

        _isTokenSigningIn = true;
        _screen.ErrorMessage = null;
        _tokenPanel.ErrorMessage = null;
        _tokenPanel.Notice = null;
        _screen.BusyText = "Signing in with your install token…";
        _screen.IsBusy = true;
        SyncTokenPanel();

        var cts = new CancellationTokenSource();
        _tokenCts = cts;
        InstallTokenSignInResult result;
        try
        {
            // ConfigureAwait(true) resumes on the GTK context, because everything after this line
            // touches widgets.
            result = await _backend.SignInWithInstallTokenAsync(token, cts.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "Install token sign-in from the sign-in screen faulted", ex);
            result = InstallTokenSignInResult.Failed;
        }
        finally
        {
            // Clearing the source before disposing it means OnCancelRequested never reaches a
            // disposed source through this field.
            _tokenCts = null;
            cts.Dispose();
            _isTokenSigningIn = false;
        }

        // Only a completed sign-in routes forward: the field is cleared, the screen locks, and
        // SignedIn fires with true.
        if (result.Outcome is InstallTokenSignInOutcome.SignedIn)
        {
            _tokenPanel.ClearField();
            ShowSignedInRouting();
            SignedIn?.Invoke(true, null);
            return;
        }

        // Every other outcome gives the screen back to the buttons first, then decides what error
        // to show.
        _screen.IsBusy = false;
        _screen.BusyText = BrowserBusyText;
        SyncTokenPanel();
        switch (result.Outcome)
        {
            case InstallTokenSignInOutcome.Failed:
                _tokenPanel.ClearField();
                _tokenPanel.ErrorMessage = result.Message;
                break;
            case InstallTokenSignInOutcome.RecoveryRequired:
                // RecoveryRequired shows no error on the panel and keeps the typed token.
                break;
            case InstallTokenSignInOutcome.Cancelled:
                // Cancelling means "back to the buttons", with no error shown.
                break;
            default:
                _tokenPanel.ErrorMessage = result.Message;
                break;
        }
    }

    public void SetAccountAware(string? signedInEmail)
    {
        // A null, empty or whitespace email means no account, which shows the provider buttons and
        // the token panel again.
        _isAccountAware = !string.IsNullOrWhiteSpace(signedInEmail);
        _screen.SignedInEmail = _isAccountAware ? signedInEmail : null;
        SyncTokenPanel();
    }

    private void SetOffline(bool offline)
    {
        _screen.IsOffline = offline;
        SyncTokenPanel();
    }

    /// <summary>
    /// async void because it is a show callback with nothing to await it; exceptions after the
    /// first await are not caught here.
    /// </summary>
    public async void OnShown()
    {
        _screen.IsBusy = false;
        _screen.BusyText = BrowserBusyText;
        // Resets state from any earlier showing, including a busy screen or unwired Cancel left by
        // ShowSignedInRouting.
        _tokenFileBusy = false;
        if (!_cancelWired)
        {
            _screen.CancelRequested += OnCancelRequested;
            _cancelWired = true;
        }

        _tokenPanel.ErrorMessage = null;
        _tokenPanel.Notice = null;
        SyncTokenPanel();
        if (_isAccountAware)
        {
            EmitLoginScreenShownOnce();
            return;
        }

        // Already authenticated: hand off as a successful sign-in instead of showing the provider
        // picker at all.
        if (_backend.IsAuthenticated)
        {
            // false marks a sign-in that already existed, not one made just now; no provider
            // string is sent.
            SignedIn?.Invoke(false, null);
            return;
        }

        EmitLoginScreenShownOnce();
        // The probe only starts when the provider picker will be shown; until it returns the
        // screen keeps its previous offline flag.
        var online = await ProbeConnectivityAsync().ConfigureAwait(true);
        SetOffline(!online);
    }

    /// <summary>Wired by ScryOnboardingWindow: records that the sign-in screen was shown, at most once
    /// per view (enforced via _didTrackShown).</summary>
    public Action? EmitLoginScreenShown { get; set; }

    private void EmitLoginScreenShownOnce()
    {
        if (_didTrackShown)
        {
            return;
        }

        _didTrackShown = true;
        try
        {
            EmitLoginScreenShown?.Invoke();
        }
        catch
        {
            // Instrumentation must never block the login flow.
        }
    }

    private async Task OnUseDifferentAccountAsync()
    {
        if (_isSigningIn)
        {
            return;
        }

        _screen.IsBusy = true;
        _screen.BusyText = "Switching accounts…";
        try
        {
            // default means switching accounts cannot be cancelled. If sign-out throws, the
            // finally block still resets, and the exception then leaves the fire-and-forget task.
            await _backend.SignOutAsync(default).ConfigureAwait(true);
        }
        finally
        {
            try
            {
                SignedOut?.Invoke();
            }
            catch
            {
                // A failing handler must never block the screen from resetting below.
            }

            _screen.IsBusy = false;
            _screen.BusyText = BrowserBusyText;
            SetAccountAware(null);
            // After switching, the screen shows the buttons first and then the offline state once
            // the probe returns.
            var online = await ProbeConnectivityAsync().ConfigureAwait(true);
            SetOffline(!online);
        }
    }

    private async Task OnRetryAsync()
    {
        var online = await ProbeConnectivityAsync().ConfigureAwait(true);
        SetOffline(!online);
    }

    private async Task OnProviderTappedAsync(ProviderHint hint)
    {
        if (_isSigningIn || _isTokenSigningIn || _tokenFileBusy)
        {
            return;
        }

        _isSigningIn = true;
        _screen.ErrorMessage = null;
        _tokenPanel.ErrorMessage = null;
        _tokenPanel.Notice = null;
        // Starting a browser flow hides any offline sheet. A network failure re-runs the probe
        // before the sheet can come back.
        SetOffline(false);
        _screen.IsBusy = true;
        _screen.BusyText = BrowserBusyText;
        SyncTokenPanel();

        var cts = new CancellationTokenSource();
        _signInCts = cts;
        var local = ToLocalHint(hint);
        try
        {
            var result = await _backend.SignInAsync(local, cts.Token).ConfigureAwait(true);
            if (result.Succeeded)
            {
                SignedIn?.Invoke(true, ProviderString(local));
                return;
            }

            _screen.IsBusy = false;
            // Either a Cancel press or a provider message containing "cancelled" (any case) counts
            // as cancelled.
            if (cts.IsCancellationRequested || ContainsCancelled(result.ErrorMessage))
            {
                // Tapping cancel means "back to the buttons": no network check, no connectivity sheet.
                _screen.ErrorMessage = null;
                return;
            }

            // The probe runs only when the message mentions "connection" or "network". If the host
            // still answers, the provider's message is shown instead of the offline sheet.
            var likelyNetwork = SmellsLikeNetwork(result.ErrorMessage) &&
                !await ProbeConnectivityAsync().ConfigureAwait(true);
            if (likelyNetwork)
            {
                SetOffline(true);
            }
            else
            {
                _screen.ErrorMessage = result.ErrorMessage ?? "Sign-in didn't finish. Please try again.";
            }
        }
        catch (OperationCanceledException)
        {
            // Same rule as a cancelled result: quietly back to the buttons.
            _screen.IsBusy = false;
            _screen.ErrorMessage = null;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "auth", "ScrySignInView.OnProviderTapped: unexpected sign-in fault (showing connectivity-aware error to user)", ex);
            _screen.IsBusy = false;
            if (!await ProbeConnectivityAsync().ConfigureAwait(true))
            {
                SetOffline(true);
            }
            else
            {
                _screen.ErrorMessage = "Sign-in didn't finish. Please try again.";
            }
        }
        finally
        {
            _signInCts = null;
            cts.Dispose();
            _isSigningIn = false;
            // Runs on every path, including success, so the token panel unlocks when the flow
            // ends.
            SyncTokenPanel();
        }
    }

    /// <summary>
    /// Shared for the process so probes reuse connections; 8 seconds keeps the offline verdict from
    /// hanging the retry button.
    /// </summary>
    private static readonly HttpClient ProbeHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>Shallow reachability check: any HTTP response from the identity API counts as
    /// reachable, only a failed request counts as offline.</summary>
    private static async Task<bool> ProbeConnectivityAsync()
    {
        try
        {
            // The account service is reached through the configured relay (SCRY_RELAY_URL), not a fixed host.
            using var request = new HttpRequestMessage(HttpMethod.Get, ConfigLoader.Load().RelayBaseUrl + "/health");
            // The status code is never read: a 401 or 500 still proves the network path works.
            using var response = await ProbeHttp.SendAsync(request).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any provider value not listed falls back to email sign-in.
    /// </summary>
    private static AuthProviderHint ToLocalHint(ProviderHint hint) => hint switch
    {
        ProviderHint.Apple => AuthProviderHint.Apple,
        ProviderHint.Google => AuthProviderHint.Google,
        ProviderHint.Email => AuthProviderHint.Email,
        _ => AuthProviderHint.Email,
    };

    /// <summary>
    /// "picker" is only reachable if AuthProviderHint gains a value not listed here; ToLocalHint
    /// never produces one.
    /// </summary>
    private static string ProviderString(AuthProviderHint hint) => hint switch
    {
        AuthProviderHint.Apple => "apple",
        AuthProviderHint.Google => "google",
        AuthProviderHint.Email => "email",
        _ => "picker",
    };

    private static bool ContainsCancelled(string? message) =>
        message?.Contains("cancelled", StringComparison.OrdinalIgnoreCase) == true;

    private static bool SmellsLikeNetwork(string? message) =>
        message?.Contains("connection", StringComparison.OrdinalIgnoreCase) == true ||
        message?.Contains("network", StringComparison.OrdinalIgnoreCase) == true;
}
