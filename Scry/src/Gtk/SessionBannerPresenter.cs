using BravelyAccountGtk;
using Gtk;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

/// <summary>
/// Drives the floating banner off the supervisor's events: when a guest connects to this desk,
/// raise the red "You're sharing your screen" bar with its End control; when the session ends,
/// tear it down so the desk reads as idle again.
/// </summary>
public sealed class SharingBannerPresenter : IDisposable
{
    private readonly SessionSupervisor _supervisor;
    // One slot holds the single red bar.
    private readonly HostBarSlot<SharingBannerWindow> _bar;
    private bool _disposed;

    public SharingBannerPresenter(Application app, SessionSupervisor supervisor)
    {
        _supervisor = supervisor;
        // The bound End action is passed as the bar's End callback; clicking End asks the
        // supervisor to end the session, and the bar goes away only when SupportSessionEnded
        // fires.
        _bar = SharingBannerWindow.SessionSlot(app, _supervisor.EndSupportSessionByHost);

        _supervisor.SupportGuestConnected += OnGuestConnected;
        _supervisor.SupportSessionEnded += OnSessionEnded;
    }

    private void OnGuestConnected()
    {
        UiDispatcher.Post(() =>
        {
            // A post queued before Dispose can still run after it; the flag stops it from
            // re-raising the bar.
            if (_disposed)
                return;

            _bar.Show("You're sharing your screen", presentIfShowing: true);
        });
    }

    private void OnSessionEnded()
    {
        // No disposed check here: ending an absent bar is a no-op, so a late end is harmless.
        UiDispatcher.Post(() => _bar.End());
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _supervisor.SupportGuestConnected -= OnGuestConnected;
        _supervisor.SupportSessionEnded -= OnSessionEnded;
        // Unsubscribes first, then posts the End, so no event queued after this can bring the bar
        // back.
        UiDispatcher.Post(() => _bar.End());
    }
}

/// <summary>
/// The service-mode facade of <see cref="SharingBannerPresenter"/>: build it over a
/// <see cref="Scry.Services.HostControlClient"/> when this desk runs a support session
/// in the detached helper — so a connected viewer reaches the operator as
/// the same red bar + End control as in-process sessions. Held for the desk's lifetime,
/// like the presenter, so it subscribes once.
/// </summary>
public sealed class ServiceSessionBannerPresenter : IDisposable
{
    private readonly Scry.Services.HostControlClient _control;
    // One slot holds the single red bar — the same factory as the
    // in-process presenter, so the same look and End wiring.
    private readonly HostBarSlot<SharingBannerWindow> _bar;
    private bool _disposed;

    public ServiceSessionBannerPresenter(Application app, Scry.Services.HostControlClient control)
    {
        _control = control;
        _bar = SharingBannerWindow.SessionSlot(app, _control.EndSession);

        // Sync on every status push and once now, keyed on the current state rather than a
        // transition, so a helper restart mid-session still shows the bar.
        _control.StatusChanged += OnStatusChanged;
        // Runs once now so a helper already reporting a viewer shows the bar at startup.
        OnStatusChanged();
    }

    /// <summary>A support session's guest gets the supervisor's bar (<see cref="SharingBannerPresenter"/>), not a second one.</summary>
    internal static bool ShouldShow(bool connected, ScryLinuxHost.Shared.Ipc.HostStatusBody status)
        => connected && (status?.ViewerConnected ?? false) && status.SessionKind != "support";

    private void OnStatusChanged()
    {
        UiDispatcher.Post(Sync);
    }

    private void Sync()
    {
        if (_disposed)
            return;

        ScryLinuxHost.Shared.Ipc.HostStatusBody status = _control.LatestStatus;
        // Reads the latest status at run time, not at post time, so several queued pushes all
        // settle on the newest state.
        if (ShouldShow(_control.IsConnected, status))
            _bar.Show(Scry.Services.HostBar.TextFor(false, status.ConnectedClientEmail));
        else
            _bar.End();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _control.StatusChanged -= OnStatusChanged;
        UiDispatcher.Post(() => _bar.End());
    }
}
