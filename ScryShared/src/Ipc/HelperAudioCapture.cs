using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Scry.Shared.Ipc;

/// <summary>
/// The helper's side of host audio: WASAPI capture whose audible output follows
/// the negotiated <see cref="HostAudioPlan"/>.
/// </summary>
/// <remarks>
/// A capturer is single-use: it is DISPOSED on every stop and on every failure,
/// and each start creates a fresh one through <c>create</c>.
///
/// Everything here is a seam: <c>create</c> builds the capturer for the requested
/// source, <c>started</c> is raised once capture runs, <c>stopped</c> reports a
/// stop and whether a capturer was actually running, and <c>failed</c> reports a
/// failure reason.
/// </remarks>
public sealed class HelperAudioCapture
{
    private readonly Func<bool, IAudioCapturer> _create;
    private readonly Action<string> _started;
    private readonly Action<string, bool> _stopped;
    private readonly Action<string> _failed;
    private readonly Action _claimed;
    private readonly ILogger _log;
    private IAudioCapturer? _current;

    /// <summary>
    /// Bumped by every <see cref="Stop"/> and every explicit <see cref="Start"/>:
    /// a microphone fallback that finds it moved past the value it captured when
    /// the microphone failed knows the service asked for something else since,
    /// and refuses to relaunch. Without this a late microphone failure would
    /// resurrect system-audio capture after a stop had already run.
    /// Only read and written under <see cref="_lock"/>.
    /// </summary>
    private long _requests;

    /// <summary>Every access to <see cref="_current"/> and <see cref="_requests"/> runs under this lock.</summary>
    private readonly object _lock = new();

    public HelperAudioCapture(
        Func<bool, IAudioCapturer> create,
        Action<string> started,
        Action<string, bool> stopped,
        Action<string> failed,
        Action? claimed = null,
        ILogger? log = null)
    {
        _create = create;
        _started = started;
        _stopped = stopped;
        _failed = failed;
        _claimed = claimed ?? (() => { });
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>True while a capturer is held.</summary>
    public bool IsCapturing
    {
        get { lock (_lock) return _current is not null; }
    }

    /// <summary>
    /// Starts capture, replacing the audio decision in one step.
    /// </summary>
    /// <param name="microphone">True to deliver the processed microphone instead of system audio.</param>
    /// <param name="fallBackToSystemAudio">
    /// True to fall back to system audio when the microphone capture fails.
    /// </param>
    public void Start(bool microphone, bool fallBackToSystemAudio, Action<ReadOnlyMemory<byte>> frame)
        => StartCapture(microphone, fallBackToSystemAudio, frame, fallbackAfter: null);

    /// <summary>
    /// Starts one capture attempt. <paramref name="fallbackAfter"/> is set only for
    /// the microphone-failure retry and names the <see cref="_requests"/> value read
    /// when the first attempt failed; an explicit start passes null and supersedes
    /// a pending retry by bumping the counter. The counter and the publish are ONE
    /// critical section, so a stop landing between them cannot be missed either way.
    /// </summary>
    private void StartCapture(
        bool microphone,
        bool fallBackToSystemAudio,
        Action<ReadOnlyMemory<byte>> frame,
        long? fallbackAfter)
    {
        IAudioCapturer capture;
        lock (_lock)
        {
            // A non-null value marks the fallback retry, which must not bump the counter or it
            // could never match the value it was handed.
            if (fallbackAfter is long expected)
            {
                if (_requests != expected)
                {
                    _log.LogInformation(
                        "Microphone fallback dropped: the service asked for a change after the microphone failed");
                    return;
                }
            }
            else
            {
                _requests++;
            }

            // Checked after the bump so an explicit start still supersedes a pending fallback even
            // when it is ignored here.
            if (_current is not null)
            {
                _log.LogDebug("StartAudioCapture: already running — ignoring");
                return;
            }

            // Construction runs inside the lock so two concurrent starts cannot both create a
            // capturer; a throw leaves _current null.
            try
            {
                capture = _create(microphone);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "WasapiLoopbackAudioCapturer construction threw");
                _failed("audio_construct_failed");
                return;
            }
            // Publishing before Start lets a Stop that arrives during startup find and dispose
            // this capturer.
            _current = capture;
            _claimed();
        }

        // Handlers are attached outside the lock because a capturer may raise them synchronously
        // from Start, and those handlers take the lock again.
        capture.FrameReady += frame;
        capture.CaptureStarted += _started;
        // The closure keeps the original source and fallback flag so the failure handler can
        // decide on a system-audio retry.
        capture.CaptureFailed += reason => OnCaptureFailed(capture, reason, microphone, fallBackToSystemAudio, frame);
        try
        {
            capture.Start();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "WasapiLoopbackAudioCapturer.Start threw");
            // Cleared only if still ours: a Stop may already have taken and disposed this
            // capturer, and a newer one must not be dropped.
            lock (_lock)
            {
                if (ReferenceEquals(_current, capture)) _current = null;
            }

            // Dispose failures are swallowed so the failure callback is always reached.
            try { capture.Dispose(); }
            catch { }
            _failed("audio_start_threw");
        }
    }

    private void OnCaptureFailed(
        IAudioCapturer capture,
        string reason,
        bool microphone,
        bool fallBackToSystemAudio,
        Action<ReadOnlyMemory<byte>> frame)
    {
        _log.LogWarning("Audio capture failure surfaced: {Reason}", reason);
        bool ours;
        long requests;
        lock (_lock)
        {
            // A failure from a capturer already replaced or stopped is stale; it neither disposes
            // again nor triggers a fallback.
            ours = ReferenceEquals(_current, capture);
            if (ours) _current = null;
            // Read in the same critical section as the ownership check, so any Stop or Start after
            // this point bumps past it and cancels the retry.
            requests = _requests;
        }

        if (ours)
        {
            try { capture.Dispose(); }
            catch { }
        }

        // The retry asks for system audio with fallback off, so a second failure reports instead
        // of looping.
        if (microphone && fallBackToSystemAudio && ours)
        {
            _log.LogWarning(
                "Microphone capture unavailable ({Reason}); sending the system sound instead", reason);
            StartCapture(microphone: false, fallBackToSystemAudio: false, frame, fallbackAfter: requests);
            return;
        }

        // Reached for stale failures too, so the failure is still reported even when nothing is
        // relaunched.
        _failed(reason);
    }

    /// <summary>Stops capture and runs <c>audioCaptureStopped</c>. Idempotent.</summary>
    public void Stop(string reason)
    {
        IAudioCapturer? capture;
        lock (_lock)
        {
            // Bumped even when nothing runs, so a pending microphone fallback is still cancelled.
            _requests++;
            capture = _current;
            _current = null;
        }

        if (capture is null)
        {
            // The flag false tells the caller no capturer was running; calling Stop twice reports
            // this on the second call.
            _stopped(reason, false);
            return;
        }

        // Stop and Dispose run outside the lock; each error is only logged so the stopped callback
        // always fires.
        try { capture.Stop(); }
        catch (Exception ex) { _log.LogDebug(ex, "WasapiLoopbackAudioCapturer.Stop threw"); }
        try { capture.Dispose(); }
        catch (Exception ex) { _log.LogDebug(ex, "WasapiLoopbackAudioCapturer.Dispose threw"); }
        _stopped(reason, true);
    }
}
