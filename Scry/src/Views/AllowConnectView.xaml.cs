/*
 * Runs the sheet that lets someone connect to this machine for support. Loading the view triggers
 * StartAsync, which sends a start request through the host-control client. The client's started,
 * ended and status events then drive the display: the join code with a one-second expiry
 * countdown, a sign-in or generic error, or a no-plan panel. A guest connecting or the session
 * ending completes the sheet with true, while Stop, Close, See plans and Use different account
 * complete it with false. Teardown, reached through Dispose, detaches those event handlers and
 * cancels the start request if it is still in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Scry.Services;
using Scry.Shared.Ipc;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// The "allow connect" flow, shown as a sheet. On show it asks the host service to start a
/// support session, displays the returned join code with its own expiry countdown and a Copy
/// action, and waits for the guest to connect. On connect the view dismisses itself — either the
/// host status push or the support session's started/ended events carry the change.
///
/// This view only holds the presentation state — the code, its expiry clock, and the
/// cancellation token tying the flow to any teardown path.
/// </summary>
public partial class AllowConnectView : System.Windows.Controls.UserControl, ISheetContent, IDisposable
{
    private readonly BravelyAuthService _auth;
    private readonly AnalyticsService _analytics;
    private readonly HostControlClient? _hostControl;
    /// <summary>
    /// Passed to the start request, and cancelled and disposed only in Teardown.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set when a start reply arrives without an error, and cleared on session end; status pushes
    /// and session-ended events are judged against it.
    /// </summary>
    private bool _sessionStarted;
    /// <summary>
    /// Makes Teardown run once and makes later status pushes no-ops.
    /// </summary>
    private bool _tornDown;
    private DispatcherTimer? _expiryTimer;
    private DateTimeOffset? _expiresAtUtc;

    /// <summary>Raised with a source tag when the user asks to see plans.</summary>
    public event Action<string>? UpsellRequested;

    public ModalOverlayHost? Host { get; set; }

    public AllowConnectView(BravelyAuthService auth, AnalyticsService analytics,
        HostControlClient? hostControl)
    {
        InitializeComponent();
        _auth = auth;
        _analytics = analytics;
        _hostControl = hostControl;
        // Without a client no events are wired, and StartAsync shows the unreachable error.
        if (_hostControl is not null)
        {
            _hostControl.SupportSessionStarted += OnSupportSessionStarted;
            _hostControl.SupportSessionEnded += OnSupportSessionEnded;
            _hostControl.StatusChanged += OnHostStatusChanged;
        }
        // The request starts each time the control raises Loaded, not in the constructor.
        Loaded += async (_, _) => await StartAsync();
    }

    public System.Windows.Controls.Control InitialFocus => StopButton;
    public bool OnDefaultAction() => false;
    public bool OnCancelRequested() => true;

    public void Dispose()
    {
        Teardown();
    }

    private async Task StartAsync()
    {
        if (_hostControl is null || !_hostControl.IsConnected)
        {
            ShowError("The Scry host service isn't reachable right now. Try again in a moment.");
            return;
        }
        var idToken = await _auth.GetIdTokenAsync();
        if (string.IsNullOrEmpty(idToken))
        {
            ShowError("Sign in again to let someone connect.");
            return;
        }
        // Analytics are captured only after the send returns, so a failed send logs a warning and
        // shows the generic error without recording a start.
        try
        {
            await _hostControl.StartSupportSessionAsync(idToken, _cts.Token);
            _analytics.Capture("support_session_start_requested",
                new System.Collections.Generic.Dictionary<string, object?> { ["role"] = "host" }, null);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("AllowConnectView", "StartSupportSession send failed", ex);
            ShowError("Couldn't start sharing right now. Try again in a moment.");
        }
    }

    private void OnSupportSessionStarted(SupportSessionStartedBody body)
    {
        // Handlers may run off the UI thread, so all control updates are posted to the view's
        // dispatcher.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!string.IsNullOrEmpty(body.Error))
            {
                // "pro_required" gets its own panel with upgrade and account actions;
                // "auth_required" asks for a fresh sign-in; any other error text gets the generic
                // retry message.
                if (body.Error == "pro_required")
                {
                    ShowProRequired();
                    return;
                }
                string friendly = body.Error == "auth_required"
                    ? "Sign in again to let someone connect."
                    : "Couldn't start sharing right now. Try again in a moment.";
                ShowError(friendly);
                return;
            }
            _sessionStarted = true;
            PreparingPanel.Visibility = Visibility.Collapsed;
            ErrorLabel.Visibility = Visibility.Collapsed;
            ProRequiredActionsPanel.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Visible;
            CodeText.Text = ClientRelayClient.FormatJoinCode(body.JoinCode);
            if (body.ExpiresAtMs is { } expiresAtMs)
            {
                _expiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds((long)expiresAtMs);
                UpdateExpiryText();
                // A repeated started event stops the earlier timer before replacing it, so only
                // one countdown ticks.
                _expiryTimer?.Stop();
                _expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _expiryTimer.Tick += (_, _) => UpdateExpiryText();
                _expiryTimer.Start();
            }
            else
            {
                _expiresAtUtc = null;
                ExpiryText.Text = string.Empty;
            }
        }));
    }

    /// <summary>
    /// Formats the remaining time from _expiresAtUtc and stops the timer once it reaches zero.
    /// </summary>
    private void UpdateExpiryText()
    {
        if (_expiresAtUtc is not { } expiresAt)
        {
            ExpiryText.Text = string.Empty;
            return;
        }
        var remaining = expiresAt - DateTimeOffset.UtcNow;
        // Flooring makes a fraction of a second count as expired: 0.4 s remaining gives 0 and
        // shows "This code has expired".
        int seconds = (int)Math.Floor(remaining.TotalSeconds);
        if (seconds <= 0)
        {
            ExpiryText.Text = "This code has expired";
            _expiryTimer?.Stop();
            return;
        }
        if (seconds >= 60)
        {
            // Minutes round up, so 125 s gives floor 125, then ceiling of 2.08, which is 3 and
            // shows "Expires in 3 min"; exactly 60 s shows "1 min", and 59.7 s shows "Expires in
            // 59s".
            int minutes = (int)Math.Ceiling(seconds / 60d);
            ExpiryText.Text = $"Expires in {minutes} min";
            return;
        }
        ExpiryText.Text = $"Expires in {seconds}s";
    }

    private void OnHostStatusChanged(HostStatusBody status)
    {
        if (!status.SupportGuestConnected) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A push that arrives after teardown, or before a code was shown, does not close the
            // sheet.
            if (_tornDown || !_sessionStarted) return;
            _expiryTimer?.Stop();
            Host?.Complete(true);
        }));
    }

    /// <summary>
    /// A support session can end while the host status keeps reporting the guest connected —
    /// make sure that can never leave the sheet open showing a dead code.
    /// </summary>
    private void OnSupportSessionEnded(SupportSessionEndedBody body)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Any other reason closes the sheet even when no code was shown.
            if (!_sessionStarted && body.Reason == "ended") return; // start never created a session
            _expiryTimer?.Stop();
            _sessionStarted = false;
            Host?.Complete(true);
        }));
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try { System.Windows.Clipboard.SetText(CodeText.Text); }
        catch { /* clipboard may be transiently unavailable */ }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The sheet closes with false whether or not the stop request goes through.
        try { _hostControl?.StopSupportSessionAsync(CancellationToken.None); }
        catch { /* already dismissing; the code's expiry bounds a lost Stop */ }
        Host?.Complete(false);
    }

    private void HeaderClose_Click(object sender, RoutedEventArgs e)
    {
        Host?.Complete(false);
    }

    /// <summary>
    /// Idempotent; later Dispose calls return at once.
    /// </summary>
    private void Teardown()
    {
        if (_tornDown) return;
        _tornDown = true;
        _expiryTimer?.Stop();
        _expiryTimer = null;
        if (_hostControl is not null)
        {
            _hostControl.SupportSessionStarted -= OnSupportSessionStarted;
            _hostControl.SupportSessionEnded -= OnSupportSessionEnded;
            _hostControl.StatusChanged -= OnHostStatusChanged;
        }
        // Cancel a StartSupportSession still in flight.
        try { _cts.Cancel(); }
        catch { /* already cancelled */ }
        _cts.Dispose();
    }

    /// <summary>
    /// Hides every other panel so only the message shows, and freezes any countdown.
    /// </summary>
    private void ShowError(string message)
    {
        _expiryTimer?.Stop();
        PreparingPanel.Visibility = Visibility.Collapsed;
        CodePanel.Visibility = Visibility.Collapsed;
        ProRequiredActionsPanel.Visibility = Visibility.Collapsed;
        ErrorLabel.Text = message;
        ErrorLabel.Visibility = Visibility.Visible;
    }

    private void ShowProRequired()
    {
        _expiryTimer?.Stop();
        PreparingPanel.Visibility = Visibility.Collapsed;
        CodePanel.Visibility = Visibility.Collapsed;
        string email = _auth.SignedInEmail;
        // A blank or missing signed-in email drops the "Signed in as" prefix.
        ErrorLabel.Text = string.IsNullOrWhiteSpace(email)
            ? "This account has no active Scry plan."
            : $"Signed in as {email}. This account has no active Scry plan.";
        ErrorLabel.Visibility = Visibility.Visible;
        ProRequiredActionsPanel.Visibility = Visibility.Visible;
    }

    private void SeePlans_Click(object sender, RoutedEventArgs e)
    {
        // The sheet closes before the upsell is raised, with the "allow_connect" source tag.
        Host?.Complete(false);
        UpsellRequested?.Invoke("allow_connect");
    }

    private async void UseDifferentAccount_Click(object sender, RoutedEventArgs e)
    {
        Host?.Complete(false);
        // Sign-out runs only when the hosting window is a ClientWindow; otherwise the sheet just
        // closes.
        if (System.Windows.Window.GetWindow(this) is ClientWindow window)
            await window.SignOutAndReturnToSignInAsync();
    }
}
