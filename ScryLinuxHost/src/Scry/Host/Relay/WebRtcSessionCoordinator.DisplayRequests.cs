/*
 * Serves two kinds of display requests, each under its own semaphore so requests of one kind run
 * one at a time. A second-display request becomes a context snapshot that
 * SecondDisplayChoice.Decide turns into a plan, which this code then carries out. An arrange
 * request is checked against service preconditions and the cached display inventory, sent to the
 * agent, and answered once the agent replies or the wait times out. Both read the cached
 * inventory, and an arrange answer can replace it and bump the inventory sequence.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Scry.Shared.Displays;
using Scry.Shared.Ipc;

namespace Scry.Host.Relay;

public partial class WebRtcSessionCoordinator
{
    private async Task HandleSecondDisplayAsync(SecondDisplayRequest request)
    {
        await this._secondLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // An ended session or a missing peer connection drops the request without sending any
            // state back.
            if (this._ended || this._pc is null)
            {
                return;
            }

            // The field is read once so every part of the context comes from one snapshot; a null
            // inventory gives no main display and an empty id list.
            var inventory = this._lastDisplayInventory;
            var context = new SecondDisplayChoice.Context(
                OwnDevice: !this._isSupportSession,
                MainDisplay: inventory?.ActiveDisplayId,
                Inventory: inventory?.Displays.Select(d => d.Id).ToArray() ?? [],
                Current: this.SecondDisplayId,
                VirtualDisplay: VirtualDisplayIdIn(inventory),
                VirtualAvailable: this.VirtualDisplayAvailable());
            // Decide picks the plan; the switch below only carries it out.
            var plan = SecondDisplayChoice.Decide(request, context);

            this._logger?.LogInformation(
                "second display request kind={Kind} displayId={DisplayId} -> plan={Plan} {PlanDisplay} {Detail}",
                request.Kind,
                request.DisplayId?.ToString() ?? "none",
                plan.Kind,
                plan.DisplayId?.ToString() ?? string.Empty,
                plan.DetailCode ?? string.Empty);

            switch (plan.Kind)
            {
                case SecondDisplayPlanKind.Close:
                    await this.CloseSecondDisplayAsync(SecondDisplayState.Closed).ConfigureAwait(false);
                    break;
                case SecondDisplayPlanKind.Open:
                    // Open and OpenVirtual plans must carry a value; if one is missing, Value
                    // throws and the catch below logs it.
                    await this.OpenSecondDisplayAsync(plan.DisplayId!.Value).ConfigureAwait(false);
                    break;
                case SecondDisplayPlanKind.OpenVirtual:
                    await this.SetupVirtualDisplayAndCaptureAsync(plan.Size!.Value).ConfigureAwait(false);
                    break;
                case SecondDisplayPlanKind.Refuse:
                    // If nothing is open, Refuse only reports Failed; otherwise the open second
                    // display is closed and Failed becomes its closing state.
                    if (this.SecondDisplayId is null && this._secondTrack is null)
                    {
                        this.SendSecondDisplayState(SecondDisplayState.Failed(plan.DetailCode));
                    }
                    else
                    {
                        await this.CloseSecondDisplayAsync(SecondDisplayState.Failed(plan.DetailCode)).ConfigureAwait(false);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown, and the finally still releases the lock.
            this._logger?.LogWarning(ex, "Second display request failed");
        }
        finally
        {
            this._secondLock.Release();
        }
    }

    private async Task HandleDisplayArrangeAsync(DisplayArrangeRequest request)
    {
        // This lock is separate from the second-display lock, so an arrange can run while a
        // second-display request is in progress.
        await this._arrangeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (this._ended)
            {
                return;
            }

            var startedAt = Stopwatch.StartNew();
            // A non-null refusal string means the service cannot arrange displays right now, and
            // that string is sent back as the reason.
            if (DisplayArrangeWire.ServiceRefusal(
                !this._isSupportSession,
                !this._secureDesktopActive,
                this._agentTransport.IsConnected,
                this.ScryDisplayExists()) is { } refusal)
            {
                this.SendDisplayArrangeState(false, refusal);
                return;
            }

            var inventory = this._lastDisplayInventory;
            var real = DisplayArrangeWire.RealDisplays(inventory, VirtualDisplayIdIn(inventory));
            if (DisplayArrangeWire.Validate(request, real) is { } precondition)
            {
                this.SendDisplayArrangeState(false, precondition);
                // A "stale" result also resends the cached inventory and asks the agent for a
                // fresh one.
                if (precondition == "stale")
                {
                    this.SendDisplayInventoryIfPossible();
                    this.RequestDisplayInventoryFromAgent();
                }

                return;
            }

            var plan = DisplayArrangeWire.Plan(
                request,
                real,
                null);
            var body = new ArrangeDisplaysBody(
                plan.Real.Select(p => new ArrangeDisplayEntry(p.Id, p.X, p.Y)).ToList(),
                plan.MainId);
            DisplayArrangeResultBody? answer = null;
            // The reply slot is opened before the send, so an answer that arrives quickly has a
            // place to go.
            var reply = this._arrangeReply.Begin();
            try
            {
                var sendError = await this._agentTransport
                    .SendArrangeDisplaysAsync(body)
                    .ConfigureAwait(false);
                this._arrangeReply.Bind(sendError, out _);
                answer = await reply.WaitAsync(DisplayArrangeWire.ApplyTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                this._logger?.LogWarning(
                    "arrange: no answer from the agent within {Seconds} s",
                    (int)DisplayArrangeWire.ApplyTimeout.TotalSeconds);
            }
            catch (Exception ex)
            {
                this._logger?.LogWarning(ex, "arrange: sending the layout to the agent failed");
            }
            finally
            {
                // End runs on success, timeout and error alike, so the reply slot never stays
                // open.
                this._arrangeReply.End(out _);
            }

            // The session can end during the wait; then nothing is sent.
            if (this._ended)
            {
                return;
            }

            // Only displays with both coordinates are read back, so the ?? 0 fallbacks never take
            // effect.
            var readBack = answer?.Inventory?.Displays
                .Where(d => d.X is not null && d.Y is not null)
                .Select(d => new ArrangePlacement(d.Id, d.X ?? 0, d.Y ?? 0))
                .ToList();
            var ok = answer?.Ok == true;
            // No answer gives "failed"; a refusal from the agent gives its Detail, or "failed" if
            // Detail is null; success gives null.
            var failure = ok ? null : answer?.Detail ?? "failed";

            this._logger?.LogInformation("{Line}", DisplayArrangeWire.LogLine(
                plan,
                readBack,
                ok,
                failure,
                startedAt.Elapsed));

            // An inventory from the agent replaces the cache even when Ok is false.
            if (answer?.Inventory is { } resulting)
            {
                this._lastDisplayInventory = resulting;
                Interlocked.Increment(ref this._inventorySequence);
            }

            // The arrange state goes out before the refreshed inventory.
            this.SendDisplayArrangeState(ok, failure);
            if (answer?.Inventory is not null)
            {
                this.SendDisplayInventoryIfPossible();
            }

            this.RefreshHostInfoIfChanged();
        }
        finally
        {
            this._arrangeLock.Release();
        }
    }
}
