/*
 * A tray popover that shows host status, account and pairing details, and passes user actions to
 * callbacks supplied by the caller. Refresh rebuilds the whole view from the host control client's
 * current status, the auth service, the device service and the paywall provider. It runs when the
 * window loads and again on every entitlement or host-status event. Those event subscriptions are
 * removed when the window closes. Most actions close the popover and then invoke a callback, while
 * host and updater calls run on the thread pool and ignore their failures. A static flag limits
 * the fresh-launch toast to one showing per sign-in, shared across popover instances.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Scry.Services;
using Scry.Utilities;

namespace Scry.Views;

public partial class TrayPopoverWindow : Window
{
    private readonly IPaywallProvider _activation;
    private readonly HostDeviceService _device;
    private readonly AnalyticsService _analytics;
    private readonly BravelyAuthService _auth;
    private readonly HostControlClient? _hostControlClient;
    private readonly IUpdateProvider? _updater;
    /// <summary>
    /// These callbacks are invoked after Close, so they run once the popover is already gone.
    /// </summary>
    private readonly Action _openSettings;
    private readonly Action _openClient;
    private readonly Action _routeAppOpen;
    private readonly Action _openSupport;
    /// <summary>
    /// Optional; JoinWithCode_Click falls back to _routeAppOpen when it is null.
    /// </summary>
    private readonly Action? _openJoin;

    /// <summary>
    /// Static, so it is shared by every popover instance. It is set the first time the toast shows
    /// and cleared only by SignOut_Click.
    /// </summary>
    private static bool _trayToastShown;

    public TrayPopoverWindow(
        IPaywallProvider activation,
        HostDeviceService device,
        AnalyticsService analytics,
        BravelyAuthService auth,
        HostControlClient? hostControlClient,
        IUpdateProvider? updater,
        Action openSettings,
        Action openClient,
        Action routeAppOpen,
        Action openSupport,
        Action? openJoin = null)
    {
        InitializeComponent();
        _activation = activation;
        _device = device;
        _analytics = analytics;
        _auth = auth;
        _hostControlClient = hostControlClient;
        _updater = updater;
        _openSettings = openSettings;
        _openClient = openClient;
        _routeAppOpen = routeAppOpen;
        _openSupport = openSupport;
        _openJoin = openJoin;

        // Both the full refresh and the toast check run each time the window loads. The toast is
        // checked only here, not on later entitlement events.
        Loaded += (_, _) =>
        {
            Refresh();
            MaybeShowFreshLaunchToast();
        };
        // These events hold a reference to this window until the Closed handler below removes
        // them.
        _activation.EntitlementChanged += OnEntitlementChanged;
        if (_hostControlClient is not null)
        {
            _hostControlClient.StatusChanged += OnHostStatusChanged;
        }

        Closed += (_, _) =>
        {
            _activation.EntitlementChanged -= OnEntitlementChanged;
            if (_hostControlClient is not null)
            {
                _hostControlClient.StatusChanged -= OnHostStatusChanged;
            }
        };
    }

    /// <summary>
    /// The event may be raised on any thread. Refresh touches WPF elements, so off the UI thread it
    /// is queued on the dispatcher.
    /// </summary>
    private void OnEntitlementChanged()
    {
        if (Dispatcher.CheckAccess())
        {
            Refresh();
        }
        else
        {
            _ = Dispatcher.BeginInvoke(Refresh);
        }
    }

    /// <summary>
    /// The status payload is ignored because Refresh reads CurrentStatus directly.
    /// </summary>
    private void OnHostStatusChanged(Scry.Shared.Ipc.HostStatusBody _)
    {
        if (Dispatcher.CheckAccess())
        {
            Refresh();
        }
        else
        {
            Dispatcher.BeginInvoke(Refresh);
        }
    }

    /// <summary>
    /// Exactly one block is chosen, tested in this order: signed out, unregistered, degraded
    /// service, needs subscription, ready. Any exception is swallowed, which leaves the previous UI
    /// state on screen.
    /// </summary>
    private void Refresh()
    {
        try
        {
            var status = _hostControlClient?.CurrentStatus;
            var rawLabel = status?.StatusLabel;
            // The normalized header drives both the status text and the dot colour, so the two
            // always agree.
            var header = ThemeBrushes.NormalizeHeader(rawLabel);
            StatusLabel.Text = ThemeBrushes.HeaderLabel(header);
            StatusDot.Fill = ThemeBrushes.Status(this, header).Dot;

            // Being signed in requires both the flag and a non-blank account id.
            var signedIn = _auth.IsSignedIn && !string.IsNullOrWhiteSpace(_auth.BravelyAccountId);
            var registered = _device.IsRegistered;
            // Degraded counts only when a host client exists.
            var degraded = ThemeBrushes.IsServiceDegraded(rawLabel) && _hostControlClient is not null;

            // The sign-out item and its separator always share the same visibility.
            SignOutItem.Visibility = SignOutSeparator.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            // Comparing to true leaves the item disabled when there is no updater.
            CheckUpdatesItem.IsEnabled = _updater?.CanCheckForUpdates == true;
            ProPill.Visibility = _activation.IsPro ? Visibility.Visible : Visibility.Collapsed;

            if (!signedIn)
            {
                ShowOnly(SignedOutBlock);
                return;
            }
            if (!registered)
            {
                ShowOnly(UnregisteredBlock);
                return;
            }
            if (degraded)
            {
                ShowOnly(ReadinessBlock);
                BindReadiness(rawLabel);
                return;
            }

            // Entitlement is resolved asynchronously. A caller whose first
            // check has not landed yet is unresolved, not unsubscribed:
            // Ready shows now.
            var subscribed = _activation.IsUsable;
            var unresolved = !_activation.EntitlementResolved;
            // Example: IsUsable false, resolved true, first connection not completed gives
            // freshLaunch true, so Ready shows. If the first connection has completed, the
            // Subscribe block shows instead.
            var freshLaunch = !subscribed && _activation.EntitlementResolved &&
                !FirstConnection.HasCompleted(_auth.BravelyAccountId);
            if (!subscribed && !unresolved && !freshLaunch) { ShowOnly(SubscribeBlock); return; }

            ShowOnly(ReadyBlock);
            // The email is preferred, and the account id is shown when the email is blank.
            AccountLabel.Text = !string.IsNullOrWhiteSpace(_auth.SignedInEmail) ? _auth.SignedInEmail : _auth.BravelyAccountId;
            var code = EffectivePairingCode();
            // An em dash stands in when neither the host nor the device has a code.
            PairingCodeBox.Text = string.IsNullOrWhiteSpace(code) ? "—" : code;
            // The degraded case has already returned above, so here this depends only on having a
            // host client.
            var hostReady = _hostControlClient is not null && !degraded;
            AdvertiseCheckbox.IsChecked = status?.Advertising == true;
            AdvertiseCheckbox.IsEnabled = hostReady;
            // A missing status counts as zero sessions, which enables the button.
            AllowConnectButton.IsEnabled = (status?.ActiveSessionCount ?? 0) == 0;

            var connected = status?.ConnectedClientEmail;
            if (!string.IsNullOrWhiteSpace(connected))
            {
                ConnectedDivider.Visibility = Visibility.Visible;
                ConnectedRow.Visibility = Visibility.Visible;
                ConnectedLabel.Text = "Connected: " + connected;
            }
            else
            {
                ConnectedDivider.Visibility = Visibility.Collapsed;
                ConnectedRow.Visibility = Visibility.Collapsed;
            }

            // A controlled session shows the End Session button and the divider even when no
            // connected email is known.
            var controlled = Scry.Shared.Session.HostBar.IsControlled(status);
            EndSessionButton.Visibility = controlled ? Visibility.Visible : Visibility.Collapsed;
            if (controlled) ConnectedDivider.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { _ = ex; }
    }

    /// <summary>
    /// Matches by reference. An element that is none of the five blocks collapses all of them.
    /// </summary>
    private void ShowOnly(FrameworkElement block)
    {
        SignedOutBlock.Visibility = ReferenceEquals(block, SignedOutBlock) ? Visibility.Visible : Visibility.Collapsed;
        UnregisteredBlock.Visibility = ReferenceEquals(block, UnregisteredBlock) ? Visibility.Visible : Visibility.Collapsed;
        ReadinessBlock.Visibility = ReferenceEquals(block, ReadinessBlock) ? Visibility.Visible : Visibility.Collapsed;
        ReadyBlock.Visibility = ReferenceEquals(block, ReadyBlock) ? Visibility.Visible : Visibility.Collapsed;
        SubscribeBlock.Visibility = ReferenceEquals(block, SubscribeBlock) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Matches exact label text. Any other label, including null, shows the generic finishing-setup
    /// message with no action button.
    /// </summary>
    private void BindReadiness(string? rawLabel)
    {
        switch (rawLabel)
        {
            case "Host service unavailable":
                ServiceTitle.Text = "Scry background service";
                ServiceDetail.Text = "Scry's background service isn't running. Open Scry to repair it so this PC can be reached.";
                ServiceActionButton.Content = "Open Scry";
                ServiceActionButton.Visibility = Visibility.Visible;
                return;
            case "Finish setup":
                ServiceTitle.Text = "Finish setup";
                ServiceDetail.Text = "Scry needs another step before this PC can be reached.";
                ServiceActionButton.Content = "Open Scry";
                ServiceActionButton.Visibility = Visibility.Visible;
                return;
            default:
                ServiceTitle.Text = "Finishing setup";
                ServiceDetail.Text = "Scry is finishing setup on this PC. This should only take a moment.";
                ServiceActionButton.Visibility = Visibility.Collapsed;
                return;
        }
    }

    /// <summary>
    /// Centres the popover on the icon and keeps it 4 units inside the work area. Example: icon
    /// left 1000 and width 20 give centre 1010; width 300 gives raw left 860; with a work-area
    /// right edge of 1100 the limit is 796. Math.Clamp throws when the work area is narrower than
    /// the window plus 8.
    /// </summary>
    public void ShowAt(TrayAnchor.Anchor anchor)
    {
        var work = anchor.WorkArea;
        var width = Width;
        var height = Height;
        var iconCenterX = anchor.IconRect.Left + anchor.IconRect.Width / 2.0;
        var rawLeft = iconCenterX - (width / 2.0);
        var left = Math.Clamp(rawLeft, work.Left + 4, work.Right - width - 4);
        double rawTop;
        bool below;
        // Only a top taskbar places the popover below the icon. Every other edge places it 8 units
        // above the icon.
        if (anchor.Edge == TrayAnchor.TaskbarEdge.Top)
        {
            rawTop = anchor.IconRect.Bottom + 8;
            below = true;
            var top = Math.Clamp(rawTop, work.Top + 4, work.Bottom - height - 4);
            Left = left;
            Top = top;
        }
        else
        {
            rawTop = anchor.IconRect.Top - height - 8;
            below = false;
            var top = Math.Clamp(rawTop, work.Top + 4, work.Bottom - height - 4);
            Left = left;
            Top = top;
        }
        PositionArrow(below, iconCenterX, left, width);
        Show();
        Activate();
    }

    /// <summary>
    /// Continuing the example: 1010 - 796 - 9 = 205. That lies within 14 to 268 (300 - 18 - 14), so
    /// the arrow stays at 205. The render origin becomes (205 + 9) / 300, about 0.71, at the
    /// arrow's edge. Any failure is ignored.
    /// </summary>
    private void PositionArrow(bool below, double iconCenterX, double popoverLeft, double width)
    {
        try
        {
            const double arrowWidth = 18;
            var x = iconCenterX - popoverLeft - (arrowWidth / 2);
            var clampedX = Math.Clamp(x, 14, width - arrowWidth - 14);
            if (below)
            {
                ArrowTop.Margin = new Thickness(clampedX, 0, 0, -1);
                ArrowTop.Visibility = Visibility.Visible;
                ArrowBottom.Visibility = Visibility.Collapsed;
                PopoverChrome.RenderTransformOrigin = new Point((clampedX + (arrowWidth / 2)) / width, 0);
            }
            else
            {
                ArrowBottom.Margin = new Thickness(clampedX, -1, 0, 0);
                ArrowBottom.Visibility = Visibility.Visible;
                ArrowTop.Visibility = Visibility.Collapsed;
                PopoverChrome.RenderTransformOrigin = new Point((clampedX + (arrowWidth / 2)) / width, 1);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Losing activation closes the popover.
    /// </summary>
    private void OnDeactivated(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The flag is set before the toast appears, so a failure here is never retried. The hide runs
    /// on a pool-thread continuation and marshals back to the UI thread through Dispatcher.Invoke.
    /// </summary>
    private void MaybeShowFreshLaunchToast()
    {
        if (_trayToastShown)
        {
            return;
        }

        var signedIn = _auth.IsSignedIn && !string.IsNullOrWhiteSpace(_auth.BravelyAccountId);
        if (!signedIn || !_activation.EntitlementResolved)
        {
            return;
        }

        _trayToastShown = true;
        try
        {
            TrayFreshLaunchToast.Visibility = Visibility.Visible;
            System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        TrayFreshLaunchToast.Visibility = Visibility.Collapsed;
                    }
                    catch
                    {
                    }
                });
            });
        }
        catch
        {
        }
    }

    private void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        _routeAppOpen();
    }

    /// <summary>
    /// The host's live code wins over the device's stored code. The result is empty when neither
    /// has one.
    /// </summary>
    private string EffectivePairingCode()
    {
        var hostCode = _hostControlClient?.CurrentStatus.PairingCode;
        return !string.IsNullOrWhiteSpace(hostCode)
            ? hostCode
            : _device.PairingCode ?? string.Empty;
    }

    /// <summary>
    /// Clipboard and analytics failures are swallowed. The tooltip reads "Copied" for 1.5 seconds
    /// and then reverts.
    /// </summary>
    private void CopyPairingCode_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(EffectivePairingCode());
            _analytics.Capture("pairing_code_copied", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["source"] = "menu_bar",
            });
            PairingCopyButton.ToolTip = "Copied";
            System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        PairingCopyButton.ToolTip = "Copy pairing code";
                    }
                    catch
                    {
                    }
                });
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The choice is stored locally even when there is no client. The host call's result is
    /// ignored, so the checkbox may differ from the host until the next status refresh.
    /// </summary>
    private void AdvertiseCheckbox_Click(object? sender, RoutedEventArgs e)
    {
        var requested = AdvertiseCheckbox.IsChecked == true;
        HostSettingsStore.AdvertiseEnabled = requested;
        var client = _hostControlClient;
        if (client is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try { await client.SetAdvertisingAsync(requested).ConfigureAwait(false); }
            catch (Exception ex) { _ = ex; }
        });
    }

    /// <summary>
    /// When the entitlement is not usable, this goes to the app instead of the support callback.
    /// </summary>
    private void AllowConnect_Click(object? sender, RoutedEventArgs e)
    {
        var isSubscribed = _activation.IsUsable;
        if (!isSubscribed)
        {
            // Hand off to the app, which owns the entitlement check.
            Close();
            _routeAppOpen();
            return;
        }

        Close();
        _openSupport();
    }

    /// <summary>
    /// The popover closes first. Ending the session then runs in the background, and its failures
    /// are discarded.
    /// </summary>
    private void EndSession_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        var client = _hostControlClient;
        if (client is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try { await client.EndActiveSessionAsync().ConfigureAwait(false); }
            catch { }
        });
    }

    private void JoinWithCode_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        if (_openJoin is not null) _openJoin(); else _routeAppOpen();
    }

    /// <summary>
    /// Opens the client, which the readiness text says can repair or finish setup.
    /// </summary>
    private void ServiceAction_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        _openClient();
    }

    private void Subscribe_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        _routeAppOpen();
    }

    /// <summary>
    /// Opens the clicked element's own context menu, anchored to that element.
    /// </summary>
    private void OverflowMenu_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }
        var menu = element.ContextMenu;
        if (menu is null)
        {
            return;
        }
        menu.PlacementTarget = element;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Rechecks CanCheckForUpdates in case the menu state went stale after the last refresh.
    /// </summary>
    private void CheckUpdates_Click(object? sender, RoutedEventArgs e)
    {
        var updater = _updater;
        if (updater is null || !updater.CanCheckForUpdates)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try { await updater.CheckInteractiveAsync().ConfigureAwait(false); }
            catch (Exception ex) { _ = ex; }
        });
    }

    /// <summary>
    /// The popover closes before the confirmation prompt. Clearing the flag lets the toast show
    /// again after the next sign-in.
    /// </summary>
    private async void SignOut_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        if (!SignOutCopy.Confirm())
        {
            return;
        }

        _trayToastShown = false;
        try
        {
            if (System.Windows.Application.Current is App app)
            {
                await app.SignOutAsync();
            }
        }
        catch (Exception ex) { _ = ex; }
    }

    private void Settings_Click(object? sender, RoutedEventArgs e)
    {
        Close();
        _openSettings();
    }

    private void Quit_Click(object? sender, RoutedEventArgs e)
    {
        // Shuts down the whole application, not just the popover.
        System.Windows.Application.Current.Shutdown();
    }
}
