using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scry.Core.Protocol;
namespace Scry.Core.Platform
{
    public interface IScreenCaptureBackend : IAsyncDisposable
    {
        /// <summary>
        /// The int on CaptureStalled is the value the backend reports when output stalls.
        /// </summary>
        event Action<CapturedFrame>? FrameCaptured;

        /// <summary>
        /// Fired when capture output stalls.
        /// </summary>
        event Action<int>? CaptureStalled;

        CaptureFrameKind ProducesFrameKind { get; }
        string CaptureBackend { get; }
        CaptureGeometry Geometry { get; }
        VideoCodec Codec { get; }
        CaptureStats Stats { get; }

        /// <summary>
        /// Target frame rate for the capture backend.
        /// </summary>
        int TargetFps { get; set; }

        /// <summary>
        /// Upper clamp, in pixels, for the output dimensions. Null means native geometry.
        /// </summary>
        int? MaxDimension { get; set; }

        /// <summary>
        /// Optional capture rectangle. Null captures the whole selected display.
        /// </summary>
        CaptureGeometry? SelectedRegion { get; set; }

        /// <summary>
        /// Enumerates all displays currently available for capture.
        /// </summary>
        IReadOnlyList<DisplayInfoWire> EnumerateDisplays();

        /// <summary>
        /// Switches capture to the specified display. Returns false when the backend
        /// cannot honor the request.
        /// </summary>
        Task<bool> SwitchDisplayAsync(int displayId);

        /// <summary>
        /// H264 unless a codec is given.
        /// </summary>
        Task StartAsync(VideoCodec codec = VideoCodec.H264);
        Task StopAsync();
        Task ForceKeyFrameAsync();
        Task SwitchCodecAsync(VideoCodec codec);
    }
    /// <summary>
    /// Codec choice, switched at runtime with SwitchCodecAsync.
    /// </summary>
    public enum VideoCodec
    {
        H264,
        VP8,
    }
}
