using System.Buffers.Binary;
using System.Text;
namespace Scry.Core.Protocol;
/// <summary>
/// `file_slots` payload: `{inflight: string[], max: int}`.
/// `inflight` is the list of `file_id`s currently holding (or queued for) a receive slot.
/// </summary>
/// <param name="Inflight">File ids holding or queued for a receive slot.</param>
/// <param name="Max">Maximum concurrent receives.</param>
public sealed record FileSlotsEvent(
    [property: System.Text.Json.Serialization.JsonPropertyName("inflight")] IReadOnlyList<string> Inflight,
    [property: System.Text.Json.Serialization.JsonPropertyName("max")] int Max);
/// <summary>
/// 12-byte header that prefixes each binary frame on the `file` data channel.
/// Layout (little-endian):
/// </summary>
/// <remarks>
/// offset  0..3   uint32  fileIdHash  = FNV-1a over UTF-8 of file_id (stream demux discriminator)
/// offset  4..11  uint64  chunkIndex
/// offset 12..    bytes   payload
/// </remarks>
public static class FileChunkHeader
{
    /// <summary>Fixed prefix length (4 + 8 = 12). Caller's frame buffer must be at least this length.</summary>
    public const int SizeBytes = 12;

    /// <summary>FNV-1a 32-bit over the UTF-8 bytes of a file id.</summary>
    public static uint FileIdHash(string fileId)
    {
        // FNV-1a 32-bit over the UTF-8 bytes.
        const uint FnvOffsetBasis = 2166136261;
        const uint FnvPrime = 16777619;
        var hash = FnvOffsetBasis;
        // An empty id yields the offset basis unchanged, and a null id throws from GetBytes.
        foreach (var b in Encoding.UTF8.GetBytes(fileId))
        {
            // The XOR comes before the multiply, which makes this FNV-1a; reversing them gives
            // FNV-1, so sender and receiver hashes would no longer match.
            hash ^= b;
            // uint multiplication wraps modulo 2^32 in the default unchecked context; a checked
            // context would throw here.
            hash *= FnvPrime;
        }
        return hash;
    }

    /// <summary>
    /// Writes only the 12-byte header and returns its length, so the caller can put the payload at
    /// that offset.
    /// </summary>
    public static int Write(Span<byte> destination, uint fileIdHash, ulong chunkIndex)
    {
        if (destination.Length < SizeBytes)
        {
            throw new ArgumentException($"Header destination must be at least {SizeBytes} bytes.", nameof(destination));
        }
        BinaryPrimitives.WriteUInt32LittleEndian(destination, fileIdHash);
        // The chunk index follows the 4-byte hash directly, with no padding, which gives the
        // 12-byte size.
        BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], chunkIndex);
        return SizeBytes;
    }

    public static byte[] Frame(uint fileIdHash, ulong chunkIndex, ReadOnlySpan<byte> payload)
    {
        // An empty payload produces a frame of exactly 12 bytes.
        var frame = new byte[SizeBytes + payload.Length];
        Write(frame, fileIdHash, chunkIndex);
        payload.CopyTo(frame.AsSpan(SizeBytes));
        return frame;
    }

    public static (uint FileIdHash, ulong ChunkIndex, ReadOnlyMemory<byte> Payload) Parse(ReadOnlyMemory<byte> frame)
    {
        // A frame of exactly 12 bytes parses to an empty payload.
        if (frame.Length < SizeBytes)
        {
            throw new ArgumentException($"file_chunk frame must be at least {SizeBytes} bytes.", nameof(frame));
        }
        var span = frame.Span;
        var hash = BinaryPrimitives.ReadUInt32LittleEndian(span);
        var index = BinaryPrimitives.ReadUInt64LittleEndian(span[4..]);
        // Payload is a slice of the caller's memory, not a copy, so it stays valid only while that
        // buffer is unchanged.
        return (hash, index, frame[SizeBytes..]);
    }
}
