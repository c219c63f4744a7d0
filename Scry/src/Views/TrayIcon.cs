using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drawing = System.Drawing;
using H.NotifyIcon;
using Microsoft.Extensions.Logging;
using Scry.Services;
using Scry.Shared.Session;
using Scry.Utilities;

namespace Scry.Views;

/// <summary>
/// Owns the notification-area icon, its context menu and the quick-info popover. Every UI change is
/// marshalled to the application dispatcher, so events may be raised from any thread.
/// </summary>
public class TrayIcon : IDisposable
{
    private TaskbarIcon? _taskbarIcon;
    private TrayPopoverWindow? _popoverWindow;
    private readonly IPaywallProvider _activation;
    private readonly HostDeviceService _device;
    private readonly AnalyticsService _analytics;
    private readonly BravelyAuthService _auth;
    private readonly HostControlClient? _hostControlClient;
    private readonly IUpdateProvider? _updater;
    private readonly ILogger<TrayIcon>? _logger;

    // Marketing trial chip state. Null/empty means "this user has no trial state
    // we know about" (e.g. signed out) and the chip is hidden.
    private string? _trialChipText;

    private static Drawing.Icon? _controlledIcon;

    /// <summary>
    /// Static, so drawn icons are shared by every instance and kept until Dispose clears them. It
    /// holds one entry per header status, filled lazily by IconFor.
    /// </summary>
    private static readonly Dictionary<ThemeBrushes.HeaderStatus, Drawing.Icon> _iconCache = new();

    public TrayIcon(IPaywallProvider activation, HostDeviceService device,
        AnalyticsService analytics, BravelyAuthService auth,
        HostControlClient? hostControlClient = null,
        IUpdateProvider? updater = null,
        ILogger<TrayIcon>? logger = null)
    {
        _activation = activation;
        _device = device;
        _analytics = analytics;
        _auth = auth;
        _hostControlClient = hostControlClient;
        _updater = updater;
        _logger = logger;
    }

    public void InitializeTray()
    {
        _taskbarIcon = new TaskbarIcon
        {
            Icon = CurrentStateIcon(),
            ContextMenu = BuildContextMenu(),
        };
        // A notify icon made in code (not placed in XAML) is shown once created.
        _taskbarIcon.ForceCreate(enablesEfficiencyMode: false);

        // Suppress the tray tooltip by cancelling it on PreviewTrayToolTipOpen.
        _taskbarIcon.PreviewTrayToolTipOpen += (_, e) => { e.Handled = true; };

        // Left-click opens the popover.
        _taskbarIcon.TrayLeftMouseUp += (_, _) =>
        {
            _logger?.LogInformation("Tray left-click received; routing to ShowPopover");
            ShowPopover();
        };
        _taskbarIcon.TrayMouseDoubleClick += (_, _) =>
        {
            _logger?.LogInformation("Tray double-click received; routing to ShowClientWindow");
            (System.Windows.Application.Current as App)?.ShowClientWindow();
        };

        _logger?.LogInformation("TrayIcon initialized (handlers wired: left-click → popover, double-click → client window)");

        // Refresh the menu and icon when entitlement changes (purchase, refund,
        // trial expiry, sign-out). The chip text itself is pushed via SetTrialChip.
        _activation.EntitlementChanged += RebuildMenu;
        // Both handlers hang off the same event: the menu's rows and the icon's tint both depend
        // on entitlement.
        _activation.EntitlementChanged += RefreshIcon;

        // The tray icon reads host connection state for its tint, and the menu's
        // "Status:" row reads the same CurrentStatus snapshot, so both are
        // refreshed on every status change.
        if (_hostControlClient != null)
            _hostControlClient.StatusChanged += OnHostStatusChanged;
    }

    /// <summary>
    /// The payload is ignored. Both refreshes re-read CurrentStatus from the client, so the body
    /// adds nothing.
    /// </summary>
    private void OnHostStatusChanged(Scry.Shared.Ipc.HostStatusBody _)
    {
        RebuildMenu();
        RefreshIcon();
    }

    /// <summary>
    /// Replaces the trial chip text and rebuilds the tray menu. Pass
    /// <c>null</c> or empty to hide the chip entirely. Safe to call from any
    /// thread; marshals to the UI dispatcher internally.
    /// </summary>
    public void SetTrialChip(string? chipText)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application or dispatcher, this falls through and runs on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => SetTrialChip(chipText)));
            return;
        }

        // Guard: if the caller passed the same string we already have, skip
        // the rebuild entirely so re-asserting state doesn't disturb an open menu.
        if (string.Equals(_trialChipText, chipText, StringComparison.Ordinal))
            return;

        _trialChipText = chipText;
        RebuildMenu();
    }

    /// <summary>
    /// Rebuilds the tray's context menu so dynamic rows reflect the latest state.
    ///
    /// Skips the rebuild when the menu is currently open — replacing
    /// <c>ContextMenu</c> while it's visible collapses the popup. The new
    /// menu's items are picked up on a later rebuild once the menu is closed.
    /// </summary>
    private void RebuildMenu()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RebuildMenu));
            return;
        }
        // The menu is not replaced while it is open. The skipped update shows up only on the next
        // rebuild after it closes, not when it closes.
        if (_taskbarIcon?.ContextMenu is { IsOpen: true })
            return;
        try
        {
            // This stays null until InitializeTray runs, so earlier events are no-ops.
            if (_taskbarIcon is not null)
                _taskbarIcon.ContextMenu = BuildContextMenu();
        }
        catch
        {
            // Best-effort UI cosmetics; swallow to avoid crashing the poll loop.
        }
    }

    // App-icon source used when the state icon can't be drawn.
    private static Drawing.Icon LoadIcon()
    {
        // 1) Try the WPF pack URI (works in a live WPF app with pack loader registered).
        try
        {
            var resInfo = Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/app.ico", UriKind.Absolute));
            if (resInfo?.Stream is { } s)
            {
                // The stream is disposed as soon as the Icon is built from it.
                using (s) return new Drawing.Icon(s);
            }
        }
        catch
        {
            // fall through to the embedded resource lookup.
        }

        // 2) Try the embedded manifest resource.
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (var es = asm.GetManifestResourceStream("Scry.Resources.app.ico"))
            {
                if (es is not null) return new Drawing.Icon(es);
            }
        }
        catch
        {
            // fall through to filesystem
        }

        // 3) Last-resort filesystem lookup next to the exe.
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
            if (File.Exists(path)) return new Drawing.Icon(path);
        }
        catch
        {
            // fall through to plain fallback
        }

        // 4) Plain fallback so the tray slot is never empty.
        using var bmp = new Drawing.Bitmap(32, 32);
        using (var g = Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(ThemeBrushes.ToDrawingColor("ScryAccentBrush", ThemeBrushes.Accent));
        }
        // Clone gives a managed Icon that does not depend on the bitmap disposed at the end of
        // this method.
        return (Drawing.Icon)Drawing.Icon.FromHandle(bmp.GetHicon()).Clone();
    }

    /// <summary>
    /// Icon for the current host state. While a controller is connected the
    /// icon uses the accent colour; otherwise the dot colour follows the host
    /// state (online, connecting, error or offline).
    /// </summary>
    private Drawing.Icon CurrentStateIcon()
    {
        return IsControlled() ? ControlledIcon() : IconFor(CurrentHeaderStatus());
    }

    /// <summary>True while a controller is connected to this host.</summary>
    private bool IsControlled()
    {
        var client = _hostControlClient;
        // IsConnected is checked first, so a status snapshot left over from a dropped connection
        // never counts as controlled.
        return client != null && client.IsConnected && HostBar.IsControlled(client.CurrentStatus);
    }

    /// <summary>The accent-coloured icon used while controlled.</summary>
    private static Drawing.Icon ControlledIcon() =>
        _controlledIcon ??= DrawStateIcon(ThemeBrushes.ToDrawingColor("ScryAccentBrush", ThemeBrushes.Accent)) ?? LoadIcon();

    private ThemeBrushes.HeaderStatus CurrentHeaderStatus()
    {
        // A signed-out host has no host link, but a stale StatusLabel may still
        // say "online", so force offline when not signed in.
        var status = ThemeBrushes.NormalizeHeader(_hostControlClient?.CurrentStatus.StatusLabel);
        // An empty or whitespace account id is treated the same as being signed out.
        if (!_auth.IsSignedIn || string.IsNullOrWhiteSpace(_auth.BravelyAccountId))
            status = ThemeBrushes.HeaderStatus.Offline;
        return status;
    }

    private void RefreshIcon()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(RefreshIcon));
            return;
        }
        try
        {
            if (_taskbarIcon is not null)
                _taskbarIcon.Icon = CurrentStateIcon();
        }
        catch
        {
            // Best-effort UI cosmetics; swallow to avoid crashing the poll loop.
        }
    }

    private static Drawing.Icon IconFor(ThemeBrushes.HeaderStatus status)
    {
        // A LoadIcon fallback is not cached, so a failed draw is retried on the next refresh for
        // that status.
        if (_iconCache.TryGetValue(status, out var cached))
            return cached;
        var icon = DrawStateIcon(ThemeBrushes.ToDrawingColor(StatusBrushKey(status), StatusFallback(status)));
        if (icon is null)
            return LoadIcon();
        _iconCache[status] = icon;
        return icon;
    }

    /// <summary>
    /// Draws the Scry logo (embedded <c>ScryLogo.png</c>) at tray size, with a
    /// small dot showing host state in the bottom-right corner. The dot carries
    /// the state colour and is ringed in the window colour so it reads cleanly
    /// against the logo.
    /// </summary>
    private static Drawing.Icon? DrawStateIcon(Drawing.Color dotColor)
    {
        // Zero means GetHicon never ran, and the finally block then has no handle to destroy.
        IntPtr hIcon = IntPtr.Zero;
        try
        {
            using var bmp = new Drawing.Bitmap(32, 32, Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                // A null logo leaves the bitmap transparent, and only the status dot is drawn.
                using (var logo = LoadLogoBitmap())
                {
                    if (logo is not null)
                        g.DrawImage(logo, new Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
                }

                const int dotW = 9;
                const int pad = 1;
                // With a 32×32 bitmap, the dot sits at x = y = 32 − 9 − 1 = 22. It spans 22..30,
                // leaving a 1 px margin on the right and bottom edges.
                var dotRect = new Drawing.Rectangle(bmp.Width - dotW - pad, bmp.Height - dotW - pad, dotW, dotW);
                var ring = ThemeBrushes.ToDrawingColor("ScryWindowBrush", ThemeBrushes.Window);
                using (var fill = new Drawing.SolidBrush(dotColor))
                using (var border = new Drawing.Pen(ring, 2f))
                {
                    g.FillEllipse(fill, dotRect);
                    // The ring is drawn after the fill so the 2 px pen, centred on the ellipse
                    // edge, covers the fill's outer edge.
                    g.DrawEllipse(border, dotRect);
                }
            }

            // Clone() copies the icon data into a new Icon so the handle can be
            // destroyed in the finally block while the returned instance stays valid.
            IntPtr hBmp = bmp.GetHicon();
            // The handle is recorded before FromHandle and Clone run. If either throws, the
            // finally block still destroys it.
            hIcon = hBmp;
            using var clone = Drawing.Icon.FromHandle(hBmp);
            // The clone owns its own copy of the icon data. The wrapper made by FromHandle is
            // disposed here, and its handle is destroyed in the finally block.
            return (Drawing.Icon)clone.Clone();
        }
        catch
        {
            // Returning null sends callers to the LoadIcon fallback.
            return null;
        }
        finally
        {
            if (hIcon != IntPtr.Zero)
            {
                try { DestroyIcon(hIcon); }
                catch { /* swallow — nothing else actionable */ }
            }
        }
    }

    /// <summary>
    /// This native call frees the HICON that GetHicon allocates.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>Loads the embedded Scry logo for the tray-icon compositor.</summary>
    private static Drawing.Bitmap? LoadLogoBitmap()
    {
        try
        {
            var resInfo = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Resources/ScryLogo.png", UriKind.Absolute));
            if (resInfo?.Stream is { } s)
            {
                using (s)
                using (var src = new Drawing.Bitmap(s))
                    return new Drawing.Bitmap(src);
            }
        }
        catch
        {
            // Composition skips the base image and lets the dot read alone.
        }
        return null;
    }

    private static string StatusBrushKey(ThemeBrushes.HeaderStatus s) => s switch
    {
        ThemeBrushes.HeaderStatus.Online => "ScrySuccessBrush",
        ThemeBrushes.HeaderStatus.Connecting => "ScryConnectingBrush",
        ThemeBrushes.HeaderStatus.Error => "ScryErrorBrush",
        _ => "ScryOfflineBrush",
    };

    // Fallback colours used when the theme brush key can't be resolved.
    private static System.Windows.Media.Color StatusFallback(ThemeBrushes.HeaderStatus s) => s switch
    {
        ThemeBrushes.HeaderStatus.Online => ThemeBrushes.Success,
        ThemeBrushes.HeaderStatus.Connecting => ThemeBrushes.Connecting,
        ThemeBrushes.HeaderStatus.Error => ThemeBrushes.Error,
        _ => ThemeBrushes.Offline,
    };

    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        var statusMenuItem = new MenuItem
        {
            Header = _device.IsRegistered ? $"Status: {BuildStatusMenuText()}" : "Status: Not registered",
            IsEnabled = false,
            FontStyle = FontStyles.Italic,
        };

        var openMenuItem = new MenuItem { Header = "Open Scry" };
        openMenuItem.Click += (_, _) =>
        {
            try { (System.Windows.Application.Current as App)?.ShowClientWindow(); }
            catch { /* swallow — Open is best-effort */ }
        };

        var settingsMenuItem = new MenuItem { Header = "Settings…" };
        settingsMenuItem.Click += (_, _) =>
        {
            ShowSettings();
        };

        var quitMenuItem = new MenuItem { Header = "Quit Scry" };
        quitMenuItem.Click += (_, _) => System.Windows.Application.Current.Shutdown();

        // Trial chip (when present) sits above the status row. Once the user
        // converts, the chip text is cleared and the menu reverts to its
        // original shape.
        if (!string.IsNullOrWhiteSpace(_trialChipText))
        {
            var trialChip = new MenuItem
            {
                Header = _trialChipText,
                IsEnabled = false,
            };

            var seePlansMenuItem = new MenuItem { Header = "See offers" };
            seePlansMenuItem.Click += (_, _) =>
            {
                try { (System.Windows.Application.Current as App)?.ShowClientWindowOffers(); }
                catch { /* swallow — Plans is best-effort */ }
            };

            menu.Items.Add(trialChip);
            menu.Items.Add(seePlansMenuItem);
            menu.Items.Add(new Separator());
        }

        menu.Items.Add(statusMenuItem);

        // "End session" only while a controller is connected — a manual release
        // of the remote controller. Sits next to the status row; the
        // Open / Settings / Quit trio below stays together.
        if (IsControlled())
        {
            var endSessionMenuItem = new MenuItem { Header = "End session" };
            endSessionMenuItem.Click += (_, _) => EndActiveSession();
            menu.Items.Add(endSessionMenuItem);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(openMenuItem);
        menu.Items.Add(settingsMenuItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(quitMenuItem);

        return menu;
    }

    /// <summary>Shows a tray balloon notification. Best-effort.</summary>
    public void ShowBalloon(string title, string message)
    {
        try { _taskbarIcon?.ShowNotification(title, message, H.NotifyIcon.Core.NotificationIcon.Info); }
        catch { /* swallow — toast is best-effort */ }
    }

    /// <summary>
    /// Releases the current controller without opening the host window.
    /// Fire-and-forget on a background task; a dead connection is the
    /// expected no-op case.
    /// </summary>
    private void EndActiveSession()
    {
        var client = _hostControlClient;
        if (client is null) return;
        // The call runs off the UI thread so the menu click returns immediately.
        // CancellationToken.None means it is never cancelled from here.
        _ = Task.Run(async () =>
        {
            try { await client.EndActiveSessionAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger?.LogDebug(ex, "EndActiveSession from the tray failed"); }
        });
    }

    /// <summary>
    /// Opens the host settings window through App.ShowSettings.
    /// </summary>
    private void ShowSettings()
    {
        (System.Windows.Application.Current as App)?.ShowSettings(null, null);
    }

    private DateTime _popoverClosedAt = DateTime.MinValue;

    private static readonly TimeSpan PopoverReopenSuppression = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Opens the popover anchored at the cursor. If already open, a click
    /// closes it (toggle). Clicks right after a close are ignored.
    /// </summary>
    private void ShowPopover()
    {
        // A click while the popover is visible closes it instead of opening a second one.
        if (_popoverWindow is not null && _popoverWindow.IsVisible)
        {
            _logger?.LogInformation("ShowPopover: popover already visible → closing (toggle)");
            _popoverWindow.Close();
            return;
        }

        // Example with 300 ms suppression: a click 250 ms after the popover closed is dropped,
        // while one at 350 ms opens a new popover.
        if (DateTime.UtcNow - _popoverClosedAt < PopoverReopenSuppression)
        {
            _logger?.LogInformation("ShowPopover: ignoring click within {Ms}ms of last close (re-fire suppression)",
                (int)(DateTime.UtcNow - _popoverClosedAt).TotalMilliseconds);
            return;
        }

        _logger?.LogInformation("ShowPopover: opening new TrayPopoverWindow");

        // Resolve the update provider lazily, falling back to the injected one.
        var updater = (System.Windows.Application.Current as App)?.TryGetUpdateProvider() ?? _updater;

        _popoverWindow = new TrayPopoverWindow(
            _activation,
            _device,
            _analytics,
            _auth,
            _hostControlClient,
            updater,
            openSettings: () => ShowSettings(),
            openClient: () => (System.Windows.Application.Current as App)?.ShowClientWindow(),
            // "Get help now" routes like an app open; "Invite someone" opens
            // the support-session surface.
            routeAppOpen: () => RouteAppOpen(),
            openSupport: () => (System.Windows.Application.Current as App)?.ShowSupportSession(),
            // Join-a-session route, kept separate from onSupport.
            openJoin: () => (System.Windows.Application.Current as App)?.ShowJoinSession());

        // Clear our pointer when the popover closes so the next click opens fresh,
        // and stamp the close time for the re-open suppression.
        _popoverWindow.Closed += (_, _) =>
        {
            // The close is stamped here rather than in ShowPopover, so closes from any cause start
            // the suppression window.
            _popoverClosedAt = DateTime.UtcNow;
            _popoverWindow = null;
        };

        // The popover is positioned from the cursor at the time of the click handler, not from the
        // icon's bounds.
        _popoverWindow.ShowAt(TrayAnchor.FromCursor());
    }

    /// <summary>
    /// Routes an app activation-point ("Get help") through App.RouteAppOpen.
    /// Best-effort.
    /// </summary>
    private void RouteAppOpen()
    {
        try { (System.Windows.Application.Current as App)?.RouteAppOpen(); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Handlers are detached before the icons are disposed, so events raised after this point
        // no longer reach RefreshIcon through this instance.
        _activation.EntitlementChanged -= RebuildMenu;
        _activation.EntitlementChanged -= RefreshIcon;
        if (_hostControlClient != null)
            _hostControlClient.StatusChanged -= OnHostStatusChanged;
        // The cache is static. Disposing any one instance releases the icons for all instances,
        // and later calls redraw them.
        foreach (var icon in _iconCache.Values)
        {
            try { icon.Dispose(); }
            catch { /* swallow — icons in cache are always non-null */ }
        }
        _iconCache.Clear();
        try { _controlledIcon?.Dispose(); }
        catch { /* swallow — non-null per ControlledIcon() */ }
        _controlledIcon = null;
        // Disposing the TaskbarIcon removes the icon from the notification area.
        _taskbarIcon?.Dispose();
        _taskbarIcon = null;
    }

    /// <summary>
    /// Exposes the resolved tray tooltip so tests can inspect it.
    /// </summary>
    internal ToolTip? DebugResolvedTooltip => _taskbarIcon?.TrayToolTipResolved;

    /// <summary>
    /// Runs the same menu rebuild and icon refresh that fires on
    /// StatusChanged, so tests can bypass the event chain.
    /// </summary>
    internal void DebugSimulateStatusHeartbeat()
    {
        RebuildMenu();
        RefreshIcon();
    }

    /// <summary>
    /// Tray "Status:" line is space-joined status word + connected email,
    /// so the line reads "Status: Paused user@…". The full address is shown
    /// since the menu item has room for it.
    /// </summary>
    private string BuildStatusMenuText()
    {
        var status = _hostControlClient?.CurrentStatus;
        // A null client or status normalises like any other label, so this always yields a status
        // word.
        var statusLabel = ThemeBrushes.HeaderLabel(ThemeBrushes.NormalizeHeader(status?.StatusLabel));
        var email = status?.ConnectedClientEmail;
        if (!string.IsNullOrWhiteSpace(email))
            return $"{statusLabel} {email}";

        return statusLabel;
    }
}
