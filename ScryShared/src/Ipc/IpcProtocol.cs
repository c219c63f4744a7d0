/*
 * Frames each message as a 4-byte little-endian JSON length, the JSON bytes, a 4-byte
 * little-endian payload length and the raw payload bytes. WriteAsync and ReadAsync enforce the
 * same size limits. The reader rejects out-of-range lengths with ProtocolViolationException and
 * throws EndOfStreamException if the stream ends mid-frame.
 */
using System.Buffers.Binary;

namespace Scry.Shared.Ipc;

/// <summary>
/// Pipe framing: length-prefixed JSON + optional raw binary payload.
/// Frames only — zero JSON deps.
/// </summary>
public static class PipeFraming
{
    public const string ProtocolTag = "scry.ipc.v1";
    /// <summary>
    /// Limits: 262144 bytes of JSON and 67108864 bytes of payload.
    /// </summary>
    public const int MaxJsonBytes = 256 * 1024;
    public const int MaxPayloadBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Empty JSON is refused. A 10-byte JSON with no payload writes 4 + 10 + 4 = 18 bytes, then
    /// flushes.
    /// </summary>
    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> jsonBytes, ReadOnlyMemory<byte> binaryPayload, CancellationToken ct)
    {
        if (jsonBytes.Length == 0) throw new ArgumentException("Empty JSON envelope is invalid", nameof(jsonBytes));
        if (jsonBytes.Length > MaxJsonBytes) throw new ArgumentOutOfRangeException(nameof(jsonBytes), $"max {MaxJsonBytes}");
        if (binaryPayload.Length > MaxPayloadBytes) throw new ArgumentOutOfRangeException(nameof(binaryPayload), $"max {MaxPayloadBytes}");

        var header = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0, 4), (uint)jsonBytes.Length);
        await stream.WriteAsync(header.AsMemory(0, 4), ct).ConfigureAwait(false);
        await stream.WriteAsync(jsonBytes, ct).ConfigureAwait(false);

        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4, 4), (uint)binaryPayload.Length);
        await stream.WriteAsync(header.AsMemory(4, 4), ct).ConfigureAwait(false);
        if (binaryPayload.Length > 0)
            await stream.WriteAsync(binaryPayload, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<(byte[] JsonBytes, byte[] BinaryPayload)> ReadAsync(Stream stream, CancellationToken ct)
    {
        uint jsonLength = await ReadUInt32Async(stream, ct).ConfigureAwait(false);
        // The length is checked before the buffer is allocated, so a corrupt prefix cannot request
        // a huge array.
        if (jsonLength == 0 || jsonLength > MaxJsonBytes)
            throw new ProtocolViolationException($"Invalid jsonLength {jsonLength} (allowed 1..{MaxJsonBytes})");

        var jsonBytes = new byte[jsonLength];
        await ReadExactAsync(stream, jsonBytes, ct).ConfigureAwait(false);

        uint payloadLength = await ReadUInt32Async(stream, ct).ConfigureAwait(false);
        if (payloadLength > MaxPayloadBytes)
            throw new ProtocolViolationException($"Invalid payloadLength {payloadLength} (allowed 0..{MaxPayloadBytes})");

        // A zero-length payload gets an empty array and no read.
        byte[] payloadBytes = payloadLength == 0 ? [] : new byte[payloadLength];
        if (payloadLength > 0)
            await ReadExactAsync(stream, payloadBytes, ct).ConfigureAwait(false);

        return (jsonBytes, payloadBytes);
    }

    private static async Task<uint> ReadUInt32Async(Stream stream, CancellationToken ct)
    {
        var buf = new byte[4];
        await ReadExactAsync(stream, buf, ct).ConfigureAwait(false);
        return BinaryPrimitives.ReadUInt32LittleEndian(buf);
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked; a return of 0 means the stream
    /// ended.
    /// </summary>
    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException("Pipe closed mid-frame");
            read += n;
        }
    }
}

/// <summary>
/// Thrown by ReadAsync for a length field outside the allowed range.
/// </summary>
public sealed class ProtocolViolationException(string message) : Exception(message);
