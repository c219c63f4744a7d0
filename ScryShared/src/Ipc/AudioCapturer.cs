namespace Scry.Shared.Ipc;

/// <summary>
/// One single-use host audio capture (system loopback or microphone) as
/// <see cref="HelperAudioCapture"/> drives it: started once, stopped and disposed once.
/// </summary>
public interface IAudioCapturer : IDisposable
{
    /// <summary>One encoded-ready PCM frame (s16le, 48 kHz stereo, 20 ms).</summary>
    event Action<ReadOnlyMemory<byte>>? FrameReady;

    /// <summary>Raised once capture runs, with the source's format tag.</summary>
    event Action<string>? CaptureStarted;

    /// <summary>Raised at most once, with the failure reason.</summary>
    event Action<string>? CaptureFailed;

    void Start();
    void Stop();
}
