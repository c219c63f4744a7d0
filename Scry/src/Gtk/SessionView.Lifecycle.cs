/*
 * Runs once per connect after the session reaches Connected. It records a one-time analytics
 * event, starts a background entitlement recheck, and then either reports the first decoded frames
 * or runs the first-connection celebration followed by the offer. Each background wait runs
 * through Task.Run and returns to the UI thread through UiDispatcher before it reads session flags
 * or touches widgets. The flags _firstConnectionArmed, _offerRaisedForSession and
 * _firstFramesReported stop each step from firing twice. StartDeferredProofRetry and
 * StopUnpaidSessionWatchdog share _unpaidSessionWatchdog, so starting a recheck cancels any
 * earlier one.
 */
using System.Runtime.CompilerServices;
using Bravely.AccountRelay.Abstractions;
using BravelyAccount.Ui;
using BravelyAccountGtk;
using Gtk;
using Scry.Client;
using Scry.Services;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

internal sealed partial class SessionView
{
    /// <summary>
    /// Runs once per connect: tracks the established connection, starts the deferred entitlement
    /// recheck, and either runs the first-connection celebration or just reports first frames.
    /// </summary>
    private void HandleConnectedIfNeeded()
    {
        // ResetForConnect and a reconnecting Connecting state re-arm this flag. A repeated
        // Connected without either of them does nothing.
        if (!_firstConnectionArmed) return;
        _firstConnectionArmed = false;

        var accountId = TryGetAccountId();
        // This is true only when the view was built with firstConnection set, the account id is
        // non-blank, and that account has no completed record. A throwing id provider gives null
        // here, which makes it false.
        bool isFirstConnection = _firstConnection
            && !string.IsNullOrWhiteSpace(accountId)
            && !FirstConnection.HasCompleted(accountId);

        // Only ResetForConnect clears this flag, so a reconnect inside one connect does not send
        // connection_established again.
        if (!_connectionEstablishedTracked)
        {
            _connectionEstablishedTracked = true;
            _analytics?.Track("connection_established", new Dictionary<string, object>
            {
                ["is_first_connection"] = isFirstConnection,
                ["peer_platform"] = _devicePlatform ?? "unknown",
                ["is_support"] = _supportCode != null,
            });
        }

        // This starts on every armed connect. The retry loop checks the same conditions itself and
        // stops at once when they do not hold.
        StartDeferredProofRetry();
        // The count is captured before any wait, so frames decoded before this moment, including
        // those from before a reconnect, never count as the first frame.
        long framesAtConnect = _controller.DecodedVideoFrameCount;
        if (!isFirstConnection)
        {
            ReportFirstFramesWhenTheyArrive(framesAtConnect);
            return;
        }

        // With no provider, the readout is taken as Entitled, and the celebration is skipped.
        var entitlement = _entitlementReadoutProvider?.Invoke() ?? EntitlementReadout.Entitled;
        // For Unknown, the recheck started above keeps polling and can still start the sequence
        // later. For Entitled it stops at its first check.
        if (entitlement == EntitlementReadout.Unknown || entitlement == EntitlementReadout.Entitled)
        {
            ReportFirstFramesWhenTheyArrive(framesAtConnect);
            return;
        }
        // accountId is non-blank here because isFirstConnection required it.
        RunFirstConnectionSequence(accountId!, framesAtConnect);
    }

    /// <summary>
    /// Waits for the first decoded frame, holds a beat, then shows the celebration card once per
    /// account, and hands over to the offer after the card hold.
    /// </summary>
    private void RunFirstConnectionSequence(string baId, long framesAtIceConnect)
    {
        _ = Task.Run(async () =>
        {
            // False means the session went down or about 30 s passed with no new frame. In that
            // case nothing is shown.
            if (!await WaitForFirstDecodedFrameAsync(framesAtIceConnect).ConfigureAwait(false)) return;
            await Task.Delay(CelebrationHold).ConfigureAwait(false);
            UiDispatcher.Post(() =>
            {
                // The session may have ended or reconnected during the delay, so liveness is
                // checked again on the UI thread.
                if (!_controller.IsConnected || !_hasActiveSession) return;
                if (_controller.DecodedVideoFrameCount <= framesAtIceConnect) return;
                // This stops the connect path and a deferred retry from both raising the card in
                // one session.
                if (_offerRaisedForSession) return;
                // MarkCelebrated is asked only after every other guard has passed. A false result
                // ends the sequence.
                if (!_firstConnection || !FirstConnection.MarkCelebrated(baId)) return;

                _offerRaisedForSession = true;
                // Raising the celebration ends this session's entitlement recheck.
                StopUnpaidSessionWatchdog();
                _celebrationDetail.SetText("Congratulations! You're controlling " + SafeTargetName() + ".");
                _celebrationOverlay.Visible = true;
                _analytics?.Track("success_splash_shown", new Dictionary<string, object>
                {
                    ["peer_platform"] = _devicePlatform ?? "unknown",
                });
                // Setting the gate makes ReportFirstFramesWhenTheyArrive return early from now on,
                // because the listener is raised here instead.
                Interlocked.Exchange(ref _firstFramesReported, 1);
                _onFirstConnectionShown?.Invoke();

                // After CelebrationCardHold the card is hidden and the offer callback runs on the
                // UI thread.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(CelebrationCardHold).ConfigureAwait(false);
                    UiDispatcher.Post(() =>
                    {
                        _celebrationOverlay.Visible = false;
                        _onShowOffer?.Invoke();
                    });
                });
            });
        });
    }

    /// <summary>Reports the first decoded frames once, when no celebration takes that role.</summary>
    private void ReportFirstFramesWhenTheyArrive(long framesAtConnect)
    {
        // With no listener, the gate is left unset.
        if (_onFirstConnectionShown is null) return;
        // Exchange returns the previous value. Only the caller that flips 0 to 1 goes on, and any
        // later call returns, including one made after a celebration set the gate.
        if (Interlocked.Exchange(ref _firstFramesReported, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            if (!await WaitForFirstDecodedFrameAsync(framesAtConnect).ConfigureAwait(false)) return;
            UiDispatcher.Post(() => _onFirstConnectionShown?.Invoke());
        });
    }

    /// <summary>Polls for up to 30 s while the session stays live.</summary>
    private async Task<bool> WaitForFirstDecodedFrameAsync(long framesAtConnect)
    {
        // 300 attempts with a 100 ms delay give the 30 s limit. Each attempt also waits for a
        // UI-thread round trip, so real time runs somewhat longer.
        for (int attempt = 0; attempt < 300; attempt++)
        {
            bool live = await UiDispatcher.InvokeAsync(() => _controller.IsConnected && _hasActiveSession).ConfigureAwait(false);
            if (!live) return false;
            // Strictly greater, so at least one frame must have been decoded since the captured
            // count.
            if (_controller.DecodedVideoFrameCount > framesAtConnect) return true;
            await Task.Delay(100).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// The field is cleared before cancelling, so a second call finds null and returns.
    /// </summary>
    private void StopUnpaidSessionWatchdog()
    {
        var cancellation = _unpaidSessionWatchdog;
        _unpaidSessionWatchdog = null;
        if (cancellation is null) return;
        try { cancellation.Cancel(); } catch { }
        cancellation.Dispose();
    }

    /// <summary>
    /// Every UnpaidSessionGrace (12 s) this re-reads entitlement for a first connection. It keeps
    /// polling only while the readout is Unknown, and otherwise stops or hands over to
    /// RunFirstConnectionSequence.
    /// </summary>
    private void StartDeferredProofRetry()
    {
        StopUnpaidSessionWatchdog();
        var cancellation = new CancellationTokenSource();
        _unpaidSessionWatchdog = cancellation;
        var token = cancellation.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The token cancels the delay, which throws OperationCanceledException, and
                    // the catch below absorbs it.
                    await Task.Delay(UnpaidSessionGrace, token).ConfigureAwait(false);
                    // True ends the loop. False waits another grace period.
                    var proofReady = await UiDispatcher.InvokeAsync(() =>
                    {
                        // A cancellation that lands between the delay and this UI callback still
                        // ends the loop.
                        if (token.IsCancellationRequested) return true;
                        if (!_controller.IsConnected || !_hasActiveSession || _offerRaisedForSession) return true;
                        var accountId = TryGetAccountId();
                        if (!_firstConnection || string.IsNullOrWhiteSpace(accountId)) return true;
                        if (FirstConnection.HasCompleted(accountId)) return true;
                        var entitlement = _entitlementReadoutProvider?.Invoke() ?? EntitlementReadout.Entitled;
                        if (entitlement == EntitlementReadout.Entitled) return true;
                        if (entitlement == EntitlementReadout.Unknown) return false;
                        // The count is taken now, so the sequence waits for a frame newer than
                        // this moment.
                        RunFirstConnectionSequence(accountId, _controller.DecodedVideoFrameCount);
                        return true;
                    }).ConfigureAwait(false);
                    if (proofReady) return;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure is logged and ends the loop. The session itself continues.
                DiagnosticLogBuffer.Shared.Add("warn", "session", "Deferred-proof retry failed; session is unaffected", ex);
            }
        }, token);
    }

    /// <summary>The signed-in account id the first-connection record is keyed by, best-effort.</summary>
    private string? TryGetAccountId()
    {
        // A throwing provider counts as having no account id.
        try { return _accountIdProvider?.Invoke(); }
        catch { return null; }
    }

    /// <summary>The connected machine's name for the celebration copy, with the named fallback.</summary>
    private string SafeTargetName() =>
        !string.IsNullOrWhiteSpace(_targetLabelText) ? _targetLabelText.Trim() : "that machine";
}
