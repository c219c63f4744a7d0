#if WINDOWS
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Scry.Onboarding;
using Scry.Services;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// The WPF client's session screen: one <see cref="SessionController"/> per session, its frames
/// drawn by <see cref="RemoteRenderer"/> (fitted with <see cref="ViewportTransform"/>), the
/// pointer, wheel and keys sent to the host, and a band with the computer's name and Disconnect.
/// After the first frame of an account's first connection it asks for the money question.
/// </summary>
public sealed class SessionView : UserControl
{
    private readonly AnalyticsService _analytics;
    private readonly BravelyAuthService _auth;
    private readonly ActivationService _activation;
    private readonly RemoteRenderer _renderer = new();
    private readonly Grid _canvas = new() { Focusable = true, Background = Brushes.Black };
    private readonly Border _band;
    private readonly TextBlock _title = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    private SessionController? _controller;
    private string? _deviceId;
    private bool _celebrationPending;

    public SessionView(AnalyticsService analytics, BravelyAuthService auth, ActivationService activation)
    {
        _analytics = analytics;
        _auth = auth;
        _activation = activation;
        var disconnect = new Button { Content = "Disconnect", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(6) };
        disconnect.Click += async (_, _) => await DisconnectAsync();
        var bandRow = new DockPanel();
        DockPanel.SetDock(disconnect, Dock.Right);
        bandRow.Children.Add(disconnect);
        bandRow.Children.Add(_title);
        _band = new Border { Background = new SolidColorBrush(Color.FromRgb(31, 31, 36)), Child = bandRow };
        var root = new DockPanel();
        DockPanel.SetDock(_band, Dock.Top);
        root.Children.Add(_band);
        root.Children.Add(_canvas);
        Content = root;
        _renderer.AttachTo(_canvas);
        _renderer.FrameSizeChanged += () => Dispatcher.BeginInvoke(Relayout);
        _canvas.SizeChanged += (_, _) => Relayout();
        _canvas.MouseMove += (_, e) => Pointer(e, "mouse-move", null);
        _canvas.MouseDown += (_, e) => { _canvas.Focus(); Pointer(e, "mouse-down", ButtonName(e.ChangedButton)); };
        _canvas.MouseUp += (_, e) => Pointer(e, "mouse-up", ButtonName(e.ChangedButton));
        _canvas.MouseWheel += (_, e) => _controller?.SendInput("mouse-scroll", new { dx = 0, dy = -e.Delta / 120.0 });
        _canvas.PreviewKeyDown += (_, e) => e.Handled = Key(e, "key-down");
        _canvas.PreviewKeyUp += (_, e) => e.Handled = Key(e, "key-up");
        _activation.EntitlementChanged += () => Dispatcher.BeginInvoke(DecideFirstConnection);
    }

    /// <summary>(trigger, reason): the session asks the window to raise the money question.</summary>
    public event Action<MoneyTrigger, string>? UpsellRequested;

    /// <summary>The session ended and the window should go back to its canvas.</summary>
    public event Action? BackRequested;

    /// <summary>A session is connecting, live or recovering (from its start until it ends).</summary>
    public bool IsBusy => _controller is not null;

    public bool RemoteHasKeyboardFocus => _canvas.IsKeyboardFocused;

    public SessionController? GetActiveController() => _controller;

    public bool IsForDevice(ScryDevice device) => string.Equals(device.DeviceId, _deviceId, StringComparison.Ordinal);

    public void RefreshTargetName(ScryDevice device)
    {
        _title.Text = device.DisplayName;
        _controller?.SetTargetName(device.DisplayName);
    }

    public void SetSessionBandVisible(bool visible) => _band.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    public Task ConnectAsync(ScryDevice device)
    {
        _deviceId = device.DeviceId;
        var controller = Begin(device.DisplayName);
        return RunAsync(controller.ConnectAsync(device.DeviceId, null));
    }

    public Task JoinSupportSessionAsync(string sessionId, string code, string label)
    {
        _deviceId = null;
        var controller = Begin(label);
        return RunAsync(controller.JoinSupportSessionAsync(sessionId, code));
    }

    public async Task DisconnectAsync(string reason = "user_disconnect")
    {
        if (_controller is not { } c) return;
        await c.DisconnectAsync(reason).ConfigureAwait(true);
        End();
    }

    /// <summary>The window is closing: end the session without waiting for it.</summary>
    public void EndSessionForWindowClose() => _ = _controller?.DisconnectAsync("window_closed");

    private SessionController Begin(string name)
    {
        End();
        _title.Text = name;
        var c = new SessionController(() => _auth.GetIdTokenAsync(), _analytics);
        c.SetTargetName(name);
        c.VideoFrameReceived += _renderer.OnVideoFrame;
        c.FirstFrameReceived += () => Dispatcher.BeginInvoke(() => { _celebrationPending = true; DecideFirstConnection(); });
        c.UnexpectedSessionDeath += reason => Dispatcher.BeginInvoke(() =>
        {
            DiagnosticLogBuffer.Shared.Warn("SessionView", "Session ended unexpectedly: " + reason, null);
            End();
        });
        _controller = c;
        return c;
    }

    private async Task RunAsync(Task<ConnectResult> connect)
    {
        var result = await connect.ConfigureAwait(true);
        if (result.Succeeded) { _canvas.Focus(); return; }
        ScryDialog.Alert(Window.GetWindow(this), "Couldn't connect", result.ErrorMessage ?? "Scry couldn't reach that computer.");
        End();
    }

    private void End()
    {
        if (_controller is not { } c) return;
        c.VideoFrameReceived -= _renderer.OnVideoFrame;
        _controller = null;
        _celebrationPending = false;
        _renderer.Clear();
        BackRequested?.Invoke();
    }

    /// <summary>The first-connection moment (ScryFirstConnectionRules): marked once per account, then the money question.</summary>
    private void DecideFirstConnection()
    {
        if (!_celebrationPending || _auth.BravelyAccountId is not { } account) return;
        var action = ScryFirstConnectionRules.DecideOnConnected(FirstConnection.HasCompleted(account),
            _activation.EntitlementResolved, _activation.AccessState);
        if (action == ScryFirstConnectionRules.ConnectedAction.Defer) return;
        _celebrationPending = false;
        if (action == ScryFirstConnectionRules.ConnectedAction.None) return;
        var first = FirstConnection.MarkCelebrated(account);
        if (first && action == ScryFirstConnectionRules.ConnectedAction.RunCelebration)
            UpsellRequested?.Invoke(MoneyTrigger.FirstConnectionSequence, "first_connection");
    }

    private void Relayout()
    {
        var input = new ViewportTransform.Inputs(_canvas.ActualWidth, _canvas.ActualHeight, _renderer.FrameWidth, _renderer.FrameHeight,
            1.0, _renderer.ScalingMode);
        if (input.HasFrame) _renderer.ApplyLayout(ViewportTransform.Rect(input), _renderer.ScalingMode == VideoScalingMode.SharpFit);
    }

    private void Pointer(MouseEventArgs e, string type, string? button)
    {
        if (_controller is not { } c) return;
        var p = e.GetPosition(_canvas);
        var input = new ViewportTransform.Inputs(_canvas.ActualWidth, _canvas.ActualHeight, _renderer.FrameWidth, _renderer.FrameHeight,
            1.0, _renderer.ScalingMode);
        if (!ViewportTransform.TryMapClamped(input, p.X, p.Y, out var nx, out var ny)) return;
        if (button is null) c.SendPointerMove(nx, ny);
        else c.SendInput(type, new { x = nx, y = ny, button });
    }

    private static string ButtonName(MouseButton b) => b switch { MouseButton.Right => "right", MouseButton.Middle => "middle", _ => "left" };

    private bool Key(KeyEventArgs e, string type)
    {
        if (_controller is not { } c) return false;
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (HostKeyTranslator.Translate(key, c.HostPlatform) is not { } code) return false;
        c.SendInput(type, new { keyCode = code, modifiers = HostKeyTranslator.ModifiersFor(Keyboard.Modifiers, c.HostPlatform) });
        return true;
    }
}
#endif
