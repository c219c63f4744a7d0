using System.Diagnostics;
using SIPSorceryMedia.Abstractions;

namespace ScryClient.Tests;

public class FfmpegProcessDecoderTests
{
    /// <summary>Ten H.264 frames as one Annex B stream, encoded without B-frames as a host streams them.</summary>
    private static byte[] EncodeTestClip(int width, int height)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate=5",
                     "-frames:v", "10", "-c:v", "libx264", "-tune", "zerolatency", "-pix_fmt", "yuv420p", "-f", "h264", "pipe:1" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        return output.ToArray();
    }

    [Fact]
    public async Task DecodesHostVideoToBgraFrames()
    {
        var clip = EncodeTestClip(64, 48);
        Assert.NotEmpty(clip);
        var frame = new TaskCompletionSource<(byte[] Bgra, int Width, int Height)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var decoder = FfmpegProcessDecoder.TryStart(VideoCodecsEnum.H264, FfmpegProcessDecoder.ResolveFfmpegPath(),
            (bgra, w, h) => frame.TrySetResult((bgra, w, h)));
        Assert.NotNull(decoder);
        decoder!.Submit(clip);
        var (pixels, width, height) = await frame.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal((64, 48), (width, height));
        Assert.Equal(64 * 48 * 4, pixels.Length);
    }
}
