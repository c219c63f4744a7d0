using System;
using Scry.Shared.FileTransfer;
using Scry.Shared.Ipc;
using Scry.Utilities;

namespace Scry.Views;

/// <summary>
/// One wire-received offer as projected onto the host sidebar.
/// </summary>
public sealed record HostFileReceiveRow(
    string Id,
    string Name,
    long Size,
    string State,
    double Progress,
    string DetailReason)
{
    public static HostFileReceiveRow From(HostFileReceiveItemBody body)
        => new(body.FileId, body.FileName, body.Size, body.State, body.Progress, body.DetailReason);

    /// <summary>Tooltip/subtitle text.</summary>
    public string Subtitle
        => FileTransferDisplay.IncomingSubtitle(State, Size, Progress, DetailReason);

    /// <summary>Theme brush key for the subtitle color.</summary>
    public string SubtitleBrushKey
        => FileTransferDisplay.IncomingSubtitleBrushKey(State);

    /// <summary>
    /// State is a raw string; terminal and active checks are taken from HostFileReceiveState.
    /// </summary>
    public bool IsTerminal
        => HostFileReceiveState.IsTerminal(State);

    public bool IsActive
        => HostFileReceiveState.IsActive(State);

    /// <summary>
    /// Exact, case-sensitive match on the literal "offered".
    /// </summary>
    public bool IsOffered => State == "offered";
}
