// Stand-in for SIPSorcery (the WebRTC library), written from this project's calls: the media abstractions
// (SIPSorceryMedia.Abstractions), the Opus audio encoder (SIPSorcery.Media, over Concentus) and the log hook.
using Concentus;
using Concentus.Enums;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { VP8 = 96, VP9 = 97, H264 = 100, H265 = 102, JPEG = 26, Unknown = 0 }

    public enum AudioCodecsEnum { PCMU = 0, PCMA = 8, G722 = 9, OPUS = 111, L16 = 118, Unknown = 255 }

    public enum VideoPixelFormatsEnum { Rgb = 0, Bgr = 1, Bgra = 2, Rgba = 3, I420 = 4, NV12 = 5 }

    public class VideoFormat
    {
        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string? parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters;
            FormatName = codec.ToString();
        }

        public VideoCodecsEnum Codec { get; }
        public int FormatID { get; }
        public string FormatName { get; init; }
        public int ClockRate { get; }
        public string? Parameters { get; }

        internal static VideoCodecsEnum CodecOf(string name) =>
            Enum.TryParse<VideoCodecsEnum>(name, true, out var codec) ? codec : VideoCodecsEnum.Unknown;
    }

    public class AudioFormat
    {
        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int rtpClockRate, int channelCount, string? parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            RtpClockRate = rtpClockRate;
            ChannelCount = channelCount;
            Parameters = parameters;
            FormatName = codec == AudioCodecsEnum.OPUS ? "opus" : codec.ToString();
        }

        public AudioCodecsEnum Codec { get; }
        public int FormatID { get; }
        public string FormatName { get; init; }
        public int ClockRate { get; }
        public int RtpClockRate { get; }
        public int ChannelCount { get; }
        public string? Parameters { get; }

        internal static AudioCodecsEnum CodecOf(string name) =>
            Enum.TryParse<AudioCodecsEnum>(name, true, out var codec) ? codec : AudioCodecsEnum.Unknown;
    }

    /// <summary>One decoded picture.</summary>
    public struct VideoSample
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public byte[] Sample { get; set; }
    }

    /// <summary>An encoded audio frame received on an audio stream.</summary>
    public class EncodedAudioFrame
    {
        public EncodedAudioFrame(int index, AudioFormat audioFormat, byte[] encodedAudio)
        {
            Index = index;
            AudioFormat = audioFormat;
            EncodedAudio = encodedAudio;
        }

        public int Index { get; }
        public AudioFormat AudioFormat { get; }
        public byte[] EncodedAudio { get; }
    }

    public interface IVideoEncoder : IDisposable
    {
        byte[]? EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec);
        IEnumerable<VideoSample>? DecodeVideo(byte[] encodedSample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec);
        void ForceKeyFrame();
    }
}

namespace SIPSorcery
{
    /// <summary>Where the library's own log lines go; <see cref="NullLoggerFactory"/> until <see cref="Set"/> is called.</summary>
    public static class LogFactory
    {
        private static volatile ILoggerFactory s_factory = NullLoggerFactory.Instance;

        public static void Set(ILoggerFactory? factory) => s_factory = factory ?? NullLoggerFactory.Instance;

        public static ILogger CreateLogger(string categoryName) => s_factory.CreateLogger(categoryName);
    }
}

namespace SIPSorcery.Media
{
    /// <summary>Audio codec set of the peer connection. Only Opus is carried (Concentus, 48 kHz).</summary>
    public class AudioEncoder : IDisposable
    {
        private const int MaxFrameSamplesPerChannel = 5760; // 120 ms at 48 kHz, Opus's longest frame
        private readonly object _gate = new();
        private IOpusEncoder? _encoder;
        private IOpusDecoder? _decoder;
        private int _encoderChannels;
        private int _decoderChannels;

        public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
        {
            if (includeOpus)
            {
                SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.OPUS, 111, 48000, 48000, 2, "minptime=10;useinbandfec=1"));
            }
        }

        public List<AudioFormat> SupportedFormats { get; } = new();

        /// <summary>Encodes one interleaved 16-bit frame; its length per channel must be a valid Opus frame size.</summary>
        public byte[] EncodeAudio(short[] pcm, AudioFormat format)
        {
            RequireOpus(format);
            lock (_gate)
            {
                int channels = Math.Max(1, format.ChannelCount);
                if (_encoder is null || _encoderChannels != channels)
                {
                    _encoder = OpusCodecFactory.CreateEncoder(48000, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
                    _encoderChannels = channels;
                }
                var output = new byte[4000];
                int length = _encoder.Encode(pcm, pcm.Length / channels, output, output.Length);
                return output.AsSpan(0, length).ToArray();
            }
        }

        public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
        {
            RequireOpus(format);
            lock (_gate)
            {
                int channels = Math.Max(1, format.ChannelCount);
                if (_decoder is null || _decoderChannels != channels)
                {
                    _decoder = OpusCodecFactory.CreateDecoder(48000, channels);
                    _decoderChannels = channels;
                }
                var pcm = new short[MaxFrameSamplesPerChannel * channels];
                int samples = _decoder.Decode(encodedSample, pcm, MaxFrameSamplesPerChannel, false);
                return pcm.AsSpan(0, samples * channels).ToArray();
            }
        }

        private static void RequireOpus(AudioFormat format)
        {
            if (format.Codec != AudioCodecsEnum.OPUS && !string.Equals(format.FormatName, "opus", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Audio codec {format.FormatName} is not supported; only Opus is.");
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                (_encoder as IDisposable)?.Dispose();
                (_decoder as IDisposable)?.Dispose();
                _encoder = null;
                _decoder = null;
            }
        }
    }
}
