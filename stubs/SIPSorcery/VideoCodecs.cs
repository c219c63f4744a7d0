// Stand-in for SIPSorcery (the WebRTC library), written from this project's calls: the video codecs of
// SIPSorceryMedia.FFmpeg and SIPSorceryMedia.Encoders. The real work is done by the `ffmpeg` tool (Debian's ffmpeg
// package): one long-running process per direction, raw pictures in and H.264/VP8 out (FLV/IVF framing), or
// H.264/VP8 in and BMP pictures out.
using System.Collections.Concurrent;
using System.Diagnostics;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg
{
    public enum FfmpegLogLevelEnum
    {
        AV_LOG_QUIET = -8, AV_LOG_PANIC = 0, AV_LOG_FATAL = 8, AV_LOG_ERROR = 16, AV_LOG_WARNING = 24,
        AV_LOG_INFO = 32, AV_LOG_VERBOSE = 40, AV_LOG_DEBUG = 48, AV_LOG_TRACE = 56,
    }

    /// <summary>Checks once that the ffmpeg tool that does the coding runs; throws when it does not.</summary>
    public static class FFmpegInit
    {
        internal static string LogLevel { get; private set; } = "error";

        /// <param name="libPath">Where the native libraries live; the tool is found on PATH, so it is not used.</param>
        public static void Initialise(FfmpegLogLevelEnum? logLevel = null, string? libPath = null, ILogger? logger = null)
        {
            if (logLevel is { } level) LogLevel = level.ToString()[7..].ToLowerInvariant();
            using var probe = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -version")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })
                ?? throw new InvalidOperationException("ffmpeg could not be started.");
            var version = probe.StandardOutput.ReadLine();
            if (!probe.WaitForExit(10_000) || probe.ExitCode != 0)
            {
                throw new InvalidOperationException("ffmpeg did not answer -version.");
            }
            logger?.LogInformation("FFmpeg ready: {Version}", version);
        }
    }

    /// <summary>H.264 (libx264) and VP8 encode, H.264 and VP8 decode.</summary>
    public class FFmpegVideoEncoder : Encoders.FfmpegVideoCodec
    {
        public FFmpegVideoEncoder(Dictionary<string, string>? encoderOptions = null, AVHWDeviceType hwDeviceType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
        {
            // Hardware devices are not used: the process codes in software.
            foreach (var (key, value) in encoderOptions ?? new()) EncoderOptions.AddRange(["-" + key, value]);
        }
    }
}

namespace SIPSorceryMedia.Encoders
{
    /// <summary>VP8 encode (libvpx) and decode.</summary>
    public class VpxVideoEncoder : FfmpegVideoCodec
    {
        public uint TargetKbps
        {
            get => (uint)(AvgBitrate / 1000 ?? 0);
            set => SetBitrate(value == 0 ? null : value * 1000L, null, null, null);
        }
    }

    /// <summary>The process-backed codec behind both encoder classes.</summary>
    public abstract class FfmpegVideoCodec : IVideoEncoder
    {
        private static readonly byte[] AccessUnitDelimiter = [0, 0, 0, 1, 9, 0xF0];

        // The encoding process, which also converts the pixels; the Windows agent's backend reaches it by this name.
        private protected CodecProcess? _encoderPixelConverter;
        private CodecProcess? _decoder;
        private (int W, int H, VideoPixelFormatsEnum Pixels, VideoCodecsEnum Codec) _encodeShape;
        private VideoCodecsEnum _decodeCodec;
        private long _decodedFrames;
        private byte[]? _decodeSps;
        private bool _restartEncoder;
        private bool _disposed;

        protected List<string> EncoderOptions { get; } = new();
        protected long? AvgBitrate { get; private set; }
        private long? _minBitrate, _maxBitrate;

        public void SetBitrate(long? avgBitrate, long? toleranceBitrate, long? minBitrate, long? maxBitrate)
        {
            lock (this)
            {
                _restartEncoder |= avgBitrate != AvgBitrate || maxBitrate != _maxBitrate;
                (AvgBitrate, _minBitrate, _maxBitrate) = (avgBitrate, minBitrate, maxBitrate);
            }
        }

        /// <summary>The next picture starts a fresh encoder run, whose first frame is a keyframe.</summary>
        public void ForceKeyFrame()
        {
            lock (this) _restartEncoder = true;
        }

        public byte[]? EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
        {
            lock (this)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var shape = (width, height, pixelFormat, codec);
                if (_encoderPixelConverter is null || _restartEncoder || shape != _encodeShape || _encoderPixelConverter.HasExited)
                {
                    _encoderPixelConverter?.Dispose();
                    _encoderPixelConverter = new CodecProcess(EncodeArgs(width, height, pixelFormat, codec),
                        codec == VideoCodecsEnum.H264 ? CodecProcess.ReadFlvH264 : CodecProcess.ReadIvf);
                    _encodeShape = shape;
                    _restartEncoder = false;
                }
                _encoderPixelConverter.Write(sample);
                return _encoderPixelConverter.Take(TimeSpan.FromSeconds(_encoderPixelConverter.Outputs == 0 ? 5 : 1));
            }
        }

        /// <summary>Feeds one frame and returns the pictures the decoder has ready (a frame whose picture needs more
        /// input comes back from a later call).</summary>
        public IEnumerable<VideoSample>? DecodeVideo(byte[] encodedSample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
        {
            if (pixelFormat != VideoPixelFormatsEnum.Bgra) throw new NotSupportedException("Only BGRA output is produced.");
            lock (this)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // A new H.264 sequence header (the sender changed the picture size) starts a fresh process: ffmpeg
                // would scale every later picture to the first one's size.
                var sps = codec == VideoCodecsEnum.H264 ? SequenceParameterSet(encodedSample) : null;
                bool newSequence = sps is not null && _decodeSps is not null && !sps.AsSpan().SequenceEqual(_decodeSps);
                if (sps is not null) _decodeSps = sps;
                if (_decoder is null || _decodeCodec != codec || _decoder.HasExited || newSequence)
                {
                    _decoder?.Dispose();
                    _decoder = new CodecProcess(DecodeArgs(codec), CodecProcess.ReadBmp);
                    _decodeCodec = codec;
                    _decodedFrames = 0;
                    if (codec == VideoCodecsEnum.VP8) _decoder.Write(IvfHeader(encodedSample));
                }
                if (codec == VideoCodecsEnum.VP8)
                {
                    // Each frame gets the next timestamp: frames with equal timestamps would be dropped as duplicates.
                    _decoder.Write([.. BitConverter.GetBytes(encodedSample.Length), .. BitConverter.GetBytes(_decodedFrames++), .. encodedSample]);
                }
                else
                {
                    // A trailing delimiter tells ffmpeg's parser the access unit is complete, so it is decoded now.
                    bool leadingAud = encodedSample.AsSpan().StartsWith(AccessUnitDelimiter.AsSpan(0, 5));
                    _decoder.Write([.. encodedSample.AsSpan(leadingAud ? 6 : 0), .. AccessUnitDelimiter]);
                }
                var pictures = new List<VideoSample>();
                var first = _decoder.Take(TimeSpan.FromMilliseconds(_decoder.Outputs == 0 ? 500 : 150));
                for (var bmp = first; bmp is not null; bmp = _decoder.Take(TimeSpan.Zero)) pictures.Add(CodecProcess.BmpToBgra(bmp));
                return pictures;
            }
        }

        private List<string> EncodeArgs(int width, int height, VideoPixelFormatsEnum pixels, VideoCodecsEnum codec)
        {
            var args = new List<string>
            {
                "-hide_banner", "-loglevel", FFmpeg.FFmpegInit.LogLevel, "-f", "rawvideo",
                "-pix_fmt", pixels switch
                {
                    VideoPixelFormatsEnum.Bgra => "bgra", VideoPixelFormatsEnum.Rgba => "rgba", VideoPixelFormatsEnum.Rgb => "rgb24",
                    VideoPixelFormatsEnum.Bgr => "bgr24", VideoPixelFormatsEnum.I420 => "yuv420p", _ => "nv12",
                },
                "-s", $"{width}x{height}", "-r", "30", "-i", "pipe:0", "-pix_fmt", "yuv420p", "-g", "3000",
            };
            if (AvgBitrate is { } avg) args.AddRange(["-b:v", avg.ToString()]);
            if (_maxBitrate is { } max) args.AddRange(["-maxrate", max.ToString(), "-bufsize", max.ToString()]);
            if (_minBitrate is { } min && codec == VideoCodecsEnum.VP8) args.AddRange(["-minrate", min.ToString()]);
            args.AddRange(codec switch
            {
                VideoCodecsEnum.H264 => ["-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency", "-profile:v", "baseline", .. EncoderOptions, "-f", "flv"],
                VideoCodecsEnum.VP8 => ["-c:v", "libvpx", "-deadline", "realtime", "-cpu-used", "8", "-lag-in-frames", "0", "-auto-alt-ref", "0", "-f", "ivf"],
                _ => throw new NotSupportedException($"Video codec {codec} is not supported."),
            });
            args.AddRange(["-flush_packets", "1", "pipe:1"]);
            return args;
        }

        private static List<string> DecodeArgs(VideoCodecsEnum codec) =>
        [
            "-hide_banner", "-loglevel", FFmpeg.FFmpegInit.LogLevel, "-flags", "low_delay", "-probesize", "32", "-analyzeduration", "0",
            "-f", codec switch { VideoCodecsEnum.H264 => "h264", VideoCodecsEnum.VP8 => "ivf", _ => throw new NotSupportedException($"Video codec {codec} is not supported.") },
            "-i", "pipe:0", "-pix_fmt", "bgra", "-f", "image2pipe", "-vcodec", "bmp", "-flush_packets", "1", "pipe:1",
        ];

        /// <summary>The sequence parameter set NAL unit of an Annex B access unit, or null when it has none.</summary>
        private static byte[]? SequenceParameterSet(byte[] unit)
        {
            for (int i = 0; i + 3 < unit.Length; i++)
            {
                if (unit[i] != 0 || unit[i + 1] != 0 || unit[i + 2] != 1 || (unit[i + 3] & 0x1F) != 7) continue;
                int end = unit.AsSpan(i + 3).IndexOf([(byte)0, (byte)0, (byte)1]);
                return unit[(i + 3)..(end < 0 ? unit.Length : i + 3 + end)];
            }
            return null;
        }

        /// <summary>The IVF file header; the picture size comes from the first frame when it is a keyframe.</summary>
        private static byte[] IvfHeader(byte[] frame)
        {
            bool key = frame.Length > 9 && (frame[0] & 1) == 0 && frame[3] == 0x9d && frame[4] == 0x01 && frame[5] == 0x2a;
            ushort w = key ? (ushort)((frame[6] | frame[7] << 8) & 0x3fff) : (ushort)0;
            ushort h = key ? (ushort)((frame[8] | frame[9] << 8) & 0x3fff) : (ushort)0;
            return [(byte)'D', (byte)'K', (byte)'I', (byte)'F', 0, 0, 32, 0, (byte)'V', (byte)'P', (byte)'8', (byte)'0',
                .. BitConverter.GetBytes(w), .. BitConverter.GetBytes(h), .. BitConverter.GetBytes(30), .. BitConverter.GetBytes(1), .. new byte[8]];
        }

        public void Dispose()
        {
            lock (this)
            {
                _disposed = true;
                _encoderPixelConverter?.Dispose();
                _decoder?.Dispose();
                _encoderPixelConverter = null;
                _decoder = null;
            }
        }
    }

    /// <summary>One ffmpeg process: bytes written to stdin, units parsed off stdout by a reader thread.</summary>
    internal sealed class CodecProcess : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<byte[]> _units = new(64);
        private int _outputs;

        public CodecProcess(List<string> args, Func<Stream, IEnumerable<byte[]>> reader)
        {
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            args.ForEach(psi.ArgumentList.Add);
            _process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg could not be started.");
            _process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data)) SIPSorcery.LogFactory.CreateLogger("SIPSorceryMedia.FFmpeg").LogWarning("ffmpeg: {Line}", e.Data);
            };
            _process.BeginErrorReadLine();
            new Thread(() =>
            {
                try
                {
                    foreach (var unit in reader(_process.StandardOutput.BaseStream)) _units.Add(unit);
                }
                catch
                {
                }
                _units.CompleteAdding();
            }) { IsBackground = true, Name = "ffmpeg-reader" }.Start();
        }

        public bool HasExited => _process.HasExited;
        public int Outputs => _outputs;

        public void Write(byte[] data)
        {
            _process.StandardInput.BaseStream.Write(data);
            _process.StandardInput.BaseStream.Flush();
        }

        public byte[]? Take(TimeSpan wait)
        {
            if (!_units.TryTake(out var unit, wait)) return null;
            Interlocked.Increment(ref _outputs);
            return unit;
        }

        public void Dispose()
        {
            try { _process.StandardInput.Close(); } catch { }
            try { if (!_process.WaitForExit(500)) _process.Kill(); } catch { }
            _process.Dispose();
        }

        private static bool Fill(Stream s, byte[] buffer, int offset = 0)
        {
            try
            {
                s.ReadExactly(buffer, offset, buffer.Length - offset);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        private static int U24(byte[] b, int o) => b[o] << 16 | b[o + 1] << 8 | b[o + 2];

        /// <summary>FLV tags to Annex B access units; keyframes get the SPS/PPS of the sequence header in front.</summary>
        public static IEnumerable<byte[]> ReadFlvH264(Stream s)
        {
            var header = new byte[13];
            if (!Fill(s, header)) yield break;
            byte[] parameterSets = [];
            int lengthSize = 4;
            var tag = new byte[11];
            while (Fill(s, tag))
            {
                var data = new byte[U24(tag, 1) + 4];
                if (!Fill(s, data)) yield break;
                if (tag[0] != 9 || data.Length < 9 || (data[0] & 0x0f) != 7) continue;
                if (data[1] == 0)
                {
                    // AVCDecoderConfigurationRecord: lengthSizeMinusOne, then the SPS and PPS lists.
                    lengthSize = (data[9] & 3) + 1;
                    var sets = new List<byte>();
                    int p = 10;
                    for (int list = 0; list < 2; list++)
                    {
                        int count = list == 0 ? data[p++] & 0x1f : data[p++];
                        for (int i = 0; i < count; i++, p += 2 + (data[p] << 8 | data[p + 1]))
                            sets.AddRange([0, 0, 0, 1, .. data.AsSpan(p + 2, data[p] << 8 | data[p + 1])]);
                    }
                    parameterSets = sets.ToArray();
                }
                else if (data[1] == 1)
                {
                    var unit = new List<byte>(data.Length + parameterSets.Length);
                    if (data[0] >> 4 == 1) unit.AddRange(parameterSets);
                    for (int p = 5; p + lengthSize <= data.Length - 4;)
                    {
                        int n = 0;
                        for (int i = 0; i < lengthSize; i++) n = n << 8 | data[p + i];
                        p += lengthSize;
                        unit.AddRange([0, 0, 0, 1, .. data.AsSpan(p, n)]);
                        p += n;
                    }
                    yield return unit.ToArray();
                }
            }
        }

        /// <summary>IVF frames: a 32-byte file header, then [size:4 LE][pts:8][frame].</summary>
        public static IEnumerable<byte[]> ReadIvf(Stream s)
        {
            var header = new byte[32];
            if (!Fill(s, header)) yield break;
            var frameHeader = new byte[12];
            while (Fill(s, frameHeader))
            {
                var frame = new byte[BitConverter.ToInt32(frameHeader, 0)];
                if (!Fill(s, frame)) yield break;
                yield return frame;
            }
        }

        /// <summary>Whole BMP files, one per picture.</summary>
        public static IEnumerable<byte[]> ReadBmp(Stream s)
        {
            var start = new byte[6];
            while (Fill(s, start))
            {
                var file = new byte[BitConverter.ToInt32(start, 2)];
                start.CopyTo(file, 0);
                if (!Fill(s, file, 6)) yield break;
                yield return file;
            }
        }

        /// <summary>A 32-bit (bgra) BMP to tightly packed top-down BGRA.</summary>
        public static VideoSample BmpToBgra(byte[] bmp)
        {
            int offset = BitConverter.ToInt32(bmp, 10), width = BitConverter.ToInt32(bmp, 18), height = BitConverter.ToInt32(bmp, 22);
            int rows = Math.Abs(height);
            var bgra = new byte[width * rows * 4];
            for (int y = 0; y < rows; y++)
            {
                // Rows are stored bottom-up unless the height is negative.
                Buffer.BlockCopy(bmp, offset + (height > 0 ? rows - 1 - y : y) * width * 4, bgra, y * width * 4, width * 4);
            }
            return new VideoSample { Width = (uint)width, Height = (uint)rows, Sample = bgra };
        }
    }
}
