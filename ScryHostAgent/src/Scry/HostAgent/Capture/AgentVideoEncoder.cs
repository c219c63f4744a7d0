using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using SIPSorceryMedia.FFmpeg;

namespace Scry.HostAgent.Capture;

/// <summary>
/// The H.264 backend seam. Exists so the disposal / reconfigure contract and the
/// FFmpeg private-field coupling are exercisable without loading FFmpeg native
/// libraries.
/// </summary>
internal interface IH264Backend : IDisposable
{
    byte[] Encode(int width, int height, byte[] bgra);
    void ForceKeyFrame();
    void SetBitrate(long avgBitrate, long minBitrate, long maxBitrate);
}

/// <summary>
/// The real backend, over SIPSorceryMedia's <c>FFmpegVideoEncoder</c>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class FFmpegH264Backend : IH264Backend
{
    /// <summary>
    /// Private field on <c>FFmpegVideoEncoder</c> holding its pixel converter.
    /// Dispose() below disposes it explicitly after the encoder is disposed and
    /// nulls the field. If the field cannot be found, the explicit dispose is
    /// silently skipped.
    /// </summary>
    internal static readonly System.Reflection.FieldInfo? ConverterField =
        typeof(FFmpegVideoEncoder).GetField(
            "_encoderPixelConverter",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// True when the reflection target resolves and its type is an
    /// <see cref="IDisposable"/>; catches a renamed field or a changed type.
    /// </summary>
    internal static bool ConverterFieldFound =>
        ConverterField != null && typeof(IDisposable).IsAssignableFrom(ConverterField.FieldType);

    private readonly FFmpegVideoEncoder _encoder;

    public FFmpegH264Backend(string x264Params)
    {
        _encoder = new FFmpegVideoEncoder(
            new Dictionary<string, string> { ["x264-params"] = x264Params },
            FFmpeg.AutoGen.AVHWDeviceType.AV_HWDEVICE_TYPE_NONE);
    }

    public byte[] Encode(int width, int height, byte[] bgra)
    {
        return _encoder.EncodeVideo(width, height, bgra,
            VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.H264);
    }

    public void ForceKeyFrame() => _encoder.ForceKeyFrame();

    public void SetBitrate(long avgBitrate, long minBitrate, long maxBitrate)
    {
        _encoder.SetBitrate(avgBitrate, null, minBitrate, maxBitrate);
    }

    /// <summary>
    /// The converter is read back only after the encoder's own dispose, so the encoder finishes
    /// with it before it is freed; nulling the field stops a second Dispose from freeing it twice.
    /// </summary>
    public void Dispose()
    {
        _encoder.Dispose();
        try
        {
            if (ConverterField != null && ConverterField.GetValue(_encoder) is IDisposable converter)
            {
                converter.Dispose();
                ConverterField.SetValue(_encoder, null);
            }
        }
        catch
        {
            // Never throw out of Dispose from a converter-cleanup edge case.
        }
    }
}

/// <summary>
/// H.264 / VP8 encoder used by the host-agent helper.
/// </summary>
/// <remarks>
/// <para>
/// <b>Sizes change mid-run.</b> The H.264 context is keyed on the frame's own
/// dimensions and re-opened on any change; the VP8 encoder is re-created the
/// same way.
/// </para>
/// <para>
/// <b>Oversized frames are dropped.</b> Frames larger than the requested
/// maximum dimension are dropped, until a run of consecutive drops reaches
/// <see cref="MaxConsecutiveStaleDrops"/>, after which they are encoded anyway.
/// </para>
/// <para>
/// Circuit breaker. Encode() never throws to its caller. When the encoder fails
/// repeatedly the breaker trips: the failing branch's encoder is disposed and
/// re-created, then encodes are suppressed for an exponentially growing
/// cooldown. After <see cref="MaxBreakerTrips"/> trips the encoder gives up and
/// reports itself as faulted. The target bitrate is untouched across trips.
/// </para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AgentVideoEncoder : IDisposable
{
    public const string H264ProfileLevelId = "42e033";

    private const string H264x264Params =
        "repeat-headers=1:aud=1:scenecut=0:keyint=30:min-keyint=30";

    // The exact string the GOP-structure probe test asserts against — a test
    // must reference THIS, never its own copy, or it proves the literal still
    // equals the literal instead of proving the encoder is configured right.
    internal const string H264ProbeParams = H264x264Params;

    private static int s_ffmpegInitialised;
    private static bool s_ffmpegAvailable;

    internal static bool TryInitialiseFFmpeg(ILogger? logger)
    {
        EnsureFFmpegInitialised(logger);
        return s_ffmpegAvailable;
    }

    public static bool IsFFmpegAvailable => s_ffmpegAvailable;

    // Circuit breaker tuning. Tripping requires BreakerThreshold CONSECUTIVE
    // failures; once tripped, every further failure counts as another trip.
    internal const int BreakerThreshold = 10;
    // Caps breaker-recreate ATTEMPTS; beyond it the encoder gives up.
    internal const int MaxBreakerTrips = 6;
    private const long BreakerBaseCooldownMs = 500;
    private const long BreakerMaxCooldownMs = 8_000;

    private readonly ILogger? _logger;
    /// <summary>
    /// Fixed at construction; when H.264 cannot be built this stays H264 while frames go out as
    /// VP8.
    /// </summary>
    private readonly VideoCodecsEnum _codec;
    // True only when the H.264 backend was built at construction; CodecName reports from it.
    private readonly bool _h264Built;
    private readonly Func<IH264Backend>? _h264Factory;
    private readonly Func<long> _clockMs;

    private int _targetFps;
    private int _maxDimension;
    private int _requestedMaxDimension;
    private long _maxBitrateBps;
    private long _frameId;
    private int _forceKeyFrame;
    private IH264Backend? _h264Encoder;
    private VpxVideoEncoder? _vp8Encoder;

    // Size the H.264 context was last opened for. A changed dimension needs a
    // fresh context, so the next packet is produced by a newly opened encoder.
    private int _openWidth, _openHeight;

    // VP8 analogue of _openWidth/_openHeight.
    private int _vp8OpenWidth, _vp8OpenHeight;

    // Consecutive-failure circuit breaker (see the class doc for the contract).
    private int _consecutiveFailures;
    private int _breakerTrips;
    private long _cooldownUntilMs;
    private int _consecutiveStaleDrops;
    private bool _staleRuleStoodDown;
    private int _faulted;
    private int _faultReported;

    public AgentVideoEncoder(string codec, int maxBitrateBps, int targetFps, int maxDimension, ILogger? logger = null)
        : this(codec, maxBitrateBps, targetFps, maxDimension, logger, null, null)
    {
    }

    /// <summary>Test seam: inject the H.264 backend factory + a synthetic clock.</summary>
    internal AgentVideoEncoder(string codec, int maxBitrateBps, int targetFps, int maxDimension,
        ILogger? logger, Func<IH264Backend>? h264Factory, Func<long>? clockMs)
    {
        _logger = logger;
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        _targetFps = Math.Max(1, targetFps);
        // The stored dimension is floored at 64; the raw requested value is kept
        // separately and is what EncodeLocked clamps and compares against.
        // The bitrate is floored at 500 kbps.
        _maxDimension = Math.Max(64, maxDimension);
        _requestedMaxDimension = maxDimension;
        _maxBitrateBps = Math.Max(500_000, maxBitrateBps);
        _codec = ParseCodec(codec);

        // Always create a VP8 encoder. It is the fallback if H.264 can't be initialised.
        _vp8Encoder = new VpxVideoEncoder();

        if (_codec == VideoCodecsEnum.H264)
        {
            // A test factory skips FFmpeg initialisation. When FFmpeg is unavailable, _h264Factory
            // stays null and H.264 is never attempted.
            if (h264Factory == null)
            {
                EnsureFFmpegInitialised(_logger);
                if (s_ffmpegAvailable)
                {
                    h264Factory = () => new FFmpegH264Backend(H264x264Params);
                }
            }
            _h264Factory = h264Factory;

            if (_h264Factory != null)
            {
                try
                {
                    _h264Encoder = CreateH264Backend();
                    _h264Built = true;
                    _logger?.LogInformation(
                        "AgentVideoEncoder constructed (codec=H264, max={Max}bps, fps={Fps}, maxDim={Dim})",
                        Math.Max(2_500_000L, _maxBitrateBps),
                        _targetFps, _maxDimension);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex,
                        "FFmpegVideoEncoder construction failed; falling back to VP8 (helper still emits frames, just at VP8 quality).");
                    // The factory may have thrown after assignment or during SetBitrate; disposal
                    // errors here are ignored so the VP8 fallback still works.
                    try { _h264Encoder?.Dispose(); } catch { }
                    _h264Encoder = null;
                }
            }
            else
            {
                _logger?.LogWarning(
                    "FFmpeg unavailable inside helper process; H264 request fell back to VP8.");
            }
        }
        else
        {
            _logger?.LogInformation(
                "AgentVideoEncoder constructed (codec=VP8, fps={Fps}, maxDim={Dim})",
                _targetFps, _maxDimension);
        }
    }

    private IH264Backend CreateH264Backend()
    {
        var backend = _h264Factory!();
        var avg = Math.Max(2_500_000L, _maxBitrateBps);
        // Worked numbers: a 1 Mbps setting raises avg to 2.5 Mbps, passed as 2,500,000 average,
        // 1,875,000 minimum and 2,500,000 maximum.
        var min = (long)(avg * 0.75);
        backend.SetBitrate(avg, minBitrate: min, maxBitrate: avg);
        return backend;
    }

    // Serializes the frame-loop's Encode with TryReconfigure and Dispose, so an
    // encoder context is never disposed under an in-flight encode.
    private readonly object _gate = new();

    /// <summary>
    /// Encodes one captured frame. Returns null when it produced nothing - an
    /// oversized frame deliberately dropped, a breaker cooldown window, a faulted
    /// encoder, an empty output or a swallowed encoder throw; the caller must
    /// treat that as "skip this frame". <paramref name="isKeyFrame"/> is true for
    /// H.264 when the emitted access unit contains an IDR NAL (nal_unit_type 5),
    /// and for VP8 when the frame header marks a key frame.
    /// <paramref name="duration90k"/> is this frame's duration in 90 kHz units at
    /// the current <see cref="TargetFps"/>.
    /// </summary>
    public byte[]? Encode(CapturedFrame frame, bool forceKeyFrameThisFrame, out bool isKeyFrame, out uint duration90k)
    {
        // Every path that touches the encoder state runs under _gate, so the plain fields need no
        // further synchronisation.
        lock (_gate) { return EncodeLocked(frame, forceKeyFrameThisFrame, out isKeyFrame, out duration90k); }
    }

    private byte[]? EncodeLocked(CapturedFrame frame, bool forceKeyFrameThisFrame, out bool isKeyFrame, out uint duration90k)
    {
        isKeyFrame = false;
        // Integer division: at 30 fps this gives 3000; at 7 fps, 12857, with the remainder
        // dropped.
        duration90k = (uint)(90000 / Math.Max(1, _targetFps));
        // A faulted encoder has had both backends disposed and nulled, so it only returns null
        // from here on; no path clears _faulted.
        if (_faulted == 1)
        {
            return null;
        }

        // Clamp the requested value to a 3840 ceiling and treat <= 0 as "no cap".
        var capDimension = Math.Clamp(_requestedMaxDimension, 0, 3840);
        bool isStaleFrame = capDimension > 0 && Math.Max(frame.Width, frame.Height) > capDimension;

        // Once MaxConsecutiveStaleDrops frames in a row were dropped, stand the
        // rule down and encode oversized frames anyway. Logged once.
        if (isStaleFrame && !_staleRuleStoodDown && _consecutiveStaleDrops >= MaxConsecutiveStaleDrops)
        {
            _staleRuleStoodDown = true;
            _logger?.LogWarning(
                "{Count} frames in a row exceeded MaxDimension {Cap} ({W}x{H}); encoding them anyway",
                _consecutiveStaleDrops, capDimension, frame.Width, frame.Height);
        }

        if (isStaleFrame && !_staleRuleStoodDown)
        {
            _consecutiveStaleDrops++;
            StaleFramesDropped++;
            if (_consecutiveStaleDrops == 1)
            {
                _logger?.LogInformation(
                    "Dropping stale {W}x{H} frame (MaxDimension is now {Cap})",
                    frame.Width, frame.Height, capDimension);
            }
            return null;
        }
        // Any frame that is not dropped ends the streak, so only unbroken runs of oversized frames
        // reach the threshold.
        _consecutiveStaleDrops = 0;

        // Zero means no cooldown is pending. A dropped oversized frame returns before this check,
        // so drops do not count against the cooldown.
        if (_cooldownUntilMs != 0 && _clockMs() < _cooldownUntilMs)
        {
            return null;
        }

        var willH264 = _codec == VideoCodecsEnum.H264 && _h264Encoder != null;

        // Re-open the H.264 context if the frame size no longer matches the open
        // context.
        if (willH264 && _openWidth != 0 && (frame.Width != _openWidth || frame.Height != _openHeight))
        {
            _logger?.LogInformation(
                "Frame size changed {OldW}x{OldH} -> {W}x{H}; re-opening the H.264 encoder",
                _openWidth, _openHeight, frame.Width, frame.Height);
            RecreateH264();
            SizeReopens++;
            // RecreateH264 sets _faulted when the new backend cannot be built, which leaves
            // _h264Encoder null.
            if (_faulted == 1)
            {
                return null;
            }
        }

        // Read and clear the pending key-frame request exactly once.
        if (System.Threading.Interlocked.Exchange(ref _forceKeyFrame, 0) == 1 || forceKeyFrameThisFrame)
        {
            try
            {
                _h264Encoder?.ForceKeyFrame();
                _vp8Encoder?.ForceKeyFrame();
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "ForceKeyFrame threw (continuing)");
            }
        }

        try
        {
            byte[]? encoded;
            var outCodec = _codec;
            if (willH264)
            {
                // The size is recorded before the encode, so a throwing encode still marks this
                // size as open.
                _openWidth = frame.Width;
                _openHeight = frame.Height;
                encoded = _h264Encoder!.Encode(frame.Width, frame.Height, frame.Bgra);
            }
            else if (_vp8Encoder != null)
            {
                // Re-create the VP8 encoder when the frame size changes.
                if (_vp8OpenWidth != 0 && (frame.Width != _vp8OpenWidth || frame.Height != _vp8OpenHeight))
                {
                    _logger?.LogInformation(
                        "Frame size changed {OldW}x{OldH} -> {W}x{H}; re-opening the VP8 encoder",
                        _vp8OpenWidth, _vp8OpenHeight, frame.Width, frame.Height);
                    try { _vp8Encoder.Dispose(); } catch { }
                    // The constructor builds the first VP8 encoder without TargetKbps; only
                    // encoders built here, in the breaker and in TryReconfigure get the configured
                    // rate.
                    _vp8Encoder = new VpxVideoEncoder { TargetKbps = (uint)Math.Max(0, _maxBitrateBps / 1000) };
                    SizeReopens++;
                }
                _vp8OpenWidth = frame.Width;
                _vp8OpenHeight = frame.Height;
                outCodec = VideoCodecsEnum.VP8;
                encoded = _vp8Encoder.EncodeVideo(frame.Width, frame.Height, frame.Bgra,
                    VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
            }
            else
            {
                encoded = null;
            }

            // Reached only when no exception was thrown, so an empty output still counts as
            // success and resets the breaker.
            OnEncodeSucceeded();
            if (encoded == null || encoded.Length == 0)
            {
                return null;
            }

            isKeyFrame = outCodec == VideoCodecsEnum.H264 ? H264AccessUnitContainsIdr(encoded) : Vp8FrameIsKeyFrame(encoded);
            System.Threading.Interlocked.Increment(ref _frameId);
            return encoded;
        }
        catch (Exception ex)
        {
            OnEncodeFailed(ex, frame);
            return null;
        }
    }

    private void OnEncodeSucceeded()
    {
        if (_breakerTrips > 0)
        {
            _logger?.LogInformation("Encoder recovered after {Trips} circuit-breaker trip(s)", _breakerTrips);
        }
        _consecutiveFailures = 0;
        _breakerTrips = 0;
        _cooldownUntilMs = 0;
    }

    private void OnEncodeFailed(Exception ex, CapturedFrame frame)
    {
        _consecutiveFailures++;
        if (_consecutiveFailures == 1 && _breakerTrips == 0)
        {
            _logger?.LogWarning(ex,
                "Encode threw (codec={Codec}, {Width}x{Height})",
                _codec, frame.Width, frame.Height);
        }

        if (_breakerTrips == 0 && _consecutiveFailures < BreakerThreshold)
        {
            return; // transient
        }

        // Once a trip has happened, _breakerTrips is above zero, so every further failure lands
        // here and counts as a new trip until a success resets it.
        _breakerTrips++;

        // With MaxBreakerTrips at 6, the seventh trip gives up; that takes ten failures to trip
        // once and then six more consecutive failures.
        if (_breakerTrips > MaxBreakerTrips)
        {
            // Giveup: do NOT reset the trip counter. Dispose the encoders now
            // and stop encoding.
            Volatile.Write(ref _faulted, 1);
            try { _h264Encoder?.Dispose(); } catch { }
            _h264Encoder = null;
            try { _vp8Encoder?.Dispose(); } catch { }
            _vp8Encoder = null;
            _logger?.LogError(ex,
                "Encoder failed {Count} times in a row through {Trips} re-creates; giving up (codec={Codec}, {Width}x{Height})",
                _consecutiveFailures, MaxBreakerTrips, _codec, frame.Width, frame.Height);
            return;
        }

        // The first trip does not wait; later trips back off exponentially up
        // to BreakerMaxCooldownMs.
        var cooldownMs = _breakerTrips == 1
            ? 0
            : Math.Min(BreakerBaseCooldownMs << (_breakerTrips - 2), BreakerMaxCooldownMs);
        // A zero cooldown leaves _cooldownUntilMs at 0, which the Encode check reads as no
        // cooldown.
        _cooldownUntilMs = cooldownMs == 0 ? 0 : _clockMs() + cooldownMs;

        _logger?.LogWarning(
            "Encoder failed {Count} times in a row; re-creating it (trip {Trip}/{Max}, next try in {Cooldown} ms)",
            _consecutiveFailures, _breakerTrips, MaxBreakerTrips, cooldownMs);

        // Dispose and re-create the failing branch's encoder so the next Encode
        // call sees a clean context. Size fields reset; the bitrate target is untouched.
        if (_codec == VideoCodecsEnum.H264 && _h264Encoder != null)
        {
            RecreateH264();
        }
        else if (_vp8Encoder != null)
        {
            try { _vp8Encoder.Dispose(); } catch { }
            _vp8Encoder = new VpxVideoEncoder { TargetKbps = (uint)Math.Max(0, _maxBitrateBps / 1000) };
            _vp8OpenWidth = 0;
            _vp8OpenHeight = 0;
        }

        BreakerRecreates++;
    }

    private void RecreateH264()
    {
        try { _h264Encoder?.Dispose(); } catch { }
        _h264Encoder = null;
        _openWidth = 0;
        _openHeight = 0;
        try
        {
            _h264Encoder = CreateH264Backend();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Re-creating the H.264 encoder failed; giving up");
            Volatile.Write(ref _faulted, 1);
        }
    }

    public void ForceKeyFrame()
    {
        // Only raises the flag; the next Encode consumes it.
        System.Threading.Interlocked.Exchange(ref _forceKeyFrame, 1);
    }

    /// <summary>
    /// Applies new fps / dimension / bitrate settings under the encoder gate,
    /// re-creating the H.264 encoder if one is live. Returns <c>false</c> if that
    /// left the encoder faulted or threw, so the caller can fall back to a full
    /// recreate.
    /// </summary>
    public bool TryReconfigure(int fps, int maxDimension, int maxBitrateBps)
    {
        lock (_gate)
        {
            _targetFps = Math.Max(1, fps);
            // Same numeric floors as the constructor.
            _maxDimension = Math.Max(64, maxDimension);
            // The requested cap is stored as given, including <= 0 ("no cap").
            // EncodeLocked clamps it to the ceiling.
            _requestedMaxDimension = maxDimension;
            _maxBitrateBps = Math.Max(500_000, maxBitrateBps);

            // A drop streak built against the previous cap does not carry over.
            _consecutiveStaleDrops = 0;
            _staleRuleStoodDown = false;

            try
            {
                // A null H.264 encoder, whether from VP8 mode or a failed construction, is not
                // re-created here, so reconfigure never turns H.264 on later.
                if (_h264Encoder != null)
                {
                    RecreateH264();
                    if (_faulted == 1)
                    {
                        return false;
                    }
                }
                if (_vp8Encoder != null)
                {
                    _vp8Encoder.TargetKbps = (uint)Math.Max(0, _maxBitrateBps / 1000);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "AgentVideoEncoder.TryReconfigure failed; recommend recreate.");
                return false;
            }
        }
    }

    // Exposed for tests and diagnostics.
    public long StaleFramesDropped { get; private set; }
    public int SizeReopens { get; private set; }
    public int BreakerRecreates { get; private set; }

    /// <summary>How many non-empty frames the encoder has emitted.</summary>
    public long CurrentFrameId => Interlocked.Read(ref _frameId);

    public bool IsFaulted => Volatile.Read(ref _faulted) == 1;

    /// <summary>
    /// True exactly once per faulted encoder, so the failure is reported once.
    /// </summary>
    public bool TryClaimFaultReport() =>
        IsFaulted && Interlocked.Exchange(ref _faultReported, 1) == 0;

    public string CodecName => _h264Built ? "H264" : "VP8";

    public int TargetFps => _targetFps;

    public void Dispose()
    {
        // Under the same gate as Encode/TryReconfigure: context frees are not
        // safe against an in-flight Encode.
        lock (_gate)
        {
            try { _h264Encoder?.Dispose(); } catch { }
            _h264Encoder = null;
            try { _vp8Encoder?.Dispose(); } catch { }
            _vp8Encoder = null;
        }

    }

    /// <summary>
    /// Initialises SIPSorceryMedia.FFmpeg's native binaries. Runs at most once
    /// per process; later calls return immediately and leave the recorded
    /// availability as it is.
    /// </summary>
    private static void EnsureFFmpegInitialised(ILogger? logger)
    {
        // Only the first caller's logger is used. s_ffmpegAvailable is written after the flag, so
        // a concurrent caller may briefly read false.
        if (Interlocked.CompareExchange(ref s_ffmpegInitialised, 1, 0) != 0) return;

        try
        {
            FFmpegInit.Initialise(FfmpegLogLevelEnum.AV_LOG_ERROR, AppContext.BaseDirectory, logger);
            s_ffmpegAvailable = true;
            if (logger != null)
            {
                logger.LogInformation("FFmpeg initialised (helper process) from {Path}", AppContext.BaseDirectory);
            }
        }
        catch (Exception ex)
        {
            if (logger != null)
            {
                logger.LogWarning(ex,
                    "FFmpegInit.Initialise failed inside helper; falling back to VP8 encode-only.");
            }
            s_ffmpegAvailable = false;
        }
    }

    private static VideoCodecsEnum ParseCodec(string? codec)
    {
        if (string.IsNullOrWhiteSpace(codec))
        {
            return VideoCodecsEnum.VP8;
        }

        // The match ignores case and surrounding whitespace; any unrecognised name, like an empty
        // one, selects VP8.
        var trimmed = codec.Trim().ToUpperInvariant();
        if (trimmed == "H264" || trimmed == "H.264" || trimmed == "AVC")
        {
            return VideoCodecsEnum.H264;
        }
        return VideoCodecsEnum.VP8;
    }

    internal const int MaxConsecutiveStaleDrops = 30;

    /// <summary>
    /// True when any NAL unit directly following a start code (two or more zero
    /// bytes then 0x01) in the access unit is an IDR slice (NAL type 5).
    /// </summary>
    private static bool H264AccessUnitContainsIdr(byte[] accessUnit)
    {
        // Shorter than four bytes is treated as holding no IDR.
        if (accessUnit == null || accessUnit.Length < 4)
        {
            return false;
        }

        int zeros = 0;
        for (int i = 0; i < accessUnit.Length; i++)
        {
            var b = accessUnit[i];
            if (b == 0)
            {
                zeros++;
                continue;
            }

            // Needing i + 1 in range means a start code in the final byte is ignored; a longer
            // zero run before the 0x01 still counts as a start code.
            if (b == 1 && zeros >= 2 && i + 1 < accessUnit.Length)
            {
                // The low five bits of the NAL header byte hold nal_unit_type.
                if ((accessUnit[i + 1] & 0x1F) == 5)
                {
                    return true;
                }
            }
            zeros = 0;
        }

        return false;
    }

    /// <summary>
    /// VP8 keys off the uncompressed frame header: bit 0 of the first byte is
    /// 0 for a key frame, 1 for an inter frame.
    /// </summary>
    private static bool Vp8FrameIsKeyFrame(byte[] frame) => frame != null && frame.Length > 0 && (frame[0] & 0x01) == 0;
}
