#if WINDOWS
using Scry.Shared.FileTransfer;
using Kind = Scry.Shared.FileTransfer.FileTransferService.TransferStateKind;

namespace Scry.Views;

/// <summary>The subtitle line and its theme brush key for a transfer row (session sidebar) and a host receive row.</summary>
public static class FileTransferDisplay
{
    public static string Subtitle(FileTransferService.TransferItem item)
    {
        var size = Size(item.Size);
        return item.State switch
        {
            Kind.Offered => item.Direction == FileTransferService.Direction.Incoming ? $"Offered · {size}" : $"Waiting · {size}",
            Kind.Accepted => $"Accepted · {size}",
            Kind.Sending => $"Sending… {item.Progress:P0}",
            Kind.Saving => $"Preparing… {size}",
            Kind.Receiving => $"Receiving… {item.Progress:P0}",
            Kind.Downloaded => "Sent",
            Kind.Saved => "Saved",
            _ => Terminal(item.State.ToString(), item.DetailReason),
        };
    }

    public static string SubtitleBrushKey(FileTransferService.TransferItem item) => KeyFor(item.State switch
    {
        Kind.Saved or Kind.Downloaded => HostFileReceiveState.Saved,
        Kind.Failed => HostFileReceiveState.Failed,
        Kind.Declined or Kind.Cancelled => HostFileReceiveState.Cancelled,
        _ => HostFileReceiveState.Receiving,
    });

    /// <summary>A host receive row's line, from its wire state token.</summary>
    public static string IncomingSubtitle(string state, long size, double progress, string? detailReason) => state switch
    {
        HostFileReceiveState.Offered => $"Offered · {Size(size)}",
        HostFileReceiveState.Saving => $"Preparing… {Size(size)}",
        HostFileReceiveState.Receiving => $"Receiving… {progress:P0}",
        HostFileReceiveState.Saved => "Saved",
        _ => Terminal(char.ToUpperInvariant(state[0]) + state[1..], detailReason),
    };

    public static string IncomingSubtitleBrushKey(string state) => KeyFor(state);

    private static string KeyFor(string token) => token switch
    {
        HostFileReceiveState.Saved => "ScrySuccessBrush",
        HostFileReceiveState.Failed => "ScryErrorBrush",
        HostFileReceiveState.Declined or HostFileReceiveState.Cancelled => "ScryWarningBrush",
        _ => "ScryTextSecondaryBrush",
    };

    /// <summary>A terminal label with its reason, unless the reason only repeats the label.</summary>
    private static string Terminal(string label, string? reason)
        => !string.IsNullOrWhiteSpace(reason) && !string.Equals(label, reason, StringComparison.OrdinalIgnoreCase) ? $"{label} · {reason}" : label;

    private static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }
}
#endif
