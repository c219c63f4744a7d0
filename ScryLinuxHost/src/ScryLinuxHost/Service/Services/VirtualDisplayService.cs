using Microsoft.Extensions.Logging;
using ScryLinuxHost.Service.Ipc;
using ScryLinuxHost.Services;
using ScryLinuxHost.Shared.Ipc;
using IVirtualDisplayMarkerStore = ScryLinuxHost.Services.IVirtualDisplayMarkerStore;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// The lifetime manager of a virtual display. It owns the kernel save/restore ledger
/// (marker first, force second, restore on every exit path) and the ONE virtual
/// display per machine across the desktop service's sessions; the worker side
/// prepares the desktop, places the output and takes it off again over the
/// session's control channel.
/// </summary>
public sealed class VirtualDisplayService : IDisposable
{
    private readonly SemaphoreSlim op = new(1, 1);
    private readonly Microsoft.Extensions.Logging.ILogger log;
    private readonly IDrmControl drm;
    private readonly IVirtualDisplayMarkerStore markers;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly object gate = new();
    private IAgentSessionController? controller; // the desktop's live worker channel
    private Held? held;          // non-null while a virtual display is on
    private VirtualDisplayRemoveBody? pendingCleanup; // a cleanup that missed the last worker: resent on the next bind
    private CancellationTokenSource? graceCts; // pending removal after the last session left
    private bool failedThisSession; // don't loop: one failed creation per client session

    public VirtualDisplayService(
        Microsoft.Extensions.Logging.ILogger log,
        IDrmControl drm,
        IVirtualDisplayMarkerStore markers,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.log = log;
        this.drm = drm;
        this.markers = markers;
        this.delay = delay ?? ((t, c) => Task.Delay(t, c));
    }

    /// <summary>Raised whenever the feature's availability may have changed. Raised
    /// AFTER op is released, so a handler's send cannot block on it.</summary>
    public event Action? AvailabilityChanged;

    /// <summary>Display id of the virtual connector while one is on, otherwise null.</summary>
    public int? DisplayId
    {
        get
        {
            // 2001 is the fixed id this service reports for its one virtual display; it is
            // returned only while one is held.
            lock (gate) { return held != null ? 2001 : null; }
        }
    }

    /// <summary>True when the desktop's worker offers the feature, nothing has failed
    /// yet this client session, and a display is either already on or can be added.</summary>
    public bool Available
    {
        get
        {
            IAgentSessionController? c; bool h, failed;
            lock (gate) { c = controller; h = held != null; failed = failedThisSession; }
            var supported = c?.WorkerFeatures?.Contains("virtual_display") == true;
            if (!supported || failed)
                return false;
            if (h)
                return true;
            try
            {
                var writable = drm.DebugfsWritable;
                // Both writable arguments come from the same debugfs check. Reading connectors can
                // throw, and the catch turns that into "not available".
                return VirtualDisplayListing.CanAdd(supported, writable, writable, drm.ListConnectors(), failed);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One client session's door to the virtual display. Each call starts a new
    /// session, which is allowed one creation attempt.
    /// </summary>
    public SessionView ForSession()
    {
        lock (gate) failedThisSession = false; // a new session deserves one attempt
        return new SessionView(this);
    }

    /// <summary>
    /// The desktop's worker channel came or went. A replaced channel means a new
    /// worker without the old virtual output, so a held display is undone from the
    /// host side: the kernel state is restored and the desktop's cleanup is sent on
    /// the new channel (or kept for the next one).
    /// </summary>
    public void BindController(IAgentSessionController? next)
    {
        Held? released = null;
        VirtualDisplayRemoveBody? cleanup = null;
        lock (gate)
        {
            // Rebinding the same channel is a no-op. Without this check, a repeated bind would
            // tear down a live display.
            if (ReferenceEquals(controller, next))
                return;
            controller = next;
            // A new or missing worker has lost the virtual output, so the held state is dropped
            // here. The kernel is restored outside the lock.
            if (held != null) { released = held; held = null; CancelGraceLocked(); }
            // A cleanup that missed its worker rides out on the next bind.
            cleanup = next == null ? null : pendingCleanup;
            if (next != null)
                pendingCleanup = null;
        }
        if (released != null)
        {
            log.LogInformation("virtual display: the desktop's worker changed; removing {Connector}", released.Connector);
            RestoreKernel(released.Card, released.Connector, released.PreviousForce);
            lock (gate)
            {
                // The cleanup for the released display replaces any older pending one; only the
                // newest is kept.
                pendingCleanup = CleanupFor(released.Output, released.ScreenWidth, released.ScreenHeight,
                    released.ScreenWidthMm, released.ScreenHeightMm);
                if (next != null)
                {
                    cleanup = pendingCleanup;
                    pendingCleanup = null;
                }
            }
        }
        if (cleanup != null && next != null) _ = SendCleanupAsync(next, cleanup);
        RaiseAvailability();
    }

    /// <summary>
    /// Startup: a marker left by a crashed service is an open obligation — the kernel
    /// state it wrote is still in place and is put back.
    /// </summary>
    public void RecoverFromMarker()
    {
        var m = markers.Load();
        if (m == null)
            return;
        log.LogWarning("virtual display: restore marker found ({Card}/{Connector}, output {Output}); putting the connector back",
            m.Card, m.Connector, m.Output ?? "-");
        RestoreKernel(m.Card, m.Connector, m.PreviousForce);
        // When an output name survived, the desktop still has to take it off: the
        // next bind's send is the sweep.
        if (!string.IsNullOrEmpty(m.Output))
            lock (gate)
                pendingCleanup = CleanupFor(m.Output, m.ScreenWidth, m.ScreenHeight, m.ScreenWidthMm, m.ScreenHeightMm);
    }

    /// <summary>
    /// The client reconnected while a grace timer was pending: the display is being
    /// used — the removal does not fire.
    /// </summary>
    public void Claim()
    {
        lock (gate)
        {
            if (held != null)
                CancelGraceLocked();
        }
    }

    /// <summary>Service shutdown: remove immediately.</summary>
    public Task StopAsync() => RemoveAsync("service_stop");

    public static TimeSpan StageTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public static TimeSpan PlaceTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public static TimeSpan SettleTimeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The session view's entry: open a client-sized display, or resize the live one.
    /// Serialized on the door; the next call sees whatever the last one left.
    /// </summary>
    public async Task<VirtualDisplayResult> EnsureAsync(int width, int height, CancellationToken ct = default)
    {
        await op.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IAgentSessionController? c; Held? current;
            lock (gate)
            {
                // Any ask, resize included, cancels a pending grace removal, because the display
                // is in use again.
                CancelGraceLocked();
                c = controller;
                current = held;
            }
            // The worker feature is checked on every call, since the channel can be rebound
            // between asks.
            if (c?.WorkerFeatures?.Contains("virtual_display") != true)
                return VirtualDisplayResult.Failed;
            return current == null
                ? await AddAsync(c, width, height, ct).ConfigureAwait(false)
                : await ResizeAsync(c, current, width, height, ct).ConfigureAwait(false);
        }
        finally { op.Release(); }
    }

    /// <summary>
    /// First display of one client session: worker prepare, kernel on with the
    /// fitted EDID, worker place.
    /// </summary>
    private async Task<VirtualDisplayResult> AddAsync(IAgentSessionController c, int width, int height, CancellationToken ct)
    {
        var connectors = drm.ListConnectors();
        DrmConnectorInfo connector;
        if (!drm.DebugfsWritable
            || VirtualConnectorChoice.DesktopOnNvidia(connectors)
            || VirtualConnectorChoice.Pick(connectors) is not { } found)
        {
            // The file is not writable, the desktop is rendered on that vendor's
            // driver, or there is no free connector: refuse.
            log.LogInformation("virtual display: no connector to use");
            return VirtualDisplayResult.Failed;
        }
        connector = found;

        var fit = VirtualDisplayEdid.FitToClock(width, height, VirtualDisplayEdid.MaxPixelClockKhz(connector.Kind));
        if (fit == null)
            return VirtualDisplayResult.Failed;

        var timing = CvtReducedBlanking.Compute(fit.Value.Width, fit.Value.Height, 60.0);
        var edid = VirtualDisplayEdid.Build(timing, connector.Kind);
        var hex = VirtualDisplayEdid.ToHex(edid);

        // A connector with no readable force is treated as "unspecified", so the restore path
        // always has a value to hand to StatusToRestore.
        var previousForce = drm.ReadForce(connector.Card, connector.Name) ?? "unspecified";
        // StatusToRestore returning null means the connector's force cannot be put back
        // afterwards; refusing here keeps the rule that every force this service writes has a
        // restorable previous state.
        if (VirtualDisplayMarker.StatusToRestore(previousForce) == null)
            return VirtualDisplayResult.Failed; // a forced connector is already the answer

        var prepared = await c.AddVirtualDisplayAsync(new VirtualDisplayAddBody(0, "prepare", hex, fit.Value.Width, fit.Value.Height), StageTimeout, ct)
            .ConfigureAwait(false);
        if (prepared?.Ok != true)
        {
            log.LogInformation("virtual display: the worker would not prepare ({Detail})", prepared?.Detail ?? "no answer");
            return VirtualDisplayResult.Failed;
        }

        // The obligation, before the write that creates it. A crash between marker
        // and force restores a connector that was not forced — a no-op.
        markers.Save(new VirtualDisplayMarker(connector.Card, connector.Name, previousForce));
        var started = Environment.TickCount64;
        var edidOk = drm.WriteEdid(connector.Card, connector.Name, edid);
        // The status is written only after the EDID took, so a connector is never forced on
        // without the fitted description in place.
        var statusOk = edidOk && drm.WriteStatus(connector.Card, connector.Name, "on");
        var forced = edidOk && statusOk;

        if (!edidOk)
            log.LogWarning("virtual display: writing the EDID override of {Card}/{Connector} failed", connector.Card, connector.Name);
        else if (!statusOk)
            log.LogWarning("virtual display: writing the status (on) of {Card}/{Connector} failed", connector.Card, connector.Name);
        log.LogInformation("virtual display: {Card}/{Connector} forced on with {W}x{H} edid ok={EdidOk} status ok={StatusOk} ({Ms} ms)",
            connector.Card, connector.Name, fit.Value.Width, fit.Value.Height, edidOk, statusOk, Environment.TickCount64 - started);

        VirtualDisplayStateBody? placed = null;
        if (forced)
        {
            try
            {
                placed = await c.AddVirtualDisplayAsync(new VirtualDisplayAddBody(0, "place", hex, fit.Value.Width, fit.Value.Height), PlaceTimeout, ct)
                    .ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed place still puts the connector back.
                RestoreKernel(connector.Card, connector.Name, previousForce);
                throw;
            }
        }
        // An answer that claims success without an output name counts as a failure, because a held
        // display must be able to name its output for cleanup.
        if (placed?.Ok != true || placed.Output == null || placed.Output.Length == 0)
        {
            log.LogWarning("virtual display: {Connector} did not come up ({Detail}); rolling back",
                connector.Name, placed?.Detail ?? (forced ? "no answer" : "write failed"));
            // Rollback restores the kernel first, then tells the worker to drop whatever it
            // placed. The output may be empty when placing never answered, and the screen sizes
            // fall back to the prepare answer.
            RestoreKernel(connector.Card, connector.Name, previousForce);
            await c.RemoveVirtualDisplayAsync(new VirtualDisplayRemoveBody(0, placed?.Output ?? string.Empty, "add_failed", placed?.ScreenWidth ?? prepared.ScreenWidth, placed?.ScreenHeight ?? prepared.ScreenHeight, placed?.ScreenWidthMm ?? prepared.ScreenWidthMm, placed?.ScreenHeightMm ?? prepared.ScreenHeightMm, "off"), StageTimeout, ct)
                .ConfigureAwait(false);
            // The failure is recorded per session, so Available turns false and the client does
            // not keep retrying a creation that just failed. ForSession clears it again.
            lock (gate) failedThisSession = true;
            RaiseAvailability();
            return VirtualDisplayResult.Failed;
        }

        // Held keeps the EDID actually written, so a failed resize can write it back, and keeps
        // the desktop's screen size for the cleanup request.
        var v = new Held(connector.Card, connector.Name, connector.Kind, previousForce, placed.Output!, placed.Width, placed.Height, edid,
                         placed.ScreenWidth, placed.ScreenHeight, placed.ScreenWidthMm, placed.ScreenHeightMm);
        // Rewrite the marker with the placed output and the desktop's screen size, so
        // a later cleanup can take the output off again.
        markers.Save(new VirtualDisplayMarker(connector.Card, connector.Name, previousForce, placed.Output,
            placed.ScreenWidth, placed.ScreenHeight, placed.ScreenWidthMm, placed.ScreenHeightMm));
        lock (gate) held = v;

        log.LogInformation("virtual display: {Output} on at {W}x{H}+{X}+{Y} ({Ms} ms after the force)",
            placed.Output, placed.Width, placed.Height, placed.X, placed.Y, Environment.TickCount64 - started);
        RaiseAvailability();

        return new VirtualDisplayResult(true, 2001, placed.Width, placed.Height);
    }

    /// <summary>
    /// A live session's size changed: own prepare/write/place stages on the held
    /// output. The force and the marker stand untouched; a failed resize keeps the
    /// current size.
    /// </summary>
    private async Task<VirtualDisplayResult> ResizeAsync(IAgentSessionController c, Held current, int width, int height, CancellationToken ct)
    {
        var fit = VirtualDisplayEdid.FitToClock(width, height, VirtualDisplayEdid.MaxPixelClockKhz(current.Kind));
        // When the fit fails, or the fitted size equals the held size, nothing is sent. The result
        // still reports success at the current size.
        if (fit == null || (fit.Value.Width == current.Width && fit.Value.Height == current.Height))
            return new VirtualDisplayResult(true, 2001, current.Width, current.Height);
        var timing = CvtReducedBlanking.Compute(fit.Value.Width, fit.Value.Height, 60.0);
        var edid = VirtualDisplayEdid.Build(timing, current.Kind);
        var hex = VirtualDisplayEdid.ToHex(edid);

        var prepared = await c.AddVirtualDisplayAsync(new VirtualDisplayAddBody(0, "prepare", hex, fit.Value.Width, fit.Value.Height, current.Output), StageTimeout, ct)
            .ConfigureAwait(false);
        VirtualDisplayStateBody? placed = null;
        // The EDID is rewritten before the place stage because the kernel override is what the
        // desktop reads. The force and the marker are not touched on resize.
        if (prepared?.Ok == true && drm.WriteEdid(current.Card, current.Connector, edid))
            placed = await c.AddVirtualDisplayAsync(new VirtualDisplayAddBody(0, "place", hex, fit.Value.Width, fit.Value.Height, current.Output), PlaceTimeout, ct)
                .ConfigureAwait(false);
        if (placed?.Ok != true)
        {
            // A failed resize keeps the current size and puts its EDID back.
            log.LogWarning("virtual display: resize of {Output} to {W}x{H} failed ({Detail}); keeping {OW}x{OH}",
                current.Output, fit.Value.Width, fit.Value.Height, placed?.Detail ?? prepared?.Detail ?? "no answer", current.Width, current.Height);
            // The old EDID goes back, so the kernel override matches the size still in use.
            drm.WriteEdid(current.Card, current.Connector, current.Edid);
            return new VirtualDisplayResult(true, 2001, current.Width, current.Height);
        }
        lock (gate)
            if (ReferenceEquals(held, current)) // a concurrent removal may have won the door
                held = current with { Width = placed.Width, Height = placed.Height, Edid = edid };
        log.LogInformation("virtual display: {Output} resized to {W}x{H}", current.Output, placed.Width, placed.Height);
        return new VirtualDisplayResult(true, 2001, placed.Width, placed.Height);
    }

    /// <summary>
    /// A client session ended: either an immediate removal, or a removal after the
    /// grace period unless a new session claims the display.
    /// </summary>
    public async Task ReleaseAsync(VirtualDisplayRelease how)
    {
        if (how == VirtualDisplayRelease.Now)
        {
            await RemoveAsync("closed").ConfigureAwait(false);
            return;
        }
        CancellationTokenSource cts;
        lock (gate)
        {
            if (held == null)
                return;
            CancelGraceLocked();
            // A new grace token supersedes any pending one. The timer below checks that it still
            // owns graceCts, so a superseded or claimed grace never removes.
            cts = graceCts = new CancellationTokenSource();
        }
        log.LogInformation("virtual display: session ended; removing in {Secs} s unless a new session asks for it",
            VirtualDisplayGrace.Period.TotalSeconds);
        _ = Task.Run(async () =>
        {
            // A cancel from Claim, EnsureAsync, BindController or Dispose lands here and ends the
            // timer quietly.
            try { await delay(VirtualDisplayGrace.Period, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            lock (gate)
            {
                if (!ReferenceEquals(graceCts, cts))
                    return;
                graceCts = null;
            }
            // RemoveAsync takes op itself, so a grace firing during an EnsureAsync waits behind
            // it. EnsureAsync also cancels grace, but this timer has already passed the ownership
            // check.
            await RemoveAsync("grace").ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Tear down and put everything back. Idempotent.
    /// </summary>
    public async Task RemoveAsync(string reason)
    {
        await op.WaitAsync().ConfigureAwait(false);
        try
        {
            Held? current; IAgentSessionController? c;
            lock (gate)
            {
                CancelGraceLocked();
                current = held;
                // Held is cleared under the lock before any await. A second RemoveAsync or a grace
                // timer then finds null and returns, which is what makes this idempotent.
                held = null;
                c = controller;
            }
            if (current == null)
                return;
            var started = Environment.TickCount64;

            // op covers the whole sequence: an ask arriving mid removal queues behind
            // it and sees the emptied view, never half of this.
            VirtualDisplayStateBody? answered = null;
            var cleanup = CleanupFor(current.Output, current.ScreenWidth, current.ScreenHeight,
                                     current.ScreenWidthMm, current.ScreenHeightMm) with { Reason = reason };
            if (c != null)
            {
                try
                {
                    answered = await c.RemoveVirtualDisplayAsync(cleanup with { Settle = true }, StageTimeout).ConfigureAwait(false);
                }
                catch (Exception ex) { log.LogDebug(ex, "virtual display: remove request not sent"); }
            }
            // The worker did not hear: keep the cleanup for the next one.
            if (answered == null)
                lock (gate) pendingCleanup = cleanup;
            // The kernel is restored whether or not the desktop answered, so the connector and the
            // marker never outlive the removal.
            RestoreKernel(current.Card, current.Connector, current.PreviousForce);
            // The settle runs unawaited, outside op, so its longer timeout does not hold up the
            // next EnsureAsync.
            if (c != null && answered != null)
                // Check the person's outputs again once the kernel has answered.
                _ = SettleAsync(c, cleanup with { Stage = "settle" });
            log.LogInformation("virtual display: {Output} removed ({Reason}) desktop={Desktop} in {Ms} ms",
                current.Output, reason, answered?.Ok == true ? "off" : answered == null ? "no answer" : "failed", Environment.TickCount64 - started);
        }
        finally { op.Release(); }
        // Raised after op is released, on every removal, idempotent ones included.
        RaiseAvailability();
    }

    /// <summary>
    /// The desktop's settle answer after a removal: whether the person's monitors
    /// were put back. Logged only.
    /// </summary>
    private async Task SettleAsync(IAgentSessionController c, VirtualDisplayRemoveBody settle)
    {
        try
        {
            var answered = await c.RemoveVirtualDisplayAsync(settle, SettleTimeout).ConfigureAwait(false);
            log.LogInformation("virtual display: the person's monitors after the removal: {State}",
                answered == null ? "no answer" : answered.Detail == "kept" ? "put back" : "unchanged");
        }
        catch (Exception ex) { log.LogDebug(ex, "virtual display: settle after the removal not sent"); }
    }

    private void RestoreKernel(string card, string connector, string previousForce)
    {
        // "detect" is written when the previous force has no status to restore.
        var status = VirtualDisplayMarker.StatusToRestore(previousForce) ?? "detect";
        var statusOk = drm.WriteStatus(card, connector, status);
        var edidOk = drm.ResetEdid(card, connector);
        if (!statusOk || !edidOk)
            log.LogWarning("virtual display: putting {Card}/{Connector} back failed (status {Status} ok={StatusOk}, override cleared={EdidOk})",
                card, connector, status, statusOk, edidOk);
        log.LogInformation("virtual display: {Card}/{Connector} back to {Status} (status ok={StatusOk}, override cleared={EdidOk})",
            card, connector, status, statusOk, edidOk);
        // The marker is deleted even when a write failed. Recovery therefore never retries a
        // restore; the failure only shows in the warning.
        markers.Delete();
    }

    /// <summary>
    /// The full tear-down request; the cleanup and the settle are this exact shape.
    /// </summary>
    private static VirtualDisplayRemoveBody CleanupFor(string output, int w, int h, int wmm, int hmm) =>
        new(0, output, "cleanup", w, h, wmm, hmm, "off");

    /// <summary>
    /// The desktop cleanup, sent on a channel that attached after the display was
    /// lost (BindController). Logged and forgotten.
    /// </summary>
    private async Task SendCleanupAsync(IAgentSessionController c, VirtualDisplayRemoveBody cleanup)
    {
        try
        {
            var answered = await c.RemoveVirtualDisplayAsync(cleanup, StageTimeout).ConfigureAwait(false);
            log.LogInformation("virtual display: desktop clean-up of {Output} ok={Ok}", cleanup.Output, answered?.Ok.ToString() ?? "no answer");
        }
        catch (Exception ex) { log.LogDebug(ex, "virtual display: desktop clean-up not sent"); }
    }

    private void CancelGraceLocked()
    {
        // Cancel can throw once the source is disposed elsewhere; that error is ignored so
        // cancelling stays best-effort.
        try { graceCts?.Cancel(); } catch { }
        graceCts = null;
    }

    private void RaiseAvailability()
    {
        // Subscriber exceptions are swallowed so a handler cannot break a removal or bind that has
        // already finished.
        try { AvailabilityChanged?.Invoke(); }
        catch { }
    }

    public void Dispose()
    {
        // Dispose only stops a pending grace. A held display stays forced until StopAsync or a
        // restart's RecoverFromMarker.
        lock (gate) CancelGraceLocked();
    }

    private sealed record Held(
        string Card, string Connector, ConnectorKind Kind, string PreviousForce,
        string Output, int Width, int Height, byte[] Edid,
        int ScreenWidth, int ScreenHeight, int ScreenWidthMm, int ScreenHeightMm);

    /// <summary>The host's view of the feature, for one client session. Availability
    /// relays the service's change notification to this session's subscribers.</summary>
    public sealed class SessionView : IVirtualDisplaySource
    {
        private readonly VirtualDisplayService owner;
        private Action? handlers; private readonly object handlersGate = new();
        private bool disposed;

        internal SessionView(VirtualDisplayService owner)
        {
            this.owner = owner;
            owner.AvailabilityChanged += Relay;
        }

        public bool Available => !disposed && owner.Available;

        public event Action? AvailabilityChanged
        {
            add { lock (handlersGate) handlers += value; }
            remove { lock (handlersGate) handlers -= value; }
        }
        public int? DisplayId => owner.DisplayId;
        public Task<VirtualDisplayResult> EnsureAsync(int width, int height, CancellationToken ct = default) =>
            disposed ? Task.FromResult(VirtualDisplayResult.Failed) : owner.EnsureAsync(width, height, ct);
        /// <summary>
        /// Release is passed on even after dispose, so a closing session can still give the display
        /// back.
        /// </summary>
        public Task ReleaseAsync(VirtualDisplayRelease how) => owner.ReleaseAsync(how);
        public void Claim() { if (!disposed) owner.Claim(); }

        private void Relay()
        {
            Action? current;
            // The handler list is copied under the lock and invoked outside it, so a handler may
            // subscribe or unsubscribe without deadlocking.
            lock (handlersGate) current = handlers;
            try { current?.Invoke(); }
            catch { /* a broken subscriber is not the provider's problem */ }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Unhooking from the owner keeps a disposed view from being kept alive by the
            // service's event.
            owner.AvailabilityChanged -= Relay;
            lock (handlersGate) handlers = null;
        }
    }
}
