/*
 * Constants for peer file transfer: the data channel label, flow and size limits, path types, and
 * the reason and error strings used for declines, cancels and completion acks. These are wire
 * values, so every peer must use the same strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Scry.Core.Protocol
{
    public static class FileTransferChannel
    {
        public const string Label = "scry-file";
    }
    public static class FileTransferLimits
    {
        public const int MaxInFlightPerSide = 5;

        /// <summary>
        /// 16 * 1024 = 16384 bytes per chunk.
        /// </summary>
        public const int ChunkBytes = 16 * 1024;

        /// <summary>
        /// 8 * 1024 * 1024 = 8388608 bytes; it stays above BufferedLowWater.
        /// </summary>
        public const int BufferedHighWater = 8 * 1024 * 1024;

        /// <summary>
        /// 1 * 1024 * 1024 = 1048576 bytes.
        /// </summary>
        public const int BufferedLowWater = 1 * 1024 * 1024;

        /// <summary>
        /// 2 GiB is 2147483648 bytes, one more than int.MaxValue; the 2L literal keeps the
        /// multiplication in long so it does not overflow.
        /// </summary>
        public const long RelayedSizeCapBytes = 2L * 1024 * 1024 * 1024;
    }
    public static class FileTransferPathType
    {
        public const string Direct = "direct";
        public const string Relayed = "relayed";
    }
    public static class FileDeclineReasons
    {
        public const string UserCancelled = "user_cancelled";
        public const string SavePanelDismissed = "save_panel_dismissed";
        public const string RelayCapExceeded = "relay_cap_exceeded";
        public const string DiskFull = "disk_full";
        public const string ReceiverUnavailable = "receiver_unavailable";
    }
    public static class FileCancelReasons
    {
        public const string UserCancel = "user_cancel";
        public const string TooLarge = "too_large";
        public const string DiskError = "disk_error";
        public const string Disconnected = "disconnected";
        public const string SlotEvicted = "slot_evicted";
    }
    public static class FileCompleteAckErrors
    {
        public const string Sha256Mismatch = "sha256_mismatch";
        public const string LengthMismatch = "length_mismatch";
        public const string DiskError = "disk_error";
    }
}
