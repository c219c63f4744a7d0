/*
 * Plain data types for screen capture: a frame with size, codec, payload bytes and timing; a
 * snapshot of capture health counters; and the captured rectangle.
 */
using System;

namespace Scry.Core.Platform;

public sealed class CapturedFrame
{
    public CaptureFrameKind Kind { get; init; }
    public VideoCodec Codec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Payload is non-null unless an initializer sets it to null.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();
    public bool IsKeyframe { get; init; }
    public long TimestampTicks { get; init; }
    public uint Duration90k { get; init; }
}

public readonly record struct CaptureStats(
    string Backend,
    long FramesCaptured,
    long Failures,
    long ConsecutiveFailures,
    long StallCount,
    long SecondsSinceLastFrame,
    int? DisplayId);

public readonly record struct CaptureGeometry(int X, int Y, int Width, int Height);
