using System;
using BravelyAccount.Offer;
using GalviRex;
using Scry.Services;
using Scry.Shared.Logging;

namespace Scry.Views;

/// <summary>
/// Owns ONE on-screen activation overlay on a Scry window. The overlay is a presentation layer
/// over the activation poll: it surfaces a header and detail for the current lane mode and a
/// "Continue in Background" action that lets the user walk away while the poll keeps running.
///
/// One host is one surfacing slot. At most one session is armed at a time; re-entry cancels the
/// previous session token. The overlay is added on top of the host window's root panel.
/// </summary>
public sealed class ActivationOverlayHost
{
    private readonly System.Windows.Window _host;
    private readonly ActivationService _activation;
    private readonly string _appSlug;
    private BravelyActivationOverlay? _overlay;
    private ActivationLaneMode _mode;
    private string? _laneBaseline;
    private bool _lanePending;
    private System.Threading.CancellationTokenSource? _cts;

    /// <summary>
    /// Fires when the user continues in the background. The client must restore its underlying
    /// surface (e.g. StateScreen.Show()).
    /// </summary>
    public event System.Action? ContinueInBackgroundRequested;

    public ActivationOverlayHost(System.Windows.Window host, ActivationService activation,
        string appSlug = "scry")
    {
        _host = host;
        _activation = activation;
        _appSlug = appSlug;
        _host.Closed += OnHostClosed;
    }

    /// <summary>
    /// Cancellation fires when the overlay is dismissed (or the host goes away). Read after
    /// <see cref="Show"/>; replaced on every <see cref="Show"/>.
    /// </summary>
    public System.Threading.CancellationToken Token => _cts?.Token ?? System.Threading.CancellationToken.None;

    /// <summary>Whether the overlay is currently surfaced.</summary>
    public bool IsShowing => _overlay is { IsBusy: true };

    public bool LanePending => _lanePending;

    public void ResolveLane()
    {
        _lanePending = false;
        _laneBaseline = null;
    }

    /// <summary>
    /// True only while a lane is armed. Restore always counts as fresh; other modes count only when
    /// the entitlement signature has changed from the value captured at Show.
    /// </summary>
    public bool IsFreshGrant()
    {
        if (_laneBaseline is null) return false;
        return _mode == ActivationLaneMode.Restore
            || !string.Equals(_activation.EntitlementSignature, _laneBaseline, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Arm a new session and (optionally) surface the overlay. Supersede-safe: re-entry cancels
    /// the previous session token. Any failure while surfacing shows nothing — the lane is unaffected.
    /// Set <paramref name="showVisual"/> false when a parent hosting panel owns the visible overlay.
    /// </summary>
    public void Show(ActivationLaneMode mode, bool showVisual = true)
    {
        try
        {
            _mode = mode;
            // The baseline must be captured before anything can throw, so IsFreshGrant compares
            // against the state from when this lane began.
            _laneBaseline = _activation.EntitlementSignature;
            _lanePending = true;
            // Cancelling the previous source before replacing it lets a superseded session see
            // cancellation; a caller holding the old Token keeps a cancelled token.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new System.Threading.CancellationTokenSource();
            // The token and pending flag are still armed when the visual is skipped, so the lane
            // runs the same with or without an overlay.
            if (!showVisual) return;
            var overlay = EnsureOverlay();
            if (overlay is null)
            {
                DiagnosticLogBuffer.Shared.Warn("ActivationOverlayHost",
                    $"Host '{_host.GetType().Name}' has no Panel root; activation overlay visual is unavailable " +
                    "for this lane (lane still runs).", null);
                return;
            }
            overlay.Header = HeaderFor(mode);
            overlay.Detail = mode == ActivationLaneMode.Restore
                ? "Checking your account for an active purchase…"
                : "Finish your purchase in your browser. We'll unlock Scry automatically.";
            overlay.Show();
        }
        catch (System.Exception ex)
        {
            // The overlay must never get in the lane's way: surfacing threw —
            // the lane keeps its original behavior, minus a single visual.
            DiagnosticLogBuffer.Shared.Warn("ActivationOverlayHost",
                "Show: surfacing activation overlay threw; lane continues without the overlay visual", ex);
        }
    }

    /// <summary>Dismiss the overlay. Safe when host is gone or overlay was never created.</summary>
    public void Hide()
    {
        try
        {
            _overlay?.Hide();
        }
        catch (System.Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ActivationOverlayHost", "Hide: collapsing activation overlay threw", ex);
        }
    }

    /// <summary>Cancel the lane token and hide. Does not clear lane pending.</summary>
    public void CancelLane()
    {
        // The token can already be disposed if the host window closed; the exception is swallowed
        // so Hide still runs.
        try { _cts?.Cancel(); }
        catch { /* swallowed — no caller to report to */ }
        Hide();
    }

    private BravelyActivationOverlay? EnsureOverlay()
    {
        // The overlay is created once per host and reused, so the handler is attached only once.
        if (_overlay is not null) return _overlay;
        // Only a Panel root can take the overlay as a child; any other content yields null and
        // Show logs and skips the visual while the lane keeps running.
        if (_host.Content is not System.Windows.Controls.Panel grid) return null;

        var overlay = new BravelyActivationOverlay
        {
            Theme = OfferTheme.For(_appSlug),
            SurfaceTheme = ScryWpfTheme.Coal, // overlay scrim matches Scry's coal chrome
            Header = "Activating your purchase…",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
        };
        overlay.ContinueInBackgroundRequested += OnContinueInBackground;
        // Spanning int.MaxValue rows and columns makes the overlay cover every cell of a Grid root
        // whatever its layout; the values are clamped to the actual count.
        System.Windows.Controls.Grid.SetRowSpan(overlay, int.MaxValue);
        System.Windows.Controls.Grid.SetColumnSpan(overlay, int.MaxValue);
        // Z-index 1000 keeps the overlay above the window's own children, which sit at the default
        // of zero.
        System.Windows.Controls.Panel.SetZIndex(overlay, 1000);
        grid.Children.Add(overlay);
        _overlay = overlay;
        return _overlay;
    }

    private void OnContinueInBackground(object? sender, System.EventArgs e)
    {
        // "Cancelled" analytics (user continues in background).
        try
        {
            (System.Windows.Application.Current as App)?.TryGetAnalytics()?.Capture(
                "activation_overlay_cancelled", new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["mode"] = _mode.ToString().ToLowerInvariant(),
                    ["app_slug"] = _appSlug,
                }, null);
        }
        catch (System.Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("ActivationOverlayHost", "ContinueInBackground: analytics capture threw", ex);
        }
        DiagnosticLogBuffer.Shared.Info(
            "ActivationOverlayHost",
            $"activation overlay continued in background by user (mode={_mode}); " +
            "overlay hidden, poll CONTINUES in background, recoverable surface restored");
        // Hide runs before the event so the client restores its surface with the overlay already
        // collapsed; the token is left uncancelled, so the poll keeps going.
        Hide();
        ContinueInBackgroundRequested?.Invoke();
    }

    private string HeaderFor(ActivationLaneMode mode) => mode switch
    {
        ActivationLaneMode.Purchase => "Activating Pro access…",
        ActivationLaneMode.Trial => "Setting up your trial…",
        ActivationLaneMode.Restore => "Syncing purchases…",
        _ => "Activating…",
    };

    /// <summary>
    /// Detaches our handlers when the host window closes and cancels the session token so nothing
    /// keeps referencing the closed window.
    /// </summary>
    private void OnHostClosed(object? sender, System.EventArgs e)
    {
        // Unhooking Closed and the overlay handler keeps this host and the closed window from
        // referencing each other.
        _host.Closed -= OnHostClosed;
        if (_overlay is not null) _overlay.ContinueInBackgroundRequested -= OnContinueInBackground;
        try { _cts?.Cancel(); } catch { /* no caller to report to */ }
        _cts?.Dispose();
        // Nulling after Dispose makes Token fall back to CancellationToken.None and later Cancel
        // calls no-ops.
        _cts = null;
    }
}
