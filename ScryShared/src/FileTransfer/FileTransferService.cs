using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Scry.Shared.FileTransfer;

/// <summary>
/// Platform-neutral, frame-driven manager for the bidirectional file transfer
/// protocol.
///
/// All state is touched only inside a single private lock (<c>_gate</c>).  The
/// public API accepts the inbound JSON payload through <see cref="IFileControlReader"/>
/// so both the host (<c>JsonElement</c>) and iPad (<see cref="JsonDocument"/>)
/// implementations can drive this identical manager.
///
/// NOT thread-safe for concurrent use from multiple threads except through the
/// explicitly documented public API methods, each of which acquires <c>_gate</c>.
/// </summary>
public sealed class FileTransferService
{
    private readonly object _gate = new();

    private Wiring? _wiring;

    // ── In-flight tracking ────────────────────────────────────────────────────

    private readonly List<MutableItem> _outgoing = new();
    private readonly List<MutableItem> _incoming = new();
    private readonly Dictionary<string, SendState> _sendStates = new();
    private readonly Dictionary<string, ReceiveState> _receiveStates = new();
    private readonly Dictionary<uint, string> _hashToFileId = new(); // fileIdHash → fileId

    // ── Public state ──────────────────────────────────────────────────────────

    public bool IsEnabled { get; private set; }
    public string? LastRefusal { get; private set; }

    /// <summary>
    /// When true, incoming offers are auto-declined even without an
    /// IncomingOfferHandler — mirrors ConnectionService._autoDeclineFiles.
    /// </summary>
    public bool AutoDeclineIncoming { get; set; }

    public event Action? TransfersChanged;

    /// <summary>
    /// Called when an incoming offer arrives and a save decision is needed.
    /// Params: fileId, name, size.
    /// The host (ConnectionService) sets this to show a native save panel;
    /// the iPad (RemoteSessionWorkspace) sets this to trigger the iPadOS share
    /// flow. When null and AutoDeclineIncoming is false, the offer is silently
    /// queued with no decision — the caller must handle it.
    /// </summary>
    public Action<string, string, long>? IncomingOfferHandler { get; set; }

    // ── Platform file-I/O dispatch (optional) ─────────────────────────────────

    /// <summary>
    /// Optional hook for routing the service's BLOCKING file I/O (opening /
    /// creating / truncating / moving receive <c>.part</c> files, deleting
    /// orphaned ones, the final <c>captureSha256</c> hash) off the calling
    /// thread. When null, that I/O runs inline on the calling thread, preserving
    /// the exact historical behaviour (and ordering) for every existing caller
    /// and test.
    ///
    /// <c>iPadScry.ConnectionService</c> assigns this to route the I/O onto its
    /// existing serial file executor (so file writes stay serialized with one
    /// another and with receive-pipeline delivery), closing the
    /// latency hazard: those operations otherwise ran ON the WebRTC native input
    /// thread and could stall it on slow storage. ConnectionService invokes this
    /// hook AFTER releasing <c>_gate</c>, so a dispatched action can never hold
    /// the service lock across its monitor.
    /// </summary>
    public Action<Action>? RunFileIo { get; set; }

    /// <summary>
    /// Runs <paramref name="io"/> through <see cref="RunFileIo"/> when set,
    /// otherwise inline. Must be called with <c>_gate</c> RELEASED when RunFileIo
    /// is set, since the dispatched action re-enters the service's own lock.
    /// </summary>
    private void RunIo(Action io)
    {
        // The hook is read once, so a concurrent reassignment cannot switch runners between the
        // null check and the call.
        var runner = RunFileIo;
        if (runner is null) { io(); return; }
        runner(io);
    }

    /// <summary>
    /// A best-effort file-I/O step: a throw from it is never load-bearing. With
    /// no hook installed the wrapped action's <c>try/catch</c> runs inline on the
    /// calling thread (exactly the historical inline behaviour); once
    /// ConnectionService installs the dispatch hook it serializes onto its file
    /// executor. Used for cleanup-type I/O (deleting an orphaned
    /// <c>.part</c>, closing a handle) where a failure must not break the path.
    /// </summary>
    private void RunIoBestEffort(Action io) { try { RunIo(io); } catch { } }

    // ── Wiring ────────────────────────────────────────────────────────────────

    public sealed class Wiring
    {
        /// <summary>Sends a file_* control message (JSON). Returns false when unwired.</summary>
        public required Func<string, IDictionary<string, object?>, bool> SendControl { get; init; }

        /// <summary>
        /// Sends one binary chunk frame. Returns false when the channel is closed.
        /// The byte[] is a complete frame ready to transmit (magic|intent|len|payload).
        /// </summary>
        public required Func<byte[], bool> SendChunk { get; init; }

        /// <summary>Returns the data channel's current buffered amount (bytes), for flow control.</summary>
        public required Func<ulong> BufferedAmount { get; init; }

        /// <summary>Returns true when the transport is relayed (affects size cap).</summary>
        public required Func<bool> IsRelayed { get; init; }
    }

    /// <summary>
    /// Sets the wiring callbacks. Safe to call before <see cref="MarkEnabled"/> —
    /// send buttons stay disabled until MarkEnabled, but inbound control/chunk
    /// frames arrive after that and can reference wiring fields directly.
    /// </summary>
    public void Attach(Wiring wiring)
    {
        lock (_gate)
        {
            _wiring = wiring;
        }
    }

    /// <summary>
    /// Marks the service ready for user action (send buttons visible/enabled).
    /// Call after the data channel opens AND the peer's hello is processed.
    /// </summary>
    public void MarkEnabled()
    {
        // The notification is raised outside _gate, and only on the first transition to enabled.
        bool fire;
        lock (_gate)
        {
            if (IsEnabled)
            {
                return;
            }

            IsEnabled = true;
            fire = true;
        }
        if (fire)
        {
            TransfersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Called when the session ends. Cancels all active transfers, clears
    /// state, and marks the service as disabled.
    /// </summary>
    public void SessionEnded()
    {
        lock (_gate)
        {
            // Cancel all active sends and dispose their FileStream handles.
            foreach (var st in _sendStates.Values)
            {
                CancelOfferWatchdog(st);
                SafeClose(st.Handle);
            }

            // Cancel all active receives and attempt to clean up part files.
            // Part-file cleanup is file I/O → dispatched onto the serial file
            // executor (via RunIoBestEffort) so ConnectionService can remove it
            // after releasing _gate; the handle Close stays inline.
            foreach (var st in _receiveStates.Values)
            {
                CancelWatchdog(st);
                SafeClose(st.Handle);
                var partPath = st.PartPath;
                RunIoBestEffort(() => SafeDelete(partPath));
            }

            // The maps are cleared after both loops, because each loop reads its state objects.
            _sendStates.Clear();
            _receiveStates.Clear();
            _hashToFileId.Clear();

            // Mark all non-terminal items as failed.
            foreach (var item in _outgoing.Where(i => !i.IsTerminal))
            {
                item.State = TransferStateKind.Failed;
                item.DetailReason = "Disconnected";
            }

            foreach (var item in _incoming.Where(i => !i.IsTerminal))
            {
                item.State = TransferStateKind.Failed;
                item.DetailReason = "Disconnected";
            }

            IsEnabled = false;
        }

        TransfersChanged?.Invoke();
    }

    // ── Public API for platform panels ────────────────────────────────────────

    /// <summary>
    /// Returns a snapshot of all outgoing transfers with current state/progress.
    /// </summary>
    public IReadOnlyList<TransferItem> SnapshotOutgoing()
    {
        lock (_gate)
        {
            return _outgoing.Select(i => i.Snapshot()).ToList();
        }
    }

    /// <summary>
    /// Returns a snapshot of all incoming transfers with current state/progress.
    /// </summary>
    public IReadOnlyList<TransferItem> SnapshotIncoming()
    {
        lock (_gate)
        {
            return _incoming.Select(i => i.Snapshot()).ToList();
        }
    }

    /// <summary>
    /// Gets the count of active transfers (non-terminal) across both outgoing and incoming.
    /// </summary>
    public int ActiveCount
    {
        get
        {
            lock (_gate)
            {
                return InFlightOutgoingLocked() + InFlightIncomingLocked();
            }
        }
    }

    private int InFlightOutgoingLocked() => _outgoing.Count(i => !i.IsTerminal);
    private int InFlightIncomingLocked() => _incoming.Count(i => !i.IsTerminal);

    // ── Send side ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Offers a file to the peer. Returns false when not enabled or a sync
    /// refusal is already in place (sets LastRefusal). Populates the outgoing
    /// lane immediately in slot <c>Slot</c> with state <c>Offered</c>.
    /// </summary>
    public bool OfferFile(string path)
    {
        Wiring? wiring;
        var mutated = false;
        try
        {
            lock (_gate)
            {
                wiring = _wiring;
                if (!IsEnabled || wiring is null)
                {
                    return false;
                }

                LastRefusal = null;

                // The limit is 5 non-terminal outgoing items. Terminal rows that are still
                // displayed do not count.
                if (InFlightOutgoingLocked() >= FileTransferProtocol.Limits.MaxInFlightPerSide)
                {
                    LastRefusal = "Remove a file to add another (max 5).";
                    mutated = true; // KU6: every non-false return fires TransfersChanged.
                    return false;
                }

                // Gather file metadata.
                long size;
                string name;
                try
                {
                    var fi = new FileInfo(path);
                    if ((fi.Attributes & FileAttributes.Directory) != 0)
                    {
                        LastRefusal = "Folders can't be sent yet — pick a file.";
                        mutated = true; // KU6
                        return false;
                    }
                    size = fi.Length;
                    name = fi.Name;
                }
                catch
                {
                    LastRefusal = "Couldn't read that file.";
                    mutated = true; // KU6
                    return false;
                }

                // Check transport-aware size limit.
                // Derive pathType from the live transport; "stricter wins" is applied
                // here (relayed is always the stricter tier).
                var pathType = wiring.IsRelayed() ? "relayed" : "direct";
                // The cap is applied to the path at offer time. A later switch to relayed is
                // handled by TransportPathChanged.
                if (!FileTransferProtocol.IsAllowed(pathType, size))
                {
                    LastRefusal = "This file is too large to send over this connection (2 GB max). Turning off Stealth Mode may help.";
                    mutated = true; // KU6
                    return false;
                }

                // Generate unique fileId and fileIdHash.
                var fileId = Guid.NewGuid().ToString();
                var fileIdHash = FileTransferProtocol.FileIdHash(fileId);

                // Retry when a hash collision is detected (vanishingly unlikely but safe).
                for (var retries = 0; _hashToFileId.ContainsKey(fileIdHash) && retries < 64; retries++)
                {
                    fileId = Guid.NewGuid().ToString();
                    fileIdHash = FileTransferProtocol.FileIdHash(fileId);
                }

                if (_hashToFileId.ContainsKey(fileIdHash))
                {
                    LastRefusal = "Couldn't start this transfer — please try again.";
                    mutated = true; // KU6
                    return false;
                }

                // Determine MIME type.
                var mime = MimeForExtension(Path.GetExtension(path));

                // Pick an outgoing slot (0-based, first free).
                var slot = NextOutgoingSlotLocked();

                // Create item and state.
                // OfferedPathType is stored so AcceptOffer applies the stricter rule
                // regardless of the receiver's own connection path. Capture the current
                // transport path once; `stricter` in AcceptOffer picks up any increase.
                var item = new MutableItem
                {
                    Id = fileId,
                    Name = name,
                    Size = size,
                    Mime = mime,
                    Direction = Direction.Outgoing,
                    Slot = slot,
                    State = TransferStateKind.Offered,
                    Progress = 0.0,
                    OfferedPathType = pathType,
                };

                _outgoing.Add(item);
                // State is registered before file_offer is sent, so a fast Accept from the peer
                // finds it.
                _sendStates[fileId] = new SendState
                {
                    Path = path,
                    Size = size,
                    FileIdHash = fileIdHash,
                };
                _hashToFileId[fileIdHash] = fileId;

                // Send file_offer.
                // pathType travels to the receiver so AcceptOffer can apply the
                // stricter rule: stricter(senderPath, myPath) = relayed when either is relayed.
                var offerPayload = new Dictionary<string, object?>
                {
                    ["fileId"] = fileId,
                    ["name"] = name,
                    ["size"] = size,
                    ["mime"] = mime,
                    ["slot"] = slot,
                    ["pathType"] = pathType,
                };

                var sent = wiring.SendControl("file_offer", offerPayload);
                if (!sent)
                {
                    // Peer gone — roll back the offer and clear state; otherwise the
                    // item sits in the lane forever with no watchdog (no Accept can come
                    // back and nothing else arms a deadline) and occupies a slot.
                    _outgoing.Remove(item);
                    _sendStates.Remove(fileId);
                    _hashToFileId.Remove(fileIdHash);
                    LastRefusal = "Not connected — couldn't start the transfer.";
                    mutated = true; // KU6
                    return false;
                }

                // The watchdog is armed only after a successful send. The rollback path above has
                // no state left to guard.
                ArmOfferWatchdogLocked(fileId, _sendStates[fileId]);
                mutated = true; // KU6
                return true;
            }
        }
        finally
        {
            // Listeners are notified outside _gate, after the lock is released, so a handler can
            // call back into the service.
            if (mutated)
            {
                TransfersChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Starts a timer that fails the offer if no Accept or Decline arrives.
    /// The timer fails the offer only if it is still in the Offered state when it fires.
    /// </summary>
    private void ArmOfferWatchdogLocked(string fileId, SendState st)
    {
        CancelOfferWatchdog(st);
        var cts = new CancellationTokenSource();
        st.OfferWatchdogCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FileTransferProtocol.Limits.OfferAcceptTimeout, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var needsCancel = false;
            lock (_gate)
            {
                // Same race as the receive watchdog: a cancel issued while this task waited for
                // _gate must win.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (_sendStates.ContainsKey(fileId)
                    && _outgoing.FirstOrDefault(i => i.Id == fileId) is { State: TransferStateKind.Offered })
                {
                    needsCancel = true;
                }
            }

            if (needsCancel)
            {
                // FailUnansweredOffer re-takes _gate and rechecks the Offered state. An Accept or
                // Decline that lands between releasing the lock here and that call is therefore
                // not overwritten.
                FailUnansweredOffer(fileId);
            }
        }, token);
    }

    /// <summary>Cancels the offer: transitions sender item to Failed, sends file_cancel, cleans up state.</summary>
    private void FailUnansweredOffer(string fileId)
    {
        try
        {
            lock (_gate)
            {
                if (!_sendStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
                if (item is null || item.State != TransferStateKind.Offered)
                {
                    return;
                }

                CancelOfferWatchdog(st);
                st.Cancelled = true;
                SafeClose(st.Handle);
                _sendStates.Remove(fileId);
                _hashToFileId.Remove(st.FileIdHash);

                item.State = TransferStateKind.Failed;
                item.DetailReason = "Transfer failed.";

                var wiring = _wiring;
                if (wiring is null)
                {
                    return;
                }

                wiring.SendControl("file_cancel", new Dictionary<string, object?>
                {
                    ["fileId"] = fileId,
                    ["reason"] = "disconnected",
                });
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    private static void CancelOfferWatchdog(SendState st)
    {
        try
        {
            st.OfferWatchdogCts?.Cancel();
        }
        catch
        {
        }

        st.OfferWatchdogCts = null;
    }

    /// <summary>Returns the lowest outgoing slot index (0-based) not currently held by a non-terminal item.</summary>
    private int NextOutgoingSlotLocked()
    {
        var usedSlots = _outgoing
            .Where(i => !i.IsTerminal)
            .Select(i => i.Slot)
            .ToHashSet();

        for (var slot = 0; slot < FileTransferProtocol.Limits.MaxInFlightPerSide; slot++)
        {
            if (!usedSlots.Contains(slot))
            {
                return slot;
            }
        }

        // Slot 0 is a fallback that only the 5-item limit in OfferFile keeps unreachable.
        return 0; // should not happen; InFlightOutgoingLocked() gate prevents > 5 in-flight items
    }

    /// <summary>
    /// Receiver accepts the offer with the chosen save path. Opens the .part file
    /// and sends file_accept.
    /// </summary>
    public void AcceptOffer(string fileId, string savePath)
    {
        try
        {
            lock (_gate)
            {
                var wiring = _wiring;
                var item = _incoming.FirstOrDefault(i => i.Id == fileId);

                if (item is not { State: TransferStateKind.Offered })
                {
                    return;
                }

                if (wiring is null)
                {
                    return;
                }

                // Collision detection — compute hash and check before opening the file.
                var fileIdHash = FileTransferProtocol.FileIdHash(fileId);
                // The incoming fileId is chosen by the peer, so its hash can clash with one of our
                // own live transfers. That offer is declined rather than letting chunks of two
                // transfers mix.
                if (_hashToFileId.TryGetValue(fileIdHash, out var existing) && existing != fileId)
                {
                    item.State = TransferStateKind.Declined;
                    item.DetailReason = FileTransferReasons.UserCancelled;
                    wiring.SendControl("file_decline", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.UserCancelled,
                    });
                    return;
                }

                // Stricter-wins relay-tier re-check.
                // Senders check at offer time using their own transport; the receiver
                // must enforce the stricter tier using both ends' paths known now.
                // e.g. sender DTLS, receiver TURN → item.OfferedPathType = "direct",
                //      myPath = "relayed" → stricter = "relayed" → decline if > 2 GiB.
                var myPath = wiring.IsRelayed() ? "relayed" : "direct";
                // The size cap uses the stricter of the sender's path at offer time and this
                // side's current path. Either end being relayed is enough to apply the relayed
                // cap.
                if (!FileTransferProtocol.IsAllowed(FileTransferProtocol.Stricter(myPath, item.OfferedPathType), item.Size))
                {
                    item.State = TransferStateKind.Declined;
                    item.DetailReason = FileTransferReasons.RelayCapExceeded;
                    wiring.SendControl("file_decline", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.RelayCapExceeded,
                    });
                    return;
                }

                var partPath = savePath + FileTransferProtocol.PartExtension;

                // Create and open the .part file with share=None.
                // Opening (which may truncate an orphan .part) is file I/O → dispatched
                // onto the serial file executor via RunIo. `opened` is declared before
                // RunIo so it's definitely-assigned at last use below.
                System.IO.FileStream? opened = null;
                try
                {
                    RunIo(() =>
                    {
                        // Any stale .part from an earlier attempt is deleted before creation.
                        // FileShare.None then keeps other writers out for the whole receive.
                        SafeDelete(partPath);
                        opened = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    });
                }
                catch
                {
                    // With RunFileIo set, the open may have succeeded before the dispatcher threw,
                    // so the handle is closed here, not leaked.
                    SafeClose(opened);
                    opened = null;
                    RunIoBestEffort(() => SafeDelete(partPath));

                    item.State = TransferStateKind.Declined;
                    item.DetailReason = FileTransferReasons.DiskFull;
                    wiring.SendControl("file_decline", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.DiskFull,
                    });
                    return;
                }

                // `opened` is null only when RunIo could not open the file
                // (a dispatched action that failed without throwing internally
                // never assigns it — same failure mode as a direct throw above).
                if (opened is null)
                {
                    RunIoBestEffort(() => SafeDelete(partPath));
                    item.State = TransferStateKind.Declined;
                    item.DetailReason = FileTransferReasons.DiskFull;
                    wiring.SendControl("file_decline", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.DiskFull,
                    });
                    return;
                }

                var state = new ReceiveState
                {
                    FinalPath = savePath,
                    PartPath = partPath,
                    Size = item.Size,
                    FileIdHash = fileIdHash,
                    Handle = opened,
                };

                _receiveStates[fileId] = state;
                _hashToFileId[fileIdHash] = fileId;
                item.State = TransferStateKind.Saving;

                // Send file_accept.
                var sent = wiring.SendControl("file_accept", new Dictionary<string, object?>
                {
                    ["fileId"] = fileId,
                });

                // If the send failed (peer dropped), roll back instead of
                // stranding a 0%/Saving item whose handle and .part file would
                // linger until the next session teardown.
                if (!sent)
                {
                    SafeClose(state.Handle);
                    state.Handle = null;
                    RunIoBestEffort(() => SafeDelete(partPath));
                    _receiveStates.Remove(fileId);
                    _hashToFileId.Remove(fileIdHash);
                    // The item returns to Offered so the user can accept again after reconnecting.
                    // All partial state (handle, .part, hash entry) is cleared first so the retry
                    // starts clean.
                    item.State = TransferStateKind.Offered;
                    LastRefusal = "Not connected — try again once reconnected.";
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Receiver declines the offer. Sends file_decline with the given reason.
    /// </summary>
    public void DeclineOffer(string fileId, string reason = FileTransferReasons.SavePanelDismissed)
    {
        try
        {
            lock (_gate)
            {
                var item = _incoming.FirstOrDefault(i => i.Id == fileId);
                if (item is not { State: TransferStateKind.Offered })
                {
                    return;
                }

                item.State = TransferStateKind.Declined;
                item.DetailReason = reason;

                var wiring = _wiring;
                if (wiring is null)
                {
                    return;
                }

                wiring.SendControl("file_decline", new Dictionary<string, object?>
                {
                    ["fileId"] = fileId,
                    ["reason"] = reason,
                });
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Cancels an in-flight transfer (either direction). Marks the item
    /// Cancelled so the user can dismiss the row; the next <see cref="OfferFile"/>
    /// would otherwise see it as in-flight and refuse to start a replacement.
    /// </summary>
    public void Cancel(string fileId, string reason = FileTransferReasons.UserCancel)
    {
        try
        {
            lock (_gate)
            {
                CancelLocked(fileId, reason);
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    /// <summary>Must be called with <c>_gate</c> held. Body of <see cref="Cancel"/>.</summary>
    private void CancelLocked(string fileId, string reason)
    {
        // Sender-side cancel.
        if (_sendStates.TryGetValue(fileId, out var sendSt))
        {
            CancelOfferWatchdog(sendSt);
            sendSt.Cancelled = true;
            SafeClose(sendSt.Handle);
            _sendStates.Remove(fileId);
            _hashToFileId.Remove(sendSt.FileIdHash);
        }

        // Receiver-side cancel.
        if (_receiveStates.TryGetValue(fileId, out var recvSt))
        {
            CancelWatchdog(recvSt);
            SafeClose(recvSt.Handle);
            var recvPartPath = recvSt.PartPath;
            RunIoBestEffort(() => SafeDelete(recvPartPath));
            _receiveStates.Remove(fileId);
            _hashToFileId.Remove(recvSt.FileIdHash);
        }

        // Update items.
        var outItem = _outgoing.FirstOrDefault(i => i.Id == fileId);
        if (outItem is not null && !outItem.IsTerminal)
        {
            outItem.State = TransferStateKind.Cancelled;
            outItem.DetailReason = reason;
        }

        var inItem = _incoming.FirstOrDefault(i => i.Id == fileId);
        if (inItem is not null && !inItem.IsTerminal)
        {
            inItem.State = TransferStateKind.Cancelled;
            inItem.DetailReason = reason;
        }

        // file_cancel is sent even when no local state matched, so the peer can still clear its
        // side.
        _wiring?.SendControl("file_cancel", new Dictionary<string, object?>
        {
            ["fileId"] = fileId,
            ["reason"] = reason,
        });
    }

    /// <summary>
    /// Removes a row from the lanes. <see cref="CancelLocked"/>'s own comment
    /// confirms Cancelled is meant to be user-dismissable even though it
    /// already lets <see cref="OfferFile"/> start a replacement — this is that
    /// dismiss action, for the iPad UI slot×5 grid ("stop = tell, wait, then
    /// remove the row"). Cancels first if still in flight, then removes the
    /// matching item from either lane (an outgoing fileId is never in
    /// _incoming, so the second pass is effectively a no-op for it). Clears
    /// LastRefusal so the "limit reached" banner resets with the freed slot.
    /// </summary>
    public void RemoveSlot(string fileId)
    {
        try
        {
            lock (_gate)
            {
                var item = _outgoing.FirstOrDefault(i => i.Id == fileId)
                           ?? _incoming.FirstOrDefault(i => i.Id == fileId);
                // Only in-flight rows are cancelled first. Removing a terminal row sends nothing
                // to the peer.
                if (item is not null && !item.IsTerminal)
                {
                    CancelLocked(fileId, FileTransferReasons.SlotEvicted);
                }

                _outgoing.RemoveAll(i => i.Id == fileId);
                _incoming.RemoveAll(i => i.Id == fileId);
                // Freeing a row may lift the 5-item limit, so the old refusal text is cleared.
                LastRefusal = null;
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    // ── Control-event dispatch ────────────────────────────────────────────────

    /// <summary>
    /// Dispatches a file_* control event from the peer. Returns true when handled.
    /// </summary>
    public bool HandleControlEvent(string @event, IFileControlReader reader)
    {
        switch (@event)
        {
            case "file_offer": OnOffer(reader); break;
            case "file_accept": OnAccept(reader); break;
            case "file_decline": OnDecline(reader); break;
            case "file_flow": OnFlow(reader); break;
            case "file_complete": OnComplete(reader); break;
            case "file_complete_ack": OnCompleteAck(reader); break;
            case "file_cancel": OnCancel(reader); break;
            case "file_slots": OnSlots(reader); break;
            default: return false;
        }

        return true;
    }

    // ── Offer (receiver side) ─────────────────────────────────────────────────

    private void OnOffer(IFileControlReader r)
    {
        Action<string, string, long>? handler = null;
        string? notifyFileId = null, notifyName = null;
        long notifySize = 0;
        try
        {
            lock (_gate)
            {
                if (!IsEnabled)
                {
                    return;
                }

                var fileId = r.GetString("fileId");
                var name = r.GetString("name");
                if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(name))
                {
                    return;
                }

                var size = r.GetInt64("size") ?? 0L;
                var mime = r.GetString("mime") ?? string.Empty;
                // The slot is taken from the peer without range checking. A missing value becomes
                // slot 0.
                var slot = (int)(r.GetInt64("slot") ?? 0);
                var pathType = r.GetString("pathType") ?? "direct";

                var offerHandler = IncomingOfferHandler;
                // Auto-decline applies only when no handler is set. A set handler always wins over
                // AutoDeclineIncoming.
                if (offerHandler is null && AutoDeclineIncoming)
                {
                    var wiring = _wiring;
                    if (wiring is null) { return; }
                    wiring.SendControl("file_decline", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.ReceiverUnavailable,
                    });
                    return;
                }

                // This limit of 5 mirrors the sender's own limit. Offers beyond it are declined
                // and never appear in the incoming lane.
                if (InFlightIncomingLocked() >= FileTransferProtocol.Limits.MaxInFlightPerSide)
                {
                    var wiring = _wiring;
                    if (wiring is null) { return; }
                    wiring.SendControl("file_decline", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.UserCancelled,
                    });
                    return;
                }

                _incoming.Add(new MutableItem
                {
                    Id = fileId,
                    Name = name,
                    Size = size,
                    Mime = mime,
                    Direction = Direction.Incoming,
                    Slot = slot,
                    State = TransferStateKind.Offered,
                    Progress = 0.0,
                    OfferedPathType = pathType,
                });

                if (offerHandler is not null)
                {
                    handler = offerHandler;
                    notifyFileId = fileId;
                    notifyName = name;
                    notifySize = size;
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
            if (handler is not null && notifyFileId is not null)
            {
                // The offer handler runs outside _gate and after TransfersChanged. That way the
                // new row is already visible, and a handler that calls AcceptOffer or DeclineOffer
                // straight away can take the lock.
                handler(notifyFileId, notifyName ?? notifyFileId, notifySize);
            }
        }
    }

    // ── Accept (sender side) ──────────────────────────────────────────────────

    private void OnAccept(IFileControlReader r)
    {
        string? pumpFileId = null;
        try
        {
            lock (_gate)
            {
                var fileId = r.GetString("fileId");
                if (fileId is null)
                {
                    return;
                }

                if (!_sendStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
                if (item is null)
                {
                    return;
                }

                // Offer answered — the unanswered-offer watchdog has nothing left to guard.
                CancelOfferWatchdog(st);

                // Open the source file for reading.
                try
                {
                    // The source is opened only on Accept, not at offer time, so a declined or
                    // expired offer never holds a handle.
                    st.Handle = new FileStream(st.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch
                {
                    item.State = TransferStateKind.Failed;
                    item.DetailReason = "Couldn't read the file.";
                    _wiring?.SendControl("file_cancel", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.DiskError,
                    });
                    _sendStates.Remove(fileId);
                    _hashToFileId.Remove(st.FileIdHash);
                    return;
                }

                // Accepted turns into Sending when the first chunk or flow progress is recorded.
                item.State = TransferStateKind.Accepted;

                // Pump the first chunks after the lock is released.
                pumpFileId = fileId;
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }

        if (pumpFileId is not null)
        {
            // The pump runs after the lock is released because it re-acquires _gate itself.
            PumpSender(pumpFileId);
        }
    }

    // ── Decline ───────────────────────────────────────────────────────────────

    private void OnDecline(IFileControlReader r)
    {
        try
        {
            lock (_gate)
            {
                var fileId = r.GetString("fileId");
                if (fileId is null)
                {
                    return;
                }

                var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
                if (item is null)
                {
                    return;
                }

                var reason = r.GetString("reason") ?? FileTransferReasons.UserCancelled;
                item.State = TransferStateKind.Declined;
                item.DetailReason = reason;

                // State may already be gone if a cancel raced the decline. The item is still
                // marked Declined.
                if (_sendStates.TryGetValue(fileId, out var st))
                {
                    CancelOfferWatchdog(st);
                    SafeClose(st.Handle);
                    _sendStates.Remove(fileId);
                    _hashToFileId.Remove(st.FileIdHash);
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    // ── Flow control ──────────────────────────────────────────────────────────

    private void OnFlow(IFileControlReader r)
    {
        try
        {
            lock (_gate)
            {
                var fileId = r.GetString("fileId");
                if (fileId is null)
                {
                    return;
                }

                if (!_sendStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
                if (item is null)
                {
                    return;
                }

                // This guard rules out division by zero below. A zero-byte file gets no flow-based
                // progress.
                if (st.Size <= 0)
                {
                    return;
                }

                var ackedThrough = r.GetInt64("ackedThrough") ?? -1L;
                // ackedThrough is a 0-based chunk index of 16384-byte chunks, clamped to the file
                // size. For example, ackedThrough 2 gives (2+1)*16384 = 49152 bytes. A missing
                // value (-1) gives 0.
                var ackedBytes = Math.Min(
                    st.Size,
                    (ackedThrough + 1L) * FileTransferProtocol.Limits.ChunkBytes);

                // Progress is reported only for a transfer that has been accepted or is already
                // sending. A late flow message after completion, decline or cancel therefore
                // cannot move a terminal row.
                if (item.State is TransferStateKind.Accepted or TransferStateKind.Sending)
                {
                    item.State = TransferStateKind.Sending;
                    item.Progress = Math.Max(0.0, (double)ackedBytes / st.Size);
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    // ── Complete ──────────────────────────────────────────────────────────────

    private void OnComplete(IFileControlReader r)
    {
        var finalize = false;
        string? fileId = null;
        try
        {
            lock (_gate)
            {
                fileId = r.GetString("fileId");
                if (fileId is null)
                {
                    return;
                }

                if (!_receiveStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                // A repeated file_complete (e.g. a quiet sender re-sending after its
                // own send-ack watchdog fires) must not overwrite the SHA the finalize
                // pass is about to verify, nor re-arm a watchdog on a state that is
                // already being finalized. First-wins.
                if (st.PendingCompleteSha is not null)
                {
                    return;
                }

                // The hash is lowercased here and later compared ordinally against
                // Sha256HexOfFile's output. A missing sha256 becomes an empty string, which the
                // finalize check always rejects as a mismatch.
                st.PendingCompleteSha = (r.GetString("sha256") ?? string.Empty).ToLowerInvariant();

                // If every byte was already written before file_complete arrived, finalize at
                // once. Otherwise the last chunks are still in flight and the watchdog gives them
                // time to land.
                if (st.WrittenBytes >= st.Size)
                {
                    finalize = true;
                }
                else
                {
                    // Chunks still outstanding — start 30s watchdog for late chunks.
                    ArmCompleteWatchdogLocked(fileId, st);
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }

        if (finalize && fileId is not null)
        {
            FinalizeReceive(fileId);
        }
    }

    private void ArmCompleteWatchdogLocked(string fileId, ReceiveState st)
    {
        CancelWatchdog(st);
        var cts = new CancellationTokenSource();
        st.WatchdogCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var shouldFail = false;
            lock (_gate)
            {
                // The timer can fire just after a cancel that raced the delay. Rechecking the
                // token under the lock keeps a stale timer from failing a transfer that has since
                // been handled.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // The transfer fails only if it is still registered, complete was announced, and
                // bytes are still short. A transfer that finalized or was cleaned up in the
                // meantime is left alone.
                if (_receiveStates.TryGetValue(fileId, out var receiveState)
                    && receiveState.PendingCompleteSha is not null
                    && receiveState.WrittenBytes < receiveState.Size)
                {
                    shouldFail = true;
                }
            }

            if (shouldFail)
            {
                FailReceive(fileId, FileTransferReasons.LengthMismatch);
            }
        }, token);
    }

    /// <summary>Closes the handle, verifies length+SHA, then moves or fails.</summary>
    private void FinalizeReceive(string fileId)
    {
        string? failError = null;
        var movedToSaved = false;
        try
        {
            lock (_gate)
            {
                if (!_receiveStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                var item = _incoming.FirstOrDefault(i => i.Id == fileId);
                if (item is null || st.PendingCompleteSha is null)
                {
                    return;
                }

                CancelWatchdog(st);

                // Close the file handle so SHA reads and the move can happen.
                // Flush+close is file I/O → dispatched via RunIoBestEffort.
                var handle = st.Handle;
                st.Handle = null;
                try
                {
                    RunIoBestEffort(() =>
                    {
                        try { handle?.Flush(flushToDisk: true); }
                        catch { }
                        SafeClose(handle);
                    });
                }
                catch { }
                // This second close is a no-op if the dispatched action already disposed the
                // handle. It covers the case where the dispatcher never ran it.
                SafeClose(handle); // guard: if RunIo threw, close inline too

                // Length check (most common error path).
                if (st.WrittenBytes != st.Size)
                {
                    failError = FileTransferReasons.LengthMismatch;
                    FailReceiveLocked(fileId, failError, out _);
                    return;
                }

                // SHA256 check. Re-reading the whole part file is file I/O → dispatched
                // via RunIo so ConnectionService reads it after releasing _gate,
                // rather than inside the lock. `actualSha` is reassigned only when the
                // read action actually runs; it's `= string.Empty` on failure from the
                // start so the result is always definitely-assigned below.
                var actualSha = string.Empty;
                try
                {
                    RunIo(() => { actualSha = FileTransferProtocol.Sha256HexOfFile(st.PartPath) ?? string.Empty; });
                }
                catch
                {
                    actualSha = string.Empty;
                }

                // An empty expected or actual hash always fails. A read that never ran, or a
                // file_complete without sha256, cannot pass as a match.
                if (string.IsNullOrEmpty(st.PendingCompleteSha)
                    || !string.Equals(actualSha, st.PendingCompleteSha, StringComparison.Ordinal))
                {
                    failError = FileTransferReasons.Sha256Mismatch;
                    FailReceiveLocked(fileId, failError, out _);
                    return;
                }

                // Move part → final path, overwriting any existing file.
                // The move is file I/O → dispatched via RunIo; moveError capture lets
                // us branch on the outcome after the dispatched action has run.
                System.Exception? moveError = null;
                try
                {
                    RunIo(() =>
                    {
                        try
                        {
                            // With overwrite: true, an existing file at the chosen save path is
                            // replaced.
                            File.Move(st.PartPath, st.FinalPath, overwrite: true);
                        }
                        catch (System.Exception ex)
                        {
                            moveError = ex;
                        }
                    });
                }
                catch (System.Exception ex)
                {
                    // RunIo itself threw (e.g. dispatcher enqueue failure)
                    moveError = ex;
                }

                if (moveError is not null)
                {
                    failError = FileTransferReasons.DiskError;
                    FailReceiveLocked(fileId, failError, out _);
                    return;
                }

                // Success.
                item.State = TransferStateKind.Saved;
                item.Progress = 1.0;
                movedToSaved = true;

                var okPayload = new Dictionary<string, object?>
                {
                    ["fileId"] = fileId,
                    ["ok"] = true,
                };

                _wiring?.SendControl("file_complete_ack", okPayload);
                // Cleanup runs after the ack so the hash entry stays valid until the sender has
                // been told.
                CleanupReceiveLocked(fileId, st);
            }
        }
        finally
        {
            // Early returns from missing state raise no notification, because nothing changed.
            if (movedToSaved || failError is not null)
            {
                TransfersChanged?.Invoke();
            }
        }
    }

    private void FailReceive(string fileId, string error)
    {
        var fired = false;
        try
        {
            lock (_gate)
            {
                FailReceiveLocked(fileId, error, out fired);
            }
        }
        finally
        {
            if (fired)
            {
                TransfersChanged?.Invoke();
            }
        }
    }

    private void FailReceiveLocked(string fileId, string error, out bool fired)
    {
        fired = false;
        if (!_receiveStates.TryGetValue(fileId, out var st))
        {
            return;
        }

        var item = _incoming.FirstOrDefault(i => i.Id == fileId);
        if (item is null)
        {
            return;
        }

        CancelWatchdog(st);
        SafeClose(st.Handle);
        st.Handle = null;

        // Part-file deletion is file I/O → dispatched via RunIoBestEffort.
        // Close and sends stay inline; item + state updates are unconditional.
        var partPath = st.PartPath;
        RunIoBestEffort(() => SafeDelete(partPath));
        item.State = TransferStateKind.Failed;
        item.DetailReason = "Transfer failed.";

        _wiring?.SendControl("file_complete_ack", new Dictionary<string, object?>
        {
            ["fileId"] = fileId,
            ["ok"] = false,
            ["error"] = error,
        });
        CleanupReceiveLocked(fileId, st);
        fired = true;
    }

    // ── File complete ack (sender receives result) ────────────────────────────

    private void OnCompleteAck(IFileControlReader r)
    {
        try
        {
            lock (_gate)
            {
                var fileId = r.GetString("fileId");
                if (fileId is null)
                {
                    return;
                }

                var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
                if (item is null)
                {
                    return;
                }

                // Only an explicit ok:true counts as success. A missing or false value is a
                // failure.
                if (r.GetBool("ok") == true)
                {
                    item.State = TransferStateKind.Downloaded;
                    item.Progress = 1.0;
                }
                else
                {
                    item.State = TransferStateKind.Failed;
                    var error = r.GetString("error");
                    if (!string.IsNullOrEmpty(error))
                    {
                        Scry.Shared.Logging.DiagnosticLogBuffer.Shared.Warn(
                            "FileTransferService", $"file_complete_ack reported failure: {error} (fileId={fileId})");
                    }
                    item.DetailReason = "Couldn't verify the file after sending";
                }

                // Clean up send state on both outcomes.
                if (_sendStates.TryGetValue(fileId, out var st))
                {
                    SafeClose(st.Handle);
                    _sendStates.Remove(fileId);
                    _hashToFileId.Remove(st.FileIdHash);
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    // ── Cancel ────────────────────────────────────────────────────────────────

    private void OnCancel(IFileControlReader r)
    {
        try
        {
            lock (_gate)
            {
                var fileId = r.GetString("fileId");
                if (fileId is null)
                {
                    return;
                }

                var reason = r.GetString("reason") ?? FileTransferReasons.Disconnected;

                // Stop all in-flight operations.
                if (_sendStates.TryGetValue(fileId, out var sendSt))
                {
                    CancelOfferWatchdog(sendSt);
                    sendSt.Cancelled = true;
                    SafeClose(sendSt.Handle);
                    _sendStates.Remove(fileId);
                    _hashToFileId.Remove(sendSt.FileIdHash);
                }

                if (_receiveStates.TryGetValue(fileId, out var recvSt))
                {
                    CancelWatchdog(recvSt);
                    SafeClose(recvSt.Handle);
                    var recvPartPath = recvSt.PartPath;
                    RunIoBestEffort(() => SafeDelete(recvPartPath));
                    _receiveStates.Remove(fileId);
                    _hashToFileId.Remove(recvSt.FileIdHash);
                }

                // Only non-terminal items change state, so a cancel that arrives after Saved or
                // Downloaded leaves the final result visible.
                foreach (var item in _outgoing.Where(i => i.Id == fileId && !i.IsTerminal))
                {
                    item.State = TransferStateKind.Cancelled;
                    item.DetailReason = reason;
                }

                foreach (var item in _incoming.Where(i => i.Id == fileId && !i.IsTerminal))
                {
                    item.State = TransferStateKind.Cancelled;
                    item.DetailReason = reason;
                }
            }
        }
        finally
        {
            TransfersChanged?.Invoke();
        }
    }

    // ── Slots reconcile ───────────────────────────────────────────────────────

    /// <summary>
    /// Any non-terminal item the peer didn't list is cancelled with
    /// <see cref="FileTransferReasons.Disconnected"/>.
    /// </summary>
    private void OnSlots(IFileControlReader r)
    {
        var orphaned = new List<string>();
        try
        {
            lock (_gate)
            {
                // Any non-terminal id the peer did not list is cancelled here. A peer that sends
                // an empty list therefore cancels every transfer in flight on this side.
                var inflight = new HashSet<string>(r.GetStringArray("inflight"));

                foreach (var item in _outgoing.Concat(_incoming).Where(i => !i.IsTerminal))
                {
                    if (!inflight.Contains(item.Id))
                    {
                        orphaned.Add(item.Id);
                    }
                }

                // Ids are collected first and cancelled afterwards because CancelLocked changes
                // item state while the lanes are being enumerated.
                foreach (var id in orphaned)
                {
                    CancelLocked(id, FileTransferReasons.Disconnected);
                }
            }
        }
        finally
        {
            // Orphan cancellation must surface in the UI; otherwise the
            // snapshot goes stale until an unrelated notification arrives.
            if (orphaned.Count > 0)
            {
                TransfersChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Sends a <c>file_slots</c> reconcile message to the peer. The host calls this
    /// on every data-channel open so both sides agree on which transfers are in-flight.
    /// </summary>
    public void SendSlotReconcile()
    {
        lock (_gate)
        {
            var inflight = _outgoing
                .Where(i => !i.IsTerminal)
                .Concat(_incoming.Where(i => !i.IsTerminal))
                .Select(i => i.Id)
                .ToArray();

            var wiring = _wiring;
            if (wiring is null)
            {
                return;
            }

            wiring.SendControl("file_slots", new Dictionary<string, object?>
            {
                ["inflight"] = inflight,
                ["max"] = FileTransferProtocol.Limits.MaxInFlightPerSide,
            });
        }
    }

    /// <summary>
    /// Removes receive state from the map and clears the hash entry.
    /// Must be called with <c>_gate</c> held.
    /// </summary>
    private void CleanupReceiveLocked(string fileId, ReceiveState st)
    {
        CancelWatchdog(st);
        _receiveStates.Remove(fileId);
        _hashToFileId.Remove(st.FileIdHash);
    }

    // ── Chunk writing (receiver side) ─────────────────────────────────────────

    /// <summary>
    /// Entry point for each incoming binary chunk frame from the data channel.
    /// Writes the payload to the .part file and sends file_flow when due.
    /// </summary>
    public void HandleChunkFrame(byte[] frame)
    {
        var dirty = false;
        var finalize = false;
        string? finalizeFileId = null;
        try
        {
            lock (_gate)
            {
                if (!FileTransferProtocol.TryParseChunk(frame, out var fileIdHash, out var chunkIndex, out var payload))
                {
                    // Not a valid chunk frame; silently ignore.
                    return;
                }

                // Chunk frames carry only the 32-bit fileIdHash. Routing depends on each hash
                // mapping to exactly one live fileId, which is why OfferFile and AcceptOffer
                // reject collisions.
                if (!_hashToFileId.TryGetValue(fileIdHash, out var fileId))
                {
                    // Unknown hash; ignore (may arrive after session teardown).
                    return;
                }
                finalizeFileId = fileId;

                if (!_receiveStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                var item = _incoming.FirstOrDefault(i => i.Id == fileId);
                // A null Handle means the receive is already finalizing or failed. Chunks arriving
                // after that point are dropped, not written.
                if (item is null || st.Handle is null)
                {
                    return;
                }

                // Validate payload size.
                if (payload.Count > FileTransferProtocol.Limits.ChunkBytes
                    || st.WrittenBytes + payload.Count > st.Size)
                {
                    // Oversized or overflow chunk → abort.
                    CancelWatchdog(st);
                    SafeClose(st.Handle);
                    st.Handle = null;
                    var partPath = st.PartPath;
                    // File deletion is file I/O → dispatched via RunIoBestEffort
                    // (this is the per-chunk hot path — off the input thread
                    // when ConnectionService installs the hook).
                    RunIoBestEffort(() => SafeDelete(partPath));
                    item.State = TransferStateKind.Failed;
                    item.DetailReason = "Transfer failed.";

                    _wiring?.SendControl("file_complete_ack", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["ok"] = false,
                        ["error"] = FileTransferReasons.LengthMismatch,
                    });
                    CleanupReceiveLocked(fileId, st);
                    dirty = true;
                    return;
                }

                // File write — dispatched via RunIo so ConnectionService writes
                // it on the serial file executor instead of the WebRTC native
                // input thread. Captures an inline write
                // failure, mirroring FinalizeReceive's moveError pattern: a
                // dispatched action that fails without throwing simply writes
                // nothing (WrittenBytes/AckedThrough below stay un-updated).
                System.Exception? writeError = null;
                var chunkHandle = st.Handle;
                try
                {
                    RunIo(() =>
                    {
                        try
                        {
                            chunkHandle.Write(payload.Array!, payload.Offset, payload.Count);
                        }
                        catch (System.Exception ex)
                        {
                            writeError = ex;
                        }
                    });
                }
                catch (System.Exception ex)
                {
                    // RunIo itself threw (e.g. dispatcher enqueue failure)
                    writeError = ex;
                }

                if (writeError is not null)
                {
                    CancelWatchdog(st);
                    SafeClose(st.Handle);
                    st.Handle = null;
                    var partPath = st.PartPath;
                    RunIoBestEffort(() => SafeDelete(partPath));
                    item.State = TransferStateKind.Failed;
                    item.DetailReason = "Couldn't write to disk.";

                    // A write failure sends file_cancel with a disk error, not a complete_ack. The
                    // sender then stops pumping through OnCancel.
                    _wiring?.SendControl("file_cancel", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["reason"] = FileTransferReasons.DiskError,
                    });
                    CleanupReceiveLocked(fileId, st);
                    dirty = true;
                    return;
                }

                // These counters advance only after a successful write, so a failed write never
                // counts bytes as received.
                st.WrittenBytes += payload.Count;
                // AckedThrough takes the latest chunk's index as given. Correct values rely on
                // chunks arriving in order on the channel.
                st.AckedThrough = (long)chunkIndex;

                // For a zero-size transfer the item stays in Saving, because progress cannot be
                // computed.
                if (st.Size > 0)
                {
                    item.State = TransferStateKind.Receiving;
                    item.Progress = Math.Min(1.0, (double)st.WrittenBytes / st.Size);
                    dirty = true;
                }

                // Send file_flow at most 4 Hz.
                var now = DateTime.UtcNow;
                // This throttles file_flow to at most one message every 0.25 s per transfer.
                // DateTime.MinValue as the initial value makes the first chunk always send one.
                if ((now - st.LastFlowSentAt).TotalSeconds >= 0.25)
                {
                    st.LastFlowSentAt = now;
                    _wiring?.SendControl("file_flow", new Dictionary<string, object?>
                    {
                        ["fileId"] = fileId,
                        ["ackedThrough"] = st.AckedThrough,
                    });
                }

                if (st.PendingCompleteSha is not null && st.WrittenBytes >= st.Size)
                {
                    // Finalize runs only when both conditions hold: file_complete has already
                    // arrived (PendingCompleteSha set) and every expected byte is on disk.
                    // Whichever of the two events comes last triggers it, so OnComplete and this
                    // chunk path together cover both arrival orders.
                    finalize = true;
                }
            }
        }
        finally
        {
            // TransfersChanged is skipped here when finalizing, because FinalizeReceive raises its
            // own notification after the Saved or Failed transition.
            if (dirty && !finalize)
            {
                TransfersChanged?.Invoke();
            }
        }

        if (finalize && finalizeFileId is not null)
        {
            FinalizeReceive(finalizeFileId);
        }
    }

    // ── Relay-cap refusal ────────────────────────────────────────────────────

    /// <summary>
    /// Called by the host/iPad when the transport path changes (e.g. falls back
    /// to TURN mid-transfer). Any non-terminal transfer over 2 GiB is cancelled
    /// with <c>reason = too_large</c> if the path is relayed.
    /// </summary>
    public void TransportPathChanged()
    {
        var cancelled = new List<string>();
        try
        {
            lock (_gate)
            {
                var wiring = _wiring;
                if (wiring is null) { return; }

                if (!wiring.IsRelayed())
                {
                    return;
                }

                foreach (var item in _outgoing.Concat(_incoming).Where(i => !i.IsTerminal))
                {
                    // The threshold is 2 GiB (2147483648 bytes). Only non-terminal items over it
                    // are cancelled, and only when the new path is relayed.
                    if (item.Size > 2147483648L)
                    {
                        cancelled.Add(item.Id);
                    }
                }

                // Cancellation is deferred until after the scan, for the same reason as in
                // OnSlots.
                foreach (var id in cancelled)
                {
                    CancelLocked(id, FileTransferReasons.TooLarge);
                }
            }
        }
        finally
        {
            if (cancelled.Count > 0)
            {
                TransfersChanged?.Invoke();
            }
        }
    }

    // ── Sender side: chunk streaming ──────────────────────────────────────────

    private void PumpSender(string fileId)
    {
        var dirty = false;
        var doneReading = false;
        try
        {
            lock (_gate)
            {
                if (!_sendStates.TryGetValue(fileId, out var st))
                {
                    return;
                }

                var wiring = _wiring;
                var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
                if (wiring is null || item is null)
                {
                    return;
                }

                // The flag is cleared before any early return, so a later backpressure stall can
                // schedule a new resume poll.
                st.PumpScheduled = false;

                if (st.Cancelled || st.Handle is null)
                {
                    return;
                }

                var buf = new byte[FileTransferProtocol.Limits.ChunkBytes];
                // The loop sends chunks until the whole size is sent, or until the channel backs
                // up, a read fails, or a send fails. SentBytes and NextChunkIndex persist across
                // pumps, so a resumed pump continues where the last one stopped.
                while (st.SentBytes < st.Size)
                {
                    // A chunk the peer won't be able to buffer is worse than a
                    // deferred one — checked before reading so
                    // nothing is consumed for a chunk we don't intend to send yet.
                    if (wiring.BufferedAmount() > 8388608UL)
                    {
                        ScheduleResumeLocked(fileId);
                        return;
                    }

                    // Every chunk is 16384 bytes except possibly the last. For example, a
                    // 40000-byte file is sent as 16384, 16384 and 7232.
                    var toRead = (int)Math.Min(
                        FileTransferProtocol.Limits.ChunkBytes,
                        st.Size - st.SentBytes);

                    int bytesRead;
                    try
                    {
                        bytesRead = st.Handle.Read(buf, 0, toRead);
                    }
                    catch
                    {
                        bytesRead = 0;
                    }

                    // A read that returns 0 before Size bytes means the file shrank since the
                    // offer. It is treated as a disk error, the same as a thrown read.
                    if (bytesRead <= 0)
                    {
                        FailSendLocked(fileId, FileTransferReasons.DiskError);
                        dirty = true;
                        return;
                    }

                    // The shared buffer is passed as-is only for a full chunk. A short final read
                    // is copied to an exact-length array so the frame length matches the bytes
                    // read.
                    var payload = bytesRead == buf.Length ? buf : buf.AsSpan(0, bytesRead).ToArray();
                    var frame = FileTransferProtocol.ChunkFrame(st.FileIdHash, st.NextChunkIndex, payload);
                    if (!wiring.SendChunk(frame))
                    {
                        FailSendLocked(fileId, FileTransferReasons.Disconnected);
                        dirty = true;
                        return;
                    }

                    st.NextChunkIndex++;
                    st.SentBytes += bytesRead;

                    if (st.Size > 0)
                    {
                        item.State = TransferStateKind.Sending;
                        item.Progress = Math.Min(1.0, (double)st.SentBytes / st.Size);
                        dirty = true;
                    }
                }

                if (st.SentBytes >= st.Size)
                {
                    // Close the source file — all bytes have been sent.
                    SafeClose(st.Handle);
                    st.Handle = null;
                    doneReading = true;
                }
            }
        }
        finally
        {
            if (dirty)
            {
                TransfersChanged?.Invoke();
            }
        }

        if (doneReading)
        {
            // All chunks handed to SendChunk, but the native data-channel queue may
            // still be draining. Wait for BufferedAmount() to hit 0 before sending
            // file_complete, so the receiver can't finalize before the last chunks
            // are actually delivered (otherwise they look like a late arrival and
            // never complete).
            DrainThenComplete(fileId);
        }
    }

    /// <summary>
    /// Polls <c>BufferedAmount()</c> until the outbound data-channel queue is empty,
    /// then sends file_complete with the SHA256.
    /// Called after all chunks have been handed to SendChunk.
    /// </summary>
    private void DrainThenComplete(string fileId)
    {
        _ = Task.Run(async () =>
        {
            string? path;
            while (true)
            {
                lock (_gate)
                {
                    if (!_sendStates.TryGetValue(fileId, out var st) || st.Cancelled)
                    {
                        return;
                    }

                    var wiring = _wiring;
                    var buffered = wiring is null ? 0UL : wiring.BufferedAmount();
                    // file_complete waits until the outbound queue is empty. The receiver should
                    // see every chunk before complete; otherwise it arms its 30 s late-chunk
                    // watchdog.
                    if (buffered == 0)
                    {
                        path = st.Path;
                        break;
                    }
                }
                // The poll has no upper bound. It ends only on an empty buffer, a missing wiring,
                // or the send state being removed or cancelled.
                await Task.Delay(50);
            }

            // The SHA is computed outside _gate so the full-file read does not block other
            // transfers. State is rechecked afterwards because the send may have been cancelled
            // during the hash.
            var sha = FileTransferProtocol.Sha256HexOfFile(path!) ?? string.Empty;
            lock (_gate)
            {
                if (!_sendStates.TryGetValue(fileId, out var st) || st.Cancelled)
                {
                    return;
                }

                _wiring?.SendControl("file_complete", new Dictionary<string, object?>
                {
                    ["fileId"] = fileId,
                    ["sha256"] = sha,
                });
            }
        });
    }

    /// <summary>Aborts a send (disk/disconnect error): sends file_cancel and disposes handle.</summary>
    private void FailSendLocked(string fileId, string error)
    {
        if (_sendStates.TryGetValue(fileId, out var st))
        {
            st.Cancelled = true;
            SafeClose(st.Handle);
            _sendStates.Remove(fileId);
            _hashToFileId.Remove(st.FileIdHash);
        }

        var item = _outgoing.FirstOrDefault(i => i.Id == fileId);
        if (item is not null && !item.IsTerminal)
        {
            item.State = TransferStateKind.Failed;
            item.DetailReason = "Transfer failed.";
        }

        _wiring?.SendControl("file_cancel", new Dictionary<string, object?>
        {
            ["fileId"] = fileId,
            ["reason"] = error,
        });
    }

    /// <summary>
    /// Schedules a resume-poll if one isn't already pending. Must be called with
    /// <c>_gate</c> held.
    /// </summary>
    private void ScheduleResumeLocked(string fileId)
    {
        if (!_sendStates.TryGetValue(fileId, out var st) || st.PumpScheduled)
        {
            return;
        }

        st.PumpScheduled = true;

        _ = Task.Run(async () =>
        {
            while (true)
            {
                bool done;
                lock (_gate)
                {
                    if (!_sendStates.TryGetValue(fileId, out var sendState) || sendState.Cancelled)
                    {
                        return;
                    }

                    var wiring = _wiring;
                    // The resume threshold is 1 MiB. A missing wiring also counts as done, so
                    // PumpSender runs and exits through its own null check instead of this poll
                    // looping forever.
                    done = wiring is null || wiring.BufferedAmount() <= 1048576UL;
                }

                if (done)
                {
                    // PumpSender is called outside _gate because it takes the lock itself.
                    PumpSender(fileId);
                    return;
                }

                await Task.Delay(50);
            }
        });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Disposes a FileStream if non-null, ignoring all exceptions.</summary>
    private static void SafeClose(FileStream? handle)
    {
        try
        {
            handle?.Dispose();
        }
        catch
        {
            // Best-effort cleanup; ignore disposal errors.
        }
    }

    /// <summary>Deletes a file if it exists, ignoring all exceptions and non-existent paths.</summary>
    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup; ignore deletion errors.
        }
    }

    /// <summary>Cancels the watchdog CancellationTokenSource if one is active, ignoring exceptions.</summary>
    private static void CancelWatchdog(ReceiveState st)
    {
        try
        {
            st.WatchdogCts?.Cancel();
        }
        catch
        {
            // Best-effort cancellation; ignore cancellation errors.
        }

        st.WatchdogCts = null;
    }

    /// <summary>Maps a file extension to a MIME type (or empty string if unknown).</summary>
    private static string MimeForExtension(string ext) => ext.ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".doc" or ".docx" => "application/msword",
        ".xls" or ".xlsx" => "application/vnd.ms-excel",
        _ => string.Empty,
    };

    // ── TransferItem ──────────────────────────────────────────────────────────

    /// <summary>
    /// Immutable snapshot of a file transfer. Host/iPad UI wraps it for list display.
    /// </summary>
    public sealed record TransferItem(
        string Id,
        string Name,
        long Size,
        string Mime,
        Direction Direction,
        int Slot,
        TransferStateKind State,
        double Progress,
        string? DetailReason)
    {
        /// <summary>True when the transfer has completed (success or failure).</summary>
        public bool IsTerminal
            => State is TransferStateKind.Downloaded or TransferStateKind.Saved
                or TransferStateKind.Declined or TransferStateKind.Cancelled
                or TransferStateKind.Failed;
    }

    /// <summary>Outgoing or incoming transfer direction.</summary>
    public enum Direction { Outgoing, Incoming }

    /// <summary>Transfer lifecycle states.</summary>
    public enum TransferStateKind
    {
        Offered,
        Accepted,
        Sending,
        /// <summary>Sender's "upload complete" state, set when the receiver's
        /// file_complete_ack reports ok:true (the receiver has verified size+SHA,
        /// not merely that the sender's RTCDataChannel send queue drained).</summary>
        Downloaded,  // sender sees this label instead of Saved
        Saving,
        Receiving,
        Saved,
        Declined,
        Cancelled,
        Failed,
    }

    // ── Internal state classes ────────────────────────────────────────────────

    /// <summary>Mutable view of a transfer item, updated during the transfer lifecycle.</summary>
    private sealed class MutableItem
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required long Size { get; init; }
        public required string Mime { get; init; }
        public required Direction Direction { get; init; }
        public int Slot { get; set; }
        public TransferStateKind State { get; set; }
        public double Progress { get; set; }
        public string? DetailReason { get; set; }

        /// <summary>
        /// Path type at the time the offer was sent ("direct" or "relayed").
        /// Stored so AcceptOffer can apply the stricter-wins re-check
        /// regardless of the receiver's own path.
        /// </summary>
        public required string OfferedPathType { get; init; }

        public bool IsTerminal
            => State is TransferStateKind.Downloaded or TransferStateKind.Saved
                or TransferStateKind.Declined or TransferStateKind.Cancelled
                or TransferStateKind.Failed;

        /// <summary>Converts to an immutable TransferItem for public snapshots.</summary>
        public TransferItem Snapshot() => new(
            Id,
            Name,
            Size,
            Mime,
            Direction,
            Slot,
            State,
            Progress,
            DetailReason);
    }

    /// <summary>Per-send-file mutable state (file stream, chunk counter, sent bytes).</summary>
    private sealed class SendState
    {
        public required string Path { get; init; }
        public required long Size { get; init; }
        public required uint FileIdHash { get; init; }

        /// <summary>Non-null until the transfer completes or is cancelled.</summary>
        public FileStream? Handle { get; set; }

        public ulong NextChunkIndex { get; set; }
        public long SentBytes { get; set; }
        public bool Cancelled { get; set; }

        /// <summary>True while a resume-poll Task is running; prevents double-pump scheduling.</summary>
        public bool PumpScheduled { get; set; }

        /// <summary>Cancels the unanswered-offer watchdog once an Accept/Decline arrives.</summary>
        public CancellationTokenSource? OfferWatchdogCts { get; set; }
    }

    /// <summary>Per-receive-file mutable state (file stream, byte count, watchdog).</summary>
    private sealed class ReceiveState
    {
        public required string FinalPath { get; init; }
        public required string PartPath { get; init; }
        public required long Size { get; init; }
        public required uint FileIdHash { get; init; }

        /// <summary>Non-null until the transfer completes or fails.</summary>
        public FileStream? Handle { get; set; }

        public long WrittenBytes { get; set; }
        public long AckedThrough { get; set; } = -1;

        public DateTime LastFlowSentAt { get; set; } = DateTime.MinValue;
        public string? PendingCompleteSha { get; set; }

        /// <summary>Cancels the 30s watchdog on success or early failure.</summary>
        public CancellationTokenSource? WatchdogCts { get; set; }
    }
}
