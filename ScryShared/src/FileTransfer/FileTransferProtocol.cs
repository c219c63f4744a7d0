using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Scry.Shared.FileTransfer;

/// <summary>
/// Pure logic for the scry file-transfer wire format. It has no awareness of
/// files on disk beyond checksumming, and no awareness of channels: it holds
/// the frame layout, event set and chunking constants.
/// </summary>
public static class FileTransferProtocol
{
    // Wire constants.

    public const string ChannelLabel = "scry-file";
    public const string CapabilityFeature = "file_transfer";

    /// <summary>A receive is written beside its target under this suffix until it verifies.</summary>
    public const string PartExtension = ".part";

    /// <summary>
    /// Binary-side prefix: fileIdHash (4 bytes LE) + chunkIndex (u64 LE).
    /// </summary>
    public const int ChunkHeaderSize = 12;

    /// <summary>
    /// FNV-1a 32-bit over the UTF-8 bytes of the fileId; receivers demux the
    /// binary side on this hash.
    /// </summary>
    public static uint FileIdHash(string fileId)
    {
        const uint fnvOffsetBasis = 0x811C9DC5;
        const uint fnvPrime = 0x01000193;
        uint hash = fnvOffsetBasis;
        // An empty fileId hashes to the offset basis unchanged. Different ids can share a hash,
        // and frames carry only the hash.
        foreach (byte b in Encoding.UTF8.GetBytes(fileId))
        {
            // XOR before multiply is the FNV-1a order; swapping the two steps gives a different
            // hash that peers would not match.
            hash ^= b;
            hash *= fnvPrime;
        }
        return hash;
    }

    /// <summary>
    /// Binary-side frame: [u32 fileIdHash LE][u64 chunkIndex LE][bytes…].
    /// </summary>
    public static byte[] ChunkFrame(uint fileIdHash, ulong chunkIndex, ReadOnlySpan<byte> payload)
    {
        // A 16384-byte chunk gives a 16396-byte frame. An empty payload still gives a valid
        // 12-byte header-only frame.
        var frame = new byte[ChunkHeaderSize + payload.Length];
        // Little-endian by hand, so the layout does not depend on host byte order. 0x11223344 is
        // written as 44 33 22 11.
        frame[0] = (byte)(fileIdHash & 0xFF);
        frame[1] = (byte)((fileIdHash >> 8) & 0xFF);
        frame[2] = (byte)((fileIdHash >> 16) & 0xFF);
        frame[3] = (byte)((fileIdHash >> 24) & 0xFF);
        for (int i = 0; i < 8; i++)
            frame[4 + i] = (byte)((chunkIndex >> (8 * i)) & 0xFF);
        payload.CopyTo(frame.AsSpan(ChunkHeaderSize));
        return frame;
    }

    /// <summary>
    /// Parses a frame; false if too short. The returned payload segment aliases
    /// the input frame's bytes.
    /// </summary>
    public static bool TryParseChunk(byte[] frame, out uint fileIdHash, out ulong chunkIndex, out ArraySegment<byte> payload)
    {
        fileIdHash = 0;
        chunkIndex = 0;
        payload = default;
        // Exactly 12 bytes parses as true with an empty payload, so a header-only frame counts as
        // a valid chunk.
        if (frame.Length < ChunkHeaderSize) return false;
        fileIdHash = (uint)frame[0] | ((uint)frame[1] << 8) | ((uint)frame[2] << 16) | ((uint)frame[3] << 24);
        ulong idx = 0;
        // This reverses the write loop in ChunkFrame. Byte i lands in bits 8*i and up, so index 1
        // reads back as 01 00 00 00 00 00 00 00.
        for (int i = 0; i < 8; i++) idx |= (ulong)frame[4 + i] << (8 * i);
        chunkIndex = idx;
        // The segment shares the array, so changing frame after parsing also changes the payload.
        payload = new ArraySegment<byte>(frame, ChunkHeaderSize, frame.Length - ChunkHeaderSize);
        return true;
    }

    /// <summary>True when the connection is relayed (TURN).</summary>
    public static bool IsRelayed(string pathType) =>
        string.Equals(pathType, PathType.Relayed, StringComparison.Ordinal);

    /// <summary>Whether a file of the given size may cross a path of the given type.</summary>
    public static bool IsAllowed(string pathType, long size) =>
        !IsRelayed(pathType) || size <= Limits.RelayedSizeCapBytes;

    /// <summary>The stricter of two observed path types: "direct" only if both are direct.</summary>
    public static string Stricter(string a, string b) =>
        IsRelayed(a) || IsRelayed(b) ? PathType.Relayed : PathType.Direct;

    /// <summary>
    /// SHA-256 of a file on disk, lowercase hex.
    /// Returns null when the file can't be read.
    /// </summary>
    public static string? Sha256HexOfFile(string path)
    {
        // The catch also takes errors from hashing, not just from opening the file.
        try
        {
            // The stream is read to its end by ComputeHash, so a file still growing hashes
            // whatever length it has at that moment.
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            // Lowercase hex is 64 characters; checksums compared as text must use the same case.
            return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }
        catch
        {
            // Any failure, including a missing file or denied access, returns null rather than
            // throwing, so callers must check for null.
            return null;
        }
    }

    // Limits.

    public static class Limits
    {
        /// <summary>Max concurrent transfers per direction per session.</summary>
        public const int MaxInFlightPerSide = 5;

        /// <summary>Bytes per chunk.</summary>
        public const int ChunkBytes = 16384;

        /// <summary>Backpressure high-water: sender pauses above this many buffered bytes.</summary>
        public const int BufferedHighWater = 8 * 1024 * 1024;

        /// <summary>Sender resumes once buffered drains to this level.</summary>
        public const int BufferedLowWater = 1 * 1024 * 1024;

        /// <summary>Relayed-path hard cap: 2 GiB.</summary>
        public const long RelayedSizeCapBytes = 2L * 1024 * 1024 * 1024;

        /// <summary>
        /// How long an offer may wait to be accepted: 120s.
        /// </summary>
        public static readonly TimeSpan OfferAcceptTimeout = TimeSpan.FromSeconds(120);
    }

    // AckError.

    public static class AckError
    {
        public const string Sha256Mismatch = "sha256_mismatch";
        public const string LengthMismatch = "length_mismatch";
        public const string DiskError = "disk_error";
    }

    // CancelReason.

    public static class CancelReason
    {
        public const string UserCancel = "user_cancel";
        public const string TooLarge = "too_large";
        public const string DiskError = "disk_error";
        public const string Disconnected = "disconnected";
        public const string SlotEvicted = "slot_evicted";
    }

    // DeclineReason.

    public static class DeclineReason
    {
        public const string UserCancelled = "user_cancelled";
        public const string SavePanelDismissed = "save_panel_dismissed";
        public const string ReceiverUnavailable = "receiver_unavailable";
        public const string RelayCapExceeded = "relay_cap_exceeded";
        public const string DiskFull = "disk_full";
    }

    // Event.

    public static class Event
    {
        public const string Offer = "file_offer";
        public const string Accept = "file_accept";
        public const string Decline = "file_decline";
        public const string Chunk = "file_chunk";
        public const string Flow = "file_flow";
        public const string Complete = "file_complete";
        public const string CompleteAck = "file_complete_ack";
        public const string Cancel = "file_cancel";
        public const string Slots = "file_slots";
    }

    // PathType.

    public static class PathType
    {
        public const string Direct = "direct";
        public const string Relayed = "relayed";
    }
}
