using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Microsoft.Extensions.Logging;

using Scry.HostAgent.Capture;

using Scry.Shared.Displays;
using Scry.Shared.Ipc;

namespace Scry.HostAgent;

/// <summary>
/// One agent session. Talks to the broker over the named pipe, captures
/// the desktop's displays, and streams encoded video frames and metadata
/// back through the pipe.
/// </summary>
public sealed partial class AgentSession : IAsyncDisposable
{
    /// <summary>
    /// Shows a save dialog for a received file on its own STA thread, since the WinForms dialog
    /// needs a single-threaded apartment; the task completes with the chosen path, or null if the
    /// user cancels or the name is blank.
    /// </summary>
    private Task<string?> ShowSaveDialogStaAsync(string fileId, string? suggestedFileName)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running on the dialog thread
        // when the result is set.
        TaskCompletionSource<string?> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread staThread = new(() =>
        {
            // Records the native thread id under the file id so CancelPendingSaveDialog can find
            // this thread's windows; a second dialog for the same id overwrites the entry.
            _pendingSaveDialogThreads[fileId] = GetCurrentThreadId();
            try
            {
                // Path.GetFileName strips any directory part from the suggested name, so the
                // sender cannot steer the dialog to another folder through it.
                string safeName = string.IsNullOrWhiteSpace(suggestedFileName)
                    ? "received-file"
                    : Path.GetFileName(suggestedFileName);
                // A name ending in a separator reduces to empty, so the default name is used
                // again.
                if (string.IsNullOrWhiteSpace(safeName))
                {
                    safeName = "received-file";
                }

                using SaveFileDialog dialog = new();
                dialog.Title = "Save received file";
                dialog.FileName = safeName;
                dialog.OverwritePrompt = true;
                dialog.AddExtension = false;
                dialog.RestoreDirectory = true;
                dialog.InitialDirectory = Scry.Shared.FileTransfer.ReceiveFolder.Initial();
                DialogResult result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    Scry.Shared.FileTransfer.ReceiveFolder.Remember(dialog.FileName);
                }
                // The dialog's FileName is only taken when the user pressed OK; a cancelled or
                // closed dialog yields null.
                tcs.TrySetResult(result == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.FileName)
                    ? dialog.FileName
                    : null);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            finally
            {
                // Removing the entry in finally means a later cancel for this file id finds
                // nothing and returns early.
                _pendingSaveDialogThreads.TryRemove(fileId, out _);
            }
        })
        {
            // A background thread does not keep the process alive if the dialog is still open at
            // exit.
            IsBackground = true,
        };
        // The apartment state must be set before Start; it cannot be changed once the thread runs.
        staThread.SetApartmentState(ApartmentState.STA);
        staThread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Closes an open save dialog for this file id by posting WM_CLOSE to every top-level window of
    /// its thread. Empty ids and dialogs that already closed are ignored.
    /// </summary>
    private void CancelPendingSaveDialog(string fileId)
    {
        if (string.IsNullOrEmpty(fileId))
        {
            return;
        }

        if (!_pendingSaveDialogThreads.TryGetValue(fileId, out uint ownerThreadId))
        {
            return; // dialog already closed normally
        }

        try
        {
            // The callback returns true to keep enumerating, so every window on the thread gets
            // the close message.
            EnumThreadWindows(
                ownerThreadId,
                delegate (nint hWnd, nint _)
                {
                    // PostMessage does not wait, so this never blocks on the dialog thread.
                    PostMessage(hWnd, 0x0010, nint.Zero, nint.Zero); // WM_CLOSE
                    return true;
                },
                nint.Zero);
            _log.LogInformation("CancelPendingSaveDialog: posted WM_CLOSE for fileId={FileId}", fileId);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "CancelPendingSaveDialog failed for fileId={FileId}", fileId);
        }
    }

    /// <summary>
    /// Build the live display inventory: every monitor's 1-based id, label, size and position,
    /// flagging the one being captured and the primary, and whether the captured monitor's
    /// resolution can be changed.
    /// </summary>
    public DisplayInventoryBody BuildDisplayInventory()
    {
        // Screens are read outside the lock; only the capture's active id needs the session lock.
        Screen[] screens = Screen.AllScreens;
        int active = -1;
        lock (_sessionLock)
        {
            active = _capture?.ActiveDisplayId ?? -1;
        }

        // On the secure desktop no adapter paths are looked up, so each display gets a null
        // adapter path.
        IReadOnlyDictionary<string, string> adapters =
            _args.SecureDesktopMode
                ? new Dictionary<string, string>()
                : Capture.DisplayAdapterPaths.ByGdiName();
        List<DisplayInfo> displays = screens.Select(
            (Screen s, int i) =>
            {
                // Number by the device name's trailing digits, falling back to the position.
                Match nameIndex = Regex.Match(s.DeviceName ?? string.Empty, @"(\d+)$");
                // A device name ending in digits gives the id, such as 2 for a name ending
                // "DISPLAY2"; a name without digits, or ending in 0, falls back to the 1-based
                // index.
                int id = nameIndex.Success && int.TryParse(nameIndex.Groups[1].Value, out int n) && n > 0
                    ? n
                    : i + 1;
                string label = s.Primary ? "Primary display" : $"Display {id}";
                adapters.TryGetValue(s.DeviceName ?? string.Empty, out string? adapterPath);
                return new DisplayInfo(id, label, s.Bounds.Width, s.Bounds.Height, s.Primary, adapterPath,
                    s.Bounds.X, s.Bounds.Y);
            }).ToList();
        // With no active capture, the primary display is reported as active, then the first
        // display, then 0 when there are no screens.
        if (active <= 0)
        {
            DisplayInfo? primary = displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault();
            active = primary?.Id ?? 0;
        }
        bool canChangeResolution = false;
        if (!_args.SecureDesktopMode)
        {
            // Resolution changes are only offered for the captured display and never on the secure
            // desktop; any failure reading modes leaves the flag false.
            string? captured = Scry.Shared.Displays.PreferredDisplay.DeviceNameFromDisplayId(active);
            if (captured != null)
            {
                try { canChangeResolution = _displayEngine.CanChange(captured); }
                catch (Exception ex) { _log.LogDebug(ex, "Reading the display's modes failed"); }
            }
        }
        return new DisplayInventoryBody(active, displays, canChangeResolution);
    }

    /// <summary>
    /// Serialise mode-change work onto one chain, run in order on the thread pool. A failure
    /// is logged and does not break the chain.
    /// </summary>
    private void EnqueueDisplayModeWork(Func<Task> work)
    {
        lock (_displayModeChainLock)
        {
            // Each step runs after the previous one whatever its outcome, because the continuation
            // ignores the prior task. Unwrap makes the tail wait for the async work itself, not
            // just for its start.
            _displayModeChain = _displayModeChain.ContinueWith(
                async (Task _) =>
                {
                    try
                    {
                        await work().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Display mode work failed");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Chain slot-2 (display #2) lifecycle work, in order, separate from the mode chain.
    /// Returns the chain's new tail. A failure is logged and does not break the chain.
    /// </summary>
    private Task EnqueueSlot2Work(Func<Task> work)
    {
        lock (_slot2ChainLock)
        {
            // Same chaining as the mode chain but on its own lock and tail, so second-display work
            // never waits behind mode changes.
            _slot2Chain = _slot2Chain.ContinueWith(
                async (Task _) =>
                {
                    try
                    {
                        await work().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Second display work failed");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
            // Returned under the lock so the caller gets the tail that includes its own work.
            return _slot2Chain;
        }
    }

    private string? CapturedDeviceOrNull()
    {
        int? id;
        lock (_sessionLock)
        {
            id = _capture?.ActiveDisplayId;
        }
        return id is int displayId ? Scry.Shared.Displays.PreferredDisplay.DeviceNameFromDisplayId(displayId) : null;
    }

    /// <summary>
    /// Falls back to the primary screen, then to the first display's device name, so callers always
    /// get a device.
    /// </summary>
    private string CapturedDevice()
        => CapturedDeviceOrNull()
           ?? Screen.PrimaryScreen?.DeviceName
           ?? "\\\\.\\DISPLAY1";

    private async Task HandleSetHostDisplayModeAsync(SetHostDisplayModeBody body, PipeClient pipe, string? requestId)
    {
        // The first pipe seen is kept for later outcome reports that have no pipe of their own.
        _pipe ??= pipe;
        string device = CapturedDevice();
        // Any mode string other than "client" or "host", including null, means toggle.
        HostDisplayRequestMode mode = body.Mode == "client"
            ? HostDisplayRequestMode.Client
            : body.Mode == "host"
                ? HostDisplayRequestMode.Host
                : HostDisplayRequestMode.Fill;
        // The client's screen is only used in client mode and only when both width and height are
        // given; the scale defaults to 1.0.
        HostDisplayClientScreen? client = mode == HostDisplayRequestMode.Client && body.Width is int w && body.Height is int h
            ? new HostDisplayClientScreen(w, h, body.Scale ?? 1.0)
            : null;
        HostDisplayOutcome outcome = _args.SecureDesktopMode
            // On the secure desktop, refuse with an explanation instead of touching the
            // login screen's mode.
            ? _displayEngine.Describe(device, "unsupported", "request")
            : _displayEngine.Request(mode, client, device);
        await AfterDisplayModeOutcomeAsync(outcome, requestId).ConfigureAwait(false);
    }

    private async Task HandleReleaseHostDisplayModeAsync(bool immediate)
    {
        if (immediate)
        {
            // An immediate release restores now and starts retries if the restore did not take.
            HostDisplayOutcome restore = _displayEngine.RestoreNow(CapturedDeviceOrNull());
            if (restore is not null)
            {
                await AfterDisplayModeOutcomeAsync(restore).ConfigureAwait(false);
            }
            ScheduleRestoreRetriesIfNeeded();
            return;
        }

        // A null generation means there is nothing to restore.
        int? generation = _displayEngine.SessionEnded();
        if (generation is null)
        {
            return;
        }
        _log.LogInformation(
            "host-display: session ended; putting the resolution back in {Seconds} s unless asked again",
            (int)HostDisplayRestoreSchedule.Grace.TotalSeconds);
        _ = Task.Run(async () =>
        {
            await Task.Delay(HostDisplayRestoreSchedule.Grace).ConfigureAwait(false);
            // If another request raised the generation during the grace period, this restore is
            // skipped so the new mode is kept.
            if (_displayEngine.Schedule.Pending != generation.Value)
            {
                return;
            }
            // The restore goes through the mode chain so it cannot run alongside a new mode
            // request.
            EnqueueDisplayModeWork(() => RestoreNowAsync("grace elapsed"));
        });
    }

    /// <summary>
    /// If the monitor still needs its resolution put back, retry on a bounded series of
    /// delays. A later schedule, or a restore that no longer needs retrying, ends the series.
    /// </summary>
    private void ScheduleRestoreRetriesIfNeeded()
    {
        if (!_displayEngine.NeedsRestoreRetry)
        {
            return;
        }
        // Raising the generation ends any earlier retry series at its next delay check.
        int generation = Interlocked.Increment(ref _restoreRetryGeneration);
        _log.LogInformation(
            "host-display: putting the resolution back failed; retrying when the desktop is back and after {Delays} s",
            string.Join("/", HostDisplayEngine.RestoreRetryDelays.Select(d => (int)d.TotalSeconds)));
        _ = Task.Run(async () =>
        {
            foreach (TimeSpan delay in HostDisplayEngine.RestoreRetryDelays)
            {
                await Task.Delay(delay).ConfigureAwait(false);
                // The series stops once a newer series starts or the engine no longer needs a
                // retry.
                if (Volatile.Read(in _restoreRetryGeneration) != generation || !_displayEngine.NeedsRestoreRetry)
                {
                    return;
                }
                EnqueueDisplayModeWork(() => RetryRestoreAsync($"timer {(int)delay.TotalSeconds} s"));
            }
        });
    }

    /// <summary>
    /// A null outcome means the engine had nothing to retry, so nothing is logged or sent.
    /// </summary>
    private async Task RetryRestoreAsync(string why)
    {
        HostDisplayOutcome? outcome = _displayEngine.RetryRestore(CapturedDeviceOrNull());
        if (outcome is null)
        {
            return;
        }
        _log.LogInformation("host-display: restore retry ({Why}): {Result}",
            why, outcome.Ok ? "put back" : "still refused");
        await AfterDisplayModeOutcomeAsync(outcome).ConfigureAwait(false);
    }

    /// <summary>
    /// Log a display mode outcome, let the capture follow a real change, and report the
    /// outcome to the broker when a pipe is known.
    /// </summary>
    /// <param name="correlationId">The broker's request id when this outcome answers one;
    /// null otherwise.</param>
    private async Task AfterDisplayModeOutcomeAsync(HostDisplayOutcome outcome, string? correlationId = null)
    {
        // Only a real change makes the capture follow the new mode; a refusal is just logged.
        if (outcome.Changed)
        {
            _log.LogInformation("{Line}", HostDisplayWire.LogLine(
                outcome.Mode, outcome.Width, outcome.Height,
                outcome.PixelWidth, outcome.PixelHeight, outcome.Reason));
            await RestartCaptureAfterModeChangeAsync().ConfigureAwait(false);
        }
        else if (!outcome.Ok)
        {
            _log.LogInformation(
                "host-display: request refused ({Detail}); the monitor stays {Width}x{Height}",
                outcome.Detail, outcome.PixelWidth, outcome.PixelHeight);
        }
        // The pipe is read once so a concurrent change cannot swap it between the check and the
        // write.
        PipeClient? pipe = _pipe;
        if (pipe is null)
        {
            return;
        }
        try
        {
            IpcEnvelope envelope = IpcEnvelopeFactory.Build(
                "HostDisplayModeState",
                new HostDisplayModeStateBody(
                    outcome.Ok, outcome.Detail, outcome.Mode, outcome.Width, outcome.Height,
                    outcome.PixelWidth, outcome.PixelHeight, outcome.Reason),
                sessionId: _args.SessionId,
                correlationId: correlationId);
            await pipe.WriteEnvelopeAsync(envelope, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "HostDisplayModeState emit failed");
        }
    }

    /// <summary>
    /// Write an AgentError to the broker. A failed write is only logged.
    /// </summary>
    private async Task SendAgentErrorAsync(
        PipeClient pipe,
        string code,
        string message,
        bool fatal,
        CancellationToken ct)
    {
        IpcEnvelope envelope = IpcEnvelopeFactory.Build(
            "AgentError",
            new AgentErrorBody(code, message, fatal),
            sessionId: _args.SessionId);
        try
        {
            await pipe.WriteEnvelopeAsync(envelope, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "SendAgentErrorAsync write failed");
        }
    }

    /// <summary>
    /// Returns null for a body that is bad JSON or breaks the protocol, so one bad message does not
    /// end the session.
    /// </summary>
    private T? SafeDeserialize<T>(IpcEnvelope envelope) where T : class
    {
        try
        {
            return IpcEnvelopeFactory.BodyAs<T>(envelope);
        }
        catch (System.Text.Json.JsonException ex)
        {
            _log.LogWarning(ex, "Could not deserialize body of {Type} as {Target}",
                envelope.Type, typeof(T).Name);
            return null;
        }
        catch (ProtocolViolationException ex)
        {
            _log.LogWarning(ex, "Body deserialization rejected for {Type}", envelope.Type);
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        StopCursorTimer();
        // The second capture stops before the first, so its reduced share cannot be reapplied
        // after the main capture stops.
        await StopSecondCaptureCoreAsync("agent_disposed").ConfigureAwait(false);
        await StopCaptureAsync().ConfigureAwait(false);
        _audio.Stop("agent_disposed");
    }

    // Slot 2 (display #2) helpers.

    /// <summary>Whether a second display is currently being captured and encoded.</summary>
    private bool Slot2Running
    {
        get
        {
            lock (_slot2Lock)
            {
                return _capture2 is not null;
            }
        }
    }

    /// <summary>The bitrate slot 1's encoder should be running at right now.</summary>
    private int Slot1Bitrate => SecondDisplayEncodeBudget.BitrateFor(_configuredBitrate, Slot2Running);

    /// <summary>
    /// Broker-driven stop. Always answers with CaptureSlotState echoing requestId, even when
    /// there is nothing to stop, so the broker's pending stop never dangles.
    /// </summary>
    private async Task StopSecondCaptureAsync(PipeClient pipe, string reason, string? requestId)
    {
        // The gate keeps broker stops and self-ends from interleaving; the display id is read
        // before stopping so the reply still names it.
        await _slot2Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            int? display;
            lock (_slot2Lock)
            {
                display = _slot2DisplayId;
            }
            await StopSecondCaptureCoreAsync(reason).ConfigureAwait(false);
            ApplySlot1Quality(); // slot 1 gets its single-slot bitrate back
            if (pipe is not null)
            {
                await SendSlotStateAsync(pipe, running: false, display, Size.Empty, "stopped", requestId)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _slot2Gate.Release();
        }
    }

    /// <summary>
    /// The second capture ended all by itself: shut the slot down and tell the broker, under
    /// the slot-2 gate so a concurrent command cannot interleave.
    /// </summary>
    private async Task EndSecondCaptureByItselfAsync(string reason)
    {
        await _slot2Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            int? display;
            lock (_slot2Lock)
            {
                display = _slot2DisplayId;
            }
            // A null display means a stop already ran, so no second report is sent.
            if (display is null)
            {
                return; // already gone
            }
            _log.LogWarning("Second capture ends by itself on display {DisplayId}: {Reason}", display, reason);
            await StopSecondCaptureCoreAsync(reason).ConfigureAwait(false);
            ApplySlot1Quality();
            if (_pipe is PipeClient pipe)
            {
                await SendSlotStateAsync(pipe, running: false, display, Size.Empty, reason, requestId: null)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _slot2Gate.Release();
        }
    }

    private async Task SendSlotStateAsync(
        PipeClient pipe, bool running, int? displayId, Size size, string? reason = null, string? requestId = null)
    {
        try
        {
            IpcEnvelope envelope = IpcEnvelopeFactory.Build(
                "CaptureSlotState",
                new CaptureSlotStateBody(2, running, displayId, size.Width, size.Height, reason),
                sessionId: _args.SessionId,
                correlationId: requestId);
            await pipe.WriteEnvelopeAsync(envelope, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "CaptureSlotState emit failed");
        }
    }

    /// <summary>
    /// Slot 2's own frame handler (DXGI capture thread): encode on slot 2's encoder, send as
    /// slot 2, and never block the capture thread on the pipe.
    /// </summary>
    private void OnSecondFrameCaptured(CapturedFrame frame, PipeClient pipe)
    {
        // Frames that arrive before slot 2 is ready are dropped without being counted.
        if (!_slot2Ready)
        {
            return;
        }
        AgentVideoEncoder? encoder;
        lock (_slot2Lock)
        {
            encoder = _encoder2;
        }
        if (encoder is null)
        {
            return;
        }
        long encodeStart = Stopwatch.GetTimestamp();
        byte[]? encoded;
        bool isKeyFrame;
        uint frameId;
        try
        {
            // Passing false does not request a keyframe; the encoder decides, and reports it
            // through isKeyFrame.
            encoded = encoder.Encode(frame, false, out isKeyFrame, out frameId);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Second encoder threw on frame {W}x{H}", frame.Width, frame.Height);
            Interlocked.Increment(ref _slot2DroppedFrames);
            Interlocked.Increment(ref _slot2DropsInWindow);
            return;
        }
        Interlocked.Add(ref _slot2EncodeTicks, Stopwatch.GetTimestamp() - encodeStart);
        Interlocked.Increment(ref _slot2EncodeCount);
        if (encoded is null || encoded.Length == 0)
        {
            Interlocked.Increment(ref _slot2DroppedFrames);
            Interlocked.Increment(ref _slot2DropsInWindow);
            // Only the first fault claim ends the capture, so a run of empty frames starts one
            // shutdown, not many.
            if (encoder.TryClaimFaultReport())
            {
                // Not awaited: the shutdown waits on the slot-2 gate and must not block the
                // capture thread.
                _ = EndSecondCaptureByItselfAsync("capture_failed");
            }
            return;
        }
        IpcEnvelope envelope = IpcEnvelopeFactory.Build(
            "VideoFrame",
            new VideoFrameBody(
                encoder.CodecName,
                encoder.CurrentFrameId,
                frameId,
                frame.Width,
                frame.Height,
                isKeyFrame,
                Environment.TickCount64,
                2),
            sessionId: _args.SessionId);
        // The send is not awaited so a slow pipe never stalls capture; the frame goes to the
        // broker tagged slot 2.
        _ = SendFrameAsync(pipe, envelope, encoded);
        if (Interlocked.Increment(ref _slot2FramesEncoded) == 1)
        {
            _log.LogInformation(
                "First second-display frame emitted (codec={Codec}, {W}x{H}, {Bytes} bytes, keyFrame={Key})",
                encoder.CodecName, frame.Width, frame.Height, encoded.Length, isKeyFrame);
        }
    }

    /// <summary>
    /// A slot-1 frame was encoded, in <paramref name="elapsedTicks"/>, and possibly dropped.
    /// Counted only while slot 2 runs.
    /// </summary>
    private void RecordSlot1Encode(long elapsedTicks, bool dropped)
    {
        // Slot-1 load only feeds the budget while both slots run, so the counters start fresh for
        // each dual-slot period.
        if (!Slot2Running)
        {
            return;
        }
        if (dropped)
        {
            Interlocked.Increment(ref _slot1DropsInWindow);
        }
        Interlocked.Add(ref _slot1EncodeTicks, elapsedTicks);
        Interlocked.Increment(ref _slot1EncodeCount);
    }

    /// <summary>Ask slot 2's encoder for a keyframe, if slot 2 is running.</summary>
    private void ForceSecondKeyFrame(string reason)
    {
        // The keyframe is forced under the lock so the encoder cannot be torn down between the
        // null check and the call.
        lock (_slot2Lock)
        {
            if (_encoder2 is null)
            {
                return;
            }
            _encoder2.ForceKeyFrame();
        }
        _log.LogDebug("Second display keyframe forced ({Reason})", reason);
    }

    /// <summary>Remember what the broker asked for, so slot 1's share can be computed.</summary>
    private void RecordConfiguredQuality(int fps, int maxDim, int bitrate)
    {
        // Zero or negative values leave the previous setting in place.
        if (fps > 0)
        {
            _configuredFps = fps;
        }
        if (maxDim > 0)
        {
            _configuredMaxDim = maxDim;
        }
        if (bitrate > 0)
        {
            _configuredBitrate = bitrate;
        }
    }

    /// <summary>
    /// Apply slot 1's share of the bitrate: reduced while slot 2 runs, back when it stops.
    /// Encoder-side reconfigure only; the broker protocol is untouched.
    /// </summary>
    private void ApplySlot1Quality()
    {
        AgentVideoEncoder? encoder;
        lock (_sessionLock)
        {
            encoder = _encoder;
        }
        if (encoder is null)
        {
            return;
        }
        // If the encoder cannot change in place, the new bitrate waits for the next SetQuality.
        if (!encoder.TryReconfigure(_configuredFps, _configuredMaxDim, Slot1Bitrate))
        {
            _log.LogDebug("Slot 1 encoder could not take bitrate {Bitrate} in place; it applies at the next SetQuality",
                Slot1Bitrate);
        }
    }

    /// <summary>
    /// Apply slot 2's own share to its running encoder. Encoder first, then the capture's
    /// frame rate and size.
    /// </summary>
    private void ApplySlot2Quality()
    {
        DesktopDuplicationService? capture;
        AgentVideoEncoder? encoder;
        lock (_slot2Lock)
        {
            capture = _capture2;
            encoder = _encoder2;
        }
        if (capture is null || encoder is null)
        {
            return;
        }
        // Slot 2's frame rate follows the budget's current step, while its bitrate is always the
        // dual-slot share.
        int fps = _budget.SecondSlotFps(_configuredFps);
        int bitrate = SecondDisplayEncodeBudget.BitrateFor(_configuredBitrate, twoStreams: true);
        encoder.TryReconfigure(fps, _configuredMaxDim, bitrate);
        capture.TargetFps = fps;
        capture.MaxDimension = _configuredMaxDim;
    }

    /// <summary>
    /// Slot 2's once-a-second loop: steps slot 2's frame rate down or back up with the encode
    /// load of both slots, and every other second sends a CaptureStats with slot 2's counters,
    /// tagged slot 2.
    /// </summary>
    private async Task SecondSlotLoopAsync(DesktopDuplicationService capture, CancellationToken ct)
    {
        int tick = 0;
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                tick++;
                // At least 1, so the lag check never sees a zero frame-rate ceiling.
                int ceiling = Math.Max(1, _configuredFps);

                // Exchanging each counter with 0 reads and clears it in one step, so every window
                // counts only its own second.
                bool slot1Behind = SecondDisplayEncodeBudget.IsLagging(
                    (int)Interlocked.Exchange(ref _slot1EncodeCount, 0),
                    TicksToMs(Interlocked.Exchange(ref _slot1EncodeTicks, 0)),
                    (int)Interlocked.Exchange(ref _slot1DropsInWindow, 0),
                    ceiling);
                bool slot2Behind = SecondDisplayEncodeBudget.IsLagging(
                    (int)Interlocked.Exchange(ref _slot2EncodeCount, 0),
                    TicksToMs(Interlocked.Exchange(ref _slot2EncodeTicks, 0)),
                    (int)Interlocked.Exchange(ref _slot2DropsInWindow, 0),
                    _budget.SecondSlotFps(ceiling));

                // Record returns true only when the budget changes its step, so the encoder is
                // reconfigured only on a change.
                if (_budget.Record(slot1Behind || slot2Behind))
                {
                    _log.LogInformation(
                        "Second display encode {State}: slot 2 now {Fps} fps (slot 1 unchanged)",
                        _budget.Reduced ? "lagging" : "recovered", _budget.SecondSlotFps(ceiling));
                    ApplySlot2Quality();
                }

                // Every other tick, one CaptureStats tagged with slot 2, so it coexists with the
                // primary loop's CaptureStats. Skipped while there is no pipe.
                if (tick % 2 == 0 && capture.IsRunning && _pipe is PipeClient pipe)
                {
                    Rectangle b = capture.ActiveCaptureBounds ?? Rectangle.Empty;
                    CaptureStatsBody cs = new(
                        Backend: capture.ActiveBackend,
                        FpsActual: capture.TargetFps,
                        FramesCaptured: capture.TotalFramesCaptured,
                        FramesEncoded: Interlocked.Read(ref _slot2FramesEncoded),
                        DroppedFrames: Interlocked.Read(ref _slot2DroppedFrames),
                        Failures: capture.TotalCaptureFailures,
                        ConsecutiveFailures: capture.ConsecutiveCaptureFailures,
                        StallCount: capture.CaptureStallCount,
                        SecondsSinceLastFrame: capture.SecondsSinceLastFrame,
                        DisplayId: capture.ActiveDisplayId ?? 0,
                        Width: b.Width,
                        Height: b.Height,
                        Slot: 2);
                    try
                    {
                        IpcEnvelope stats = IpcEnvelopeFactory.Build(
                            "CaptureStats",
                            cs,
                            sessionId: _args.SessionId);
                        await pipe.WriteEnvelopeAsync(stats, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        _log.LogDebug(ex, "Second CaptureStats write failed");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stop requested; normal exit.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Second slot loop ended unexpectedly");
        }
    }
}
