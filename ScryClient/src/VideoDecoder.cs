using Microsoft.Extensions.Logging;
using ScryLinuxHost.Services;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using SIPSorceryMedia.FFmpeg;
using System;
using System.Collections.Generic;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Scry.Client;

/// <summary>
/// Decodes an inbound compressed video frame back to raw BGRA pixels, choosing
/// the right decoder purely from the codec the peer negotiated for this session:
/// VP8 via VpxVideoEncoder.DecodeVideo, H264 via
/// FFmpegVideoEncoder.DecodeVideo. Both stateful decoders are created lazily
/// and disposed on Dispose.
/// </summary>
public sealed class VideoDecoder : IDisposable
{
    private VpxVideoEncoder? _vpxDecoder;
    private FFmpegVideoEncoder? _h264Decoder;
    private bool _h264InitFailed;
    private bool _vpxInitFailed;

    /// <summary>
    /// Last-resort decoder, used only when the linked in-process pipeline
    /// itself breaks. The process is started on the first frame and then fed
    /// the rest of the session's frames.
    /// </summary>
    private FfmpegProcessDecoder? _processDecoder;
    private VideoCodecsEnum _processCodec;
    private bool _processStartFailed;
    public Action<byte[], int, int>? FrameDecoded;

    /// <summary>
    /// Backstop for "the process keeps dying": after this many starts, the
    /// process leg gives up for the session rather than looping.
    /// </summary>
    private const int MaxProcessStarts = 3;
    private int _processStarts;

    /// <summary>
    /// Decodes one frame to its pixels. Prefers the linked in-process pipeline,
    /// falling back to the ffmpeg process leg only when that itself breaks
    /// (<see cref="DecodeVp8"/>/<see cref="DecodeH264"/>); frames decoded by the
    /// process come back through <see cref="FrameDecoded"/>.
    /// </summary>
    public IEnumerable<VideoSample>? Decode(byte[] frame, VideoCodecsEnum codec) =>
        codec switch {
            VideoCodecsEnum.VP8 => DecodeVp8(frame),
            VideoCodecsEnum.H264 => DecodeH264(frame),
            _ => null,
        };

    /// <summary>
    /// The ffmpeg-process decode leg: start the process on the first frame,
    /// then forward every frame to it. The caller gets null regardless — the
    /// real result comes back through <see cref="FrameDecoded"/> once the child
    /// process produces it.
    /// </summary>
    private IEnumerable<VideoSample>? DecodeViaProcess(byte[] frame, VideoCodecsEnum codec) {
        var decoder = _processDecoder;
        // A codec change also forces a restart, because the running process was started for a
        // single codec.
        if (decoder is not null && (_processCodec != codec || decoder.IsFaulted)) {
            decoder.Dispose();
            decoder = null;
            // A faulted (or codec-switched) decoder is abandoned entirely and a
            // later frame gets a fresh one, bounded by MaxProcessStarts.
            _processDecoder = null;
        }
        if (decoder is null) {
            if (_processStartFailed) {
                return null;
            }
            // The counter covers every start, including restarts after a fault or a codec switch,
            // so a fourth attempt in one session is refused.
            if (++_processStarts > MaxProcessStarts) {
                _processStartFailed = true;
                DiagnosticLogBuffer.Shared.Add("error", "capture",
                    "VideoDecoder: the ffmpeg process kept exiting; giving up on it for this session.");
                return null;
            }
            decoder = FfmpegProcessDecoder.TryStart(codec, FfmpegProcessDecoder.ResolveFfmpegPath(), (bgra, width, height) => {
                FrameDecoded?.Invoke(bgra, width, height);
            });
            if (decoder is null) {
                _processStartFailed = true;
                return null;
            }
            _processDecoder = decoder;
            _processCodec = codec;
        }
        // The frame is still submitted even when the process was just started, so the first frame
        // that reaches this leg is not dropped.
        decoder.Submit(frame);
        return null;
    }

    /// <summary>
    /// Stops and disposes the ffmpeg-process decoder without touching either
    /// codec's in-process decoder. An in-process decode result always wins.
    /// </summary>
    private void RetireProcessDecoder() {
        var decoder = _processDecoder;
        if (decoder is null) {
            return;
        }
        _processDecoder = null;
        try { decoder.Dispose(); } catch { }
    }

    private IEnumerable<VideoSample>? DecodeVp8(byte[] frame) {
        if (_vpxInitFailed) {
            return DecodeViaProcess(frame, VideoCodecsEnum.VP8);
        }

        try {
            _vpxDecoder ??= new VpxVideoEncoder();
            var decoded = _vpxDecoder.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8)?.ToList();
            // A successful in-process decode means the process leg is no longer needed, so any
            // running process is stopped here.
            RetireProcessDecoder();
            return decoded;
        }
        catch (Exception ex) {
            // The failure is treated as permanent: every later VP8 frame goes straight to the
            // process leg and the in-process decoder is not retried.
            _vpxInitFailed = true;
            _vpxDecoder = null;
            DiagnosticLogBuffer.Shared.Add("warn", "capture", "VideoDecoder: in-process VP8 decode unavailable; using the ffmpeg process instead.", ex);
            return DecodeViaProcess(frame, VideoCodecsEnum.VP8);
        }
    }

    /// <summary>
    /// Linked in-process H264 decode, with the ffmpeg process taking over only
    /// if the in-process decoder cannot be created.
    /// </summary>
    private IEnumerable<VideoSample>? DecodeH264(byte[] frame) {
        if (_h264Decoder is null) {
            if (_h264InitFailed) {
                return DecodeViaProcess(frame, VideoCodecsEnum.H264);
            }
            try {
                FFmpegLibInitializer.EnsureInitialized();
                // AV_HWDEVICE_TYPE_NONE: pure software path.
                _h264Decoder = new FFmpegVideoEncoder(null, AVHWDeviceType.AV_HWDEVICE_TYPE_NONE);
            }
            catch (Exception ex) {
                _h264InitFailed = true;
                DiagnosticLogBuffer.Shared.Add("warn", "capture", "VideoDecoder: in-process H264 decode unavailable; using the ffmpeg process instead.", ex);
                return DecodeViaProcess(frame, VideoCodecsEnum.H264);
            }
        }

        // Unlike VP8, errors thrown here are not caught; only failure to create the decoder moves
        // H264 over to the process leg.
        var decoded = _h264Decoder.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.H264);
        RetireProcessDecoder();
        if (decoded is null) {
            return null;
        }
        return NormalizeToBgra32(decoded);
    }

    /// <summary>
    /// Passes BGRA samples through, converts RGB24 samples to BGRA, and skips
    /// samples of any other size.
    /// </summary>
    public static IEnumerable<VideoSample> NormalizeToBgra32(IEnumerable<VideoSample> samples) {
        foreach (var sample in samples) {
            int w = (int)sample.Width;
            int h = (int)sample.Height;
            var data = sample.Sample;
            // Samples with unusable dimensions or no data pass through untouched, because no
            // expected size can be computed for them.
            if (w <= 0 || h <= 0 || data is null) {
                yield return sample;
                continue;
            }
            // Using checked means oversized dimensions throw an OverflowException instead of
            // wrapping to a small size that might match by accident. For example, 1920x1080
            // expects 8294400 BGRA bytes or 6220800 RGB bytes.
            int bgraSize = checked(w * h * 4);
            int rgbSize = checked(w * h * 3);
            // The BGRA size is tested first, so a sample whose length fits both layouts is never
            // converted.
            if (data.Length == bgraSize) {
                yield return sample;
                continue;
            }
            if (data.Length == rgbSize) {
                var bgra = Rgb24ToBgra32(data, w, h);
                yield return sample with { Sample = bgra };
                continue;
            }
            // Any other size would render as a garbled picture, so the frame is
            // skipped.
            DiagnosticLogBuffer.Shared.Add("warn", "capture",
                $"VideoDecoder: decoded sample wrong size: bytes={data.Length} expectedRgb={rgbSize} expectedBgra={bgraSize} dims={w}x{h}; frame skipped.");
        }
    }

    public static byte[] Rgb24ToBgra32(byte[] rgb, int width, int height) {
        var bgra = new byte[checked(width * height * 4)];
        // The source is assumed to be tightly packed with no row padding; rows are exactly width*3
        // bytes.
        int rowBytes = width * 3;
        for (int y = 0; y < height; y++) {
            int srcRow = y * rowBytes;
            int dstRow = y * width * 4;
            for (int x = 0; x < width; x++) {
                int src = srcRow + x * 3;
                int dst = dstRow + x * 4;
                // The source bytes are read in R,G,B order and written out as B,G,R. Alpha is set
                // fully opaque.
                bgra[dst] = rgb[src + 2];
                bgra[dst + 1] = rgb[src + 1];
                bgra[dst + 2] = rgb[src];
                bgra[dst + 3] = 255;
            }
        }
        return bgra;
    }

    public void Dispose() {
        try { _vpxDecoder?.Dispose(); } catch { }
        _vpxDecoder = null;
        try { _h264Decoder?.Dispose(); } catch { }
        _h264Decoder = null;
        try { _processDecoder?.Dispose(); } catch { }
        _processDecoder = null;
    }
}
