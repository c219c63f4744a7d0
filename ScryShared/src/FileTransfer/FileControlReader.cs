namespace Scry.Shared.FileTransfer;

/// <summary>
/// The host-neutral read surface of one inbound file-transfer control event, so
/// <see cref="FileTransferService"/> takes no JSON library dependency.
/// </summary>
public interface IFileControlReader
{
    string? GetString(string key);
    long? GetInt64(string key);
    bool? GetBool(string key);
    IReadOnlyList<string> GetStringArray(string key);
}

/// <summary>Every reason code the transfer engine puts on the wire, in one place.</summary>
public static class FileTransferReasons
{
    public const string Sha256Mismatch = FileTransferProtocol.AckError.Sha256Mismatch;
    public const string LengthMismatch = FileTransferProtocol.AckError.LengthMismatch;
    public const string DiskError = FileTransferProtocol.AckError.DiskError;
    public const string UserCancel = FileTransferProtocol.CancelReason.UserCancel;
    public const string TooLarge = FileTransferProtocol.CancelReason.TooLarge;
    public const string Disconnected = FileTransferProtocol.CancelReason.Disconnected;
    public const string SlotEvicted = FileTransferProtocol.CancelReason.SlotEvicted;
    public const string UserCancelled = FileTransferProtocol.DeclineReason.UserCancelled;
    public const string SavePanelDismissed = FileTransferProtocol.DeclineReason.SavePanelDismissed;
    public const string ReceiverUnavailable = FileTransferProtocol.DeclineReason.ReceiverUnavailable;
    public const string RelayCapExceeded = FileTransferProtocol.DeclineReason.RelayCapExceeded;
    public const string DiskFull = FileTransferProtocol.DeclineReason.DiskFull;
}
