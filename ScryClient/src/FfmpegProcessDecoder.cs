using System.Buffers.Binary;
using System.Diagnostics;
using ScryLinuxHost.Services;
using ScryLinuxHost.Utilities;
using SIPSorceryMedia.Abstractions;

namespace Scry.Client;

/// <summary>
/// Decodes guest video through an <c>ffmpeg</c> subprocess instead of an in-process
/// libavcodec binding.
/// </summary>
/// <remarks>
/// <para>
/// The watch path travels host to client as plain RTP, so the only sink that needs is
/// a decoded frame. The cost is one process per video track and a pipe copy, not a
/// change of wire format.
/// </para>
/// <para>
/// The trip is BMP rather than raw pixels so a mistake in the stream parser cannot be
/// mistaken for image data — the BMP magic and header are validated before a frame is
/// accepted.
/// </para>
/// </remarks>
internal sealed class FfmpegProcessDecoder : IDisposable
{
    /// <summary>
    /// File header (14 bytes) plus BITMAPINFOHEADER (40 bytes), so 54 bytes are read before the
    /// declared length can be trusted.
    /// </summary>
    private const int BmpHeaderBytes = 14 + 40;

    /// <summary>
    /// An 8K BGRA frame plus its header. Larger would be a corrupt length rather
    /// than a real frame.
    /// </summary>
    private const int MaxFrameBytes = 7680 * 4320 * 4 + BmpHeaderBytes;

    /// <summary>
    /// Frames allowed to wait for the pipe before new ones are dropped.
    /// </summary>
    private const int MaxPendingWrites = 32;

    /// <summary>
    /// Guards the shared capability cache; probing runs child processes, so two callers must not
    /// race to fill it.
    /// </summary>
    private static readonly object ProbeGate = new();

    /// <summary>
    /// Null means not yet probed; reset to null by InvalidateCapabilityCache to force a fresh
    /// probe.
    /// </summary>
    private static Dictionary<VideoCodecsEnum, bool>? _capabilities;

    private readonly Process _process;
    private readonly Stream _stdin;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Serialises writes so IVF frame headers and payloads from concurrent submits never interleave
    /// on stdin.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly Action<byte[], int, int> _onFrame;
    private readonly Task _reader;
    private readonly Task _stderr;
    /// <summary>
    /// Volatile because the reader task, write continuations and callers of IsFaulted run on
    /// different threads.
    /// </summary>
    private volatile bool _faulted;
    /// <summary>
    /// Counts frames queued or in flight on stdin; bounded by MaxPendingWrites.
    /// </summary>
    private int _pendingWrites;
    /// <summary>
    /// Set to 1 after the first backlog warning so a stalled pipe logs once, not once per dropped
    /// frame.
    /// </summary>
    private int _dropWarned;

    /// <summary>
    /// Whether the process is still decoding. False once it has exited or its output
    /// has stopped parsing — the caller then drops the sink, exactly as it does for an
    /// in-process decoder that refuses to init.
    /// </summary>
    public bool IsFaulted => _faulted || _process.HasExited;

    private readonly bool _wrapIvf;
    /// <summary>
    /// IVF frame timestamp; only SubmitAsync touches it, and only while holding _writeGate, so the
    /// increment needs no interlock.
    /// </summary>
    private uint _ivfFrameIndex;

    private FfmpegProcessDecoder(
        Process process, bool wrapIvf, Action<byte[], int, int> onFrame)
    {
        _process = process;
        _stdin = process.StandardInput.BaseStream;
        _wrapIvf = wrapIvf;
        _onFrame = onFrame;
        // Both pipes are drained from the start: an unread stdout or stderr can fill and block
        // ffmpeg, which would then stop reading stdin.
        _reader = Task.Run(() => ReadBmpStreamAsync(_cts.Token));
        _stderr = Task.Run(() => DrainStandardErrorAsync(_cts.Token));
    }

    /// <summary>
    /// The <c>ffmpeg</c> executable to drive. <c>SCRYHOST_FFMPEG_PATH</c> names the
    /// bundled copy for an installed client; otherwise PATH decides.
    /// </summary>
    /// <remarks>
    /// Resolved per call rather than cached so the override can be set or changed
    /// after the process has started.
    /// </remarks>
    internal static string ResolveFfmpegPath()
    {
        string? overridePath = Environment.GetEnvironmentVariable("SCRYHOST_FFMPEG_PATH");
        return string.IsNullOrWhiteSpace(overridePath) ? "ffmpeg" : overridePath;
    }

    /// <summary>
    /// Whether any video codec can be decoded through a subprocess on this machine.
    /// </summary>
    /// <remarks>
    /// Re-probed after <see cref="InvalidateCapabilityCache"/>, so installing
    /// <c>ffmpeg</c> while the client is running can change the answer.
    /// </remarks>
    public static bool IsAvailable => CanDecode(VideoCodecsEnum.H264)
        || CanDecode(VideoCodecsEnum.VP8);

    /// <param name="codec">The negotiated codec.</param>
    public static bool CanDecode(VideoCodecsEnum codec)
    {
        lock (ProbeGate)
        {
            // Probes at most once per cache lifetime; a failed probe caches all-false rather than
            // retrying on every call.
            _capabilities ??= ProbeCapabilities();
            // A codec missing from the table counts as not decodable.
            return _capabilities.TryGetValue(codec, out bool usable) && usable;
        }
    }

    /// <remarks>
    /// Called after a component that provides <c>ffmpeg</c> has been installed, so a
    /// probe that ran while it was missing does not stand for the rest of the process.
    /// </remarks>
    public static void InvalidateCapabilityCache()
    {
        lock (ProbeGate)
        {
            _capabilities = null;
        }
    }

    private static Dictionary<VideoCodecsEnum, bool> ProbeCapabilities()
    {
        var result = new Dictionary<VideoCodecsEnum, bool>
        {
            [VideoCodecsEnum.H264] = false,
            [VideoCodecsEnum.VP8] = false,
        };

        // Null covers a missing executable, a non-zero exit and a timeout alike; every codec then
        // stays false.
        string? decoders = RunFfmpeg("-decoders");
        if (decoders == null)
        {
            return result;
        }

        // Without the bmp encoder the pipe would carry nothing usable.
        string? encoders = RunFfmpeg("-encoders");
        // Leading space anchors on the column ffmpeg prints before each name, so the match is on a
        // listed codec name.
        if (encoders == null || encoders.IndexOf(" bmp", StringComparison.Ordinal) < 0)
        {
            return result;
        }

        result[VideoCodecsEnum.H264] = decoders.Contains(" h264", StringComparison.Ordinal);
        result[VideoCodecsEnum.VP8] = decoders.Contains(" vp8", StringComparison.Ordinal);

        DiagnosticLogBuffer.Shared.Add(
            "info",
            "capture",
            $"Video tool decode support: h264={result[VideoCodecsEnum.H264]} " +
            $"vp8={result[VideoCodecsEnum.VP8]}.");
        return result;
    }

    private static string? RunFfmpeg(string listArg)
    {
        try
        {
            using var probe = Process.Start(new ProcessStartInfo
            {
                FileName = ResolveFfmpegPath(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                // Added individually: the quoting of a space-joined string is
                // platform specific.
                ArgumentList = { "-hide_banner", "-loglevel", "error", listArg },
            });
            if (probe == null)
            {
                return null;
            }
            // Stdout is read while waiting, so a full output pipe cannot stall the
            // child and turn the wait into a timeout.
            Task<string> outputTask = probe.StandardOutput.ReadToEndAsync();
            // A hung probe is abandoned after 10 seconds instead of blocking CanDecode
            // indefinitely.
            if (!probe.WaitForExit(10_000))
            {
                try
                {
                    probe.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Already exited.
                }
                return null;
            }
            string output = outputTask.GetAwaiter().GetResult();
            return probe.ExitCode == 0 ? output : null;
        }
        catch
        {
            return null;
        }
    }

    /// <param name="codec">The negotiated codec.</param>
    /// <param name="ffmpegPath">The ffmpeg executable to run.</param>
    /// <param name="onFrame">Called with BGRA pixels, width and height per frame.</param>
    public static FfmpegProcessDecoder? TryStart(
        VideoCodecsEnum codec, string ffmpegPath, Action<byte[], int, int> onFrame)
    {
        // Only VP8 needs IVF framing; H.264 goes in as a raw Annex B stream.
        bool vp8 = codec == VideoCodecsEnum.VP8;
        if (codec != VideoCodecsEnum.H264 && !vp8)
        {
            return null;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        foreach (string arg in BuildArgs(codec))
        {
            startInfo.ArgumentList.Add(arg);
        }

        try
        {
            Process? process = Process.Start(startInfo);
            if (process == null)
            {
                return null;
            }
            var decoder = new FfmpegProcessDecoder(process, vp8, onFrame);
            if (vp8)
            {
                // The IVF demuxer needs its file header before the first frame.
                decoder.WriteIvfFileHeader();
            }
            DiagnosticLogBuffer.Shared.Add(
                "info",
                "capture",
                $"Video decoder: using the ffmpeg process for {codec}.");
            return decoder;
        }
        catch (Exception exception)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "capture",
                $"Video decoder: could not start the ffmpeg process for {codec}.",
                exception);
            return null;
        }
    }

    /// <summary>
    /// The ffmpeg arguments that decode <paramref name="codec"/> from stdin into a
    /// stream of BMP images on stdout.
    /// </summary>
    internal static IReadOnlyList<string> BuildArgs(VideoCodecsEnum codec) => new[]
    {
        "-hide_banner",
        "-loglevel", "error",
        // Frames are rendered as they arrive, so buffering between ffmpeg and the
        // decoder would show up directly as extra watch-window latency.
        "-flags", "low_delay",
        "-probesize", "32",
        "-analyzeduration", "0",
        "-f", codec == VideoCodecsEnum.VP8 ? "ivf" : "h264",
        "-i", "pipe:0",
        "-pix_fmt", "bgra",
        // One image every frame.
        "-f", "image2pipe",
        "-vcodec", "bmp",
        "pipe:1",
    };

    /// <param name="frame">An Annex B access unit (H.264) or an IVF frame payload (VP8).</param>
    public void Submit(byte[] frame)
    {
        // Empty frames are dropped: an IVF frame header declaring zero bytes adds nothing for the
        // demuxer.
        if (frame.Length == 0 || IsFaulted)
        {
            return;
        }

        // Reserve a slot first and give it back when over the limit; e.g. a 33rd pending frame is
        // dropped and the count returns to 32.
        if (Interlocked.Increment(ref _pendingWrites) > MaxPendingWrites)
        {
            Interlocked.Decrement(ref _pendingWrites);
            if (Interlocked.Exchange(ref _dropWarned, 1) == 0)
            {
                DiagnosticLogBuffer.Shared.Add(
                    "warn",
                    "capture",
                    "Video decoder: the decode pipeline is backed up; dropping frames until it drains.");
            }
            return;
        }

        // RTP collectors and the decoder hand back buffers independent of this class,
        // so the frame is not copied again: a shared staging buffer would be incorrect
        // if one Submit could still be writing while the next one starts.
        _ = SubmitAsync(frame);
    }

    private async Task SubmitAsync(byte[] frame)
    {
        try
        {
            await _writeGate.WaitAsync(_cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The slot reserved in Submit must be returned on every exit, or the counter would
            // drift up until every frame is dropped.
            Interlocked.Decrement(ref _pendingWrites);
            return;
        }
        catch (ObjectDisposedException)
        {
            Interlocked.Decrement(ref _pendingWrites);
            return;
        }
        try
        {
            if (_wrapIvf)
            {
                // IVF frame header: 4-byte little-endian payload size, then an 8-byte timestamp
                // taken from a running frame index.
                var header = new byte[12];
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), (uint)frame.Length);
                BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(4, 8), _ivfFrameIndex++);
                await _stdin.WriteAsync(header, _cts.Token).ConfigureAwait(false);
            }
            await _stdin.WriteAsync(frame, _cts.Token).ConfigureAwait(false);
            // Flushed per frame so ffmpeg sees each access unit at once rather than when a buffer
            // fills.
            await _stdin.FlushAsync(_cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Disposal, not a decode failure.
        }
        catch (Exception exception)
        {
            // The process exited or stopped reading. Recorded once: per-frame logging
            // on a failing decoder would drown the rest of the client's log.
            if (!_faulted)
            {
                _faulted = true;
                DiagnosticLogBuffer.Shared.Add(
                    "warn",
                    "capture",
                    "Video decoder: writing to the ffmpeg process failed; the frame was dropped.",
                    exception);
            }
        }
        finally
        {
            Interlocked.Decrement(ref _pendingWrites);
            try
            {
                _writeGate.Release();
            }
            catch (ObjectDisposedException)
            {
                // Disposed while the frame was in flight; nothing is waiting on the gate.
            }
        }
    }

    /// <remarks>
    /// Written once before the first frame: the 32-byte IVF file header. Each frame
    /// then follows with its own 12-byte frame header.
    /// </remarks>
    private void WriteIvfFileHeader()
    {
        // Layout: signature, version 0, header size 32, fourcc, width, height, timebase
        // denominator and numerator, frame count, then four unused bytes.
        var header = new byte[32];
        header[0] = (byte)'D';
        header[1] = (byte)'K';
        header[2] = (byte)'I';
        header[3] = (byte)'F';
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4, 2), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6, 2), 32);
        header[8] = (byte)'V';
        header[9] = (byte)'P';
        header[10] = (byte)'8';
        header[11] = (byte)'0';
        // Dimensions here are advisory; ffmpeg sizes the VP8 context from the bitstream.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12, 2), 640);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14, 2), 480);
        // A wrong timebase only changes container timestamps, which nothing downstream
        // of the pipe reads.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16, 4), 1000);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20, 4), 1);
        // Frame count 0: the stream length is not known in advance.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24, 4), 0);
        try
        {
            _stdin.Write(header, 0, header.Length);
            _stdin.Flush();
        }
        catch (Exception exception)
        {
            // Marks the decoder faulted so the caller discards it rather than feeding frames with
            // no file header ahead of them.
            _faulted = true;
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "capture",
                "Video decoder: could not prime the ffmpeg process.",
                exception);
        }
    }

    /// <summary>
    /// Reads decoded frames off ffmpeg's stdout until the process closes it.
    /// </summary>
    /// <remarks>
    /// Bounding each frame by its own declared length is what keeps a missed or extra
    /// <c>BM</c> from desynchronising the whole stream — a scan for the magic would
    /// have to be hoping that pixel data does not coincidentally start with it.
    /// </remarks>
    private async Task ReadBmpStreamAsync(CancellationToken token)
    {
        Stream stream = _process.StandardOutput.BaseStream;
        var header = new byte[BmpHeaderBytes];
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!await ReadExactlyAsync(stream, header, 0, BmpHeaderBytes, token).ConfigureAwait(false))
                {
                    return; // process closed its output
                }

                // No resync scan: once framing is lost, returning marks the decoder faulted so it
                // gets replaced.
                if (header[0] != (byte)'B' || header[1] != (byte)'M')
                {
                    DiagnosticLogBuffer.Shared.Add(
                        "warn",
                        "capture",
                        "Video decoder: lost sync on the decoded frame stream; restarting the decoder.");
                    return;
                }

                // Cast to int: a declared size above int.MaxValue turns negative and fails the
                // fileSize check below.
                int fileSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(2, 4));
                int pixelOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(10, 4));
                int width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(18, 4));
                int rawHeight = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(22, 4));
                ushort bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(28, 2));

                // The "bmp" encoder writes the BITMAPINFOHEADER variant, so the pixel
                // data begins immediately and its length is fixed by the geometry.
                if (fileSize <= BmpHeaderBytes
                    || fileSize > MaxFrameBytes
                    || pixelOffset < BmpHeaderBytes
                    || pixelOffset > fileSize
                    || width <= 0
                    || rawHeight == 0
                    || bitsPerPixel != 32)
                {
                    DiagnosticLogBuffer.Shared.Add(
                        "warn",
                        "capture",
                        $"Video decoder: implausible decoded frame ({width}x{rawHeight} {bitsPerPixel}bpp, {fileSize} bytes); restarting the decoder.");
                    return;
                }

                // fileSize is at most MaxFrameBytes here, so a corrupt header cannot force a huge
                // allocation.
                var rest = new byte[fileSize - BmpHeaderBytes];
                if (!await ReadExactlyAsync(stream, rest, 0, rest.Length, token).ConfigureAwait(false))
                {
                    return;
                }

                // Negative height is the documented BMP convention for a top-down image.
                bool bottomUp = rawHeight > 0;
                // Widened to long first because Math.Abs(int.MinValue) would overflow.
                long height = Math.Abs((long)rawHeight);
                int offset = pixelOffset - BmpHeaderBytes;
                // long arithmetic so width times height times 4 cannot wrap before it is compared
                // with the payload.
                long sourceStride = width * 4L;
                long pixelBytesLong = sourceStride * height;
                // E.g. 1920x1080 needs 8,294,400 pixel bytes; the header must declare at least
                // that after the pixel offset.
                if (pixelBytesLong <= 0
                    || pixelBytesLong > MaxFrameBytes
                    || offset + pixelBytesLong > rest.Length)
                {
                    DiagnosticLogBuffer.Shared.Add(
                        "warn",
                        "capture",
                        "Video decoder: decoded frame geometry did not fit its payload; restarting the decoder.");
                    return;
                }

                // Rows are copied out top-down; the 32bpp check above keeps any other
                // pixel layout from reaching the sink.
                int stride = (int)sourceStride;
                int rows = (int)height;
                var pixels = new byte[pixelBytesLong];
                for (int row = 0; row < rows; row++)
                {
                    // Bottom-up images store the last row first, so source rows are read in
                    // reverse to produce top-down output.
                    int source = offset + (bottomUp ? rows - 1 - row : row) * stride;
                    Buffer.BlockCopy(rest, source, pixels, row * stride, stride);
                }

                _onFrame(pixels, width, rows);
            }
        }
        catch (OperationCanceledException)
        {
            // Disposal.
        }
        catch (Exception exception)
        {
            DiagnosticLogBuffer.Shared.Add(
                "warn",
                "capture",
                "Video decoder: the decoded frame reader stopped.",
                exception);
        }
        finally
        {
            // Any exit, clean or not, marks the decoder faulted; IsFaulted is how the caller
            // learns the stream ended.
            _faulted = true;
        }
    }

    /// <returns>False at clean end of stream.</returns>
    private static async Task<bool> ReadExactlyAsync(
        Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
    {
        int read = 0;
        while (read < count)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(offset + read, count - read), token)
                .ConfigureAwait(false);
            // A zero-length read means the pipe closed; a partly filled buffer is treated as end
            // of stream, not as a frame.
            if (n == 0)
            {
                return false;
            }
            read += n;
        }

        return true;
    }

    private async Task DrainStandardErrorAsync(CancellationToken token)
    {
        try
        {
            StreamReader reader = _process.StandardError;
            while (!token.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (line == null)
                {
                    break;
                }
                if (line.Length > 0)
                {
                    DiagnosticLogBuffer.Shared.Add(
                        "warn",
                        "capture",
                        "Video decoder: " + LogRedaction.Redact(line));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Disposal.
        }
        catch
        {
            // Stderr is diagnostics only.
        }
    }

    public void Dispose()
    {
        try
        {
            // Cancel first so pending writes, the reader and the stderr drain stop waiting before
            // their streams close.
            _cts.Cancel();
        }
        catch
        {
            // Already released.
        }

        try
        {
            // Closing stdin gives ffmpeg end of input before it is killed.
            _stdin.Dispose();
        }
        catch
        {
            // Already closed.
        }

        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Already exited between the check and the kill.
        }

        try
        {
            // Bounded at 2 seconds so Dispose cannot hang on a stuck reader.
            _ = Task.WhenAll(_reader, _stderr).Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Best-effort drain before the process handle is released.
        }

        try
        {
            _process.Dispose();
        }
        catch
        {
            // Already disposed.
        }

        try
        {
            _cts.Dispose();
        }
        catch
        {
            // Already disposed.
        }

        try
        {
            // Disposed last; an in-flight SubmitAsync tolerates ObjectDisposedException when it
            // releases the gate.
            _writeGate.Dispose();
        }
        catch
        {
            // Already disposed.
        }
    }
}
