using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Scry.Services;

using static DisplayArrange;

/// <summary>
/// The viewer's half of the display arrangement panel. It answers three questions for the panel:
/// <list type="bullet">
/// <item><description><b>Available</b> - outside a support session, when the host's features and inventory allow arranging.</description></item>
/// <item><description><b>Apply</b> - <b>at most one request in flight</b>. A second Apply while a first is unanswered is
/// refused here, not queued: two concurrent restarts would fight.</description></item>
/// <item><description><b>Undo</b> - exactly one level, the last inventory this session applied over. It is dropped when
/// the connection moves to another device, enters a support session, or the session ends.</description></item>
/// </list>
/// Every member takes one lock, so the host's reader thread and the app thread can both call in.
/// </summary>
public sealed class DisplayArrangeSession
{
    /// <summary>While an inventory follows a success, this is how long to wait before giving up on it (the <c>state</c> frame went out first by contract).</summary>
    public static readonly TimeSpan InventoryWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The whole answer budget. Past this with no answer at all, the request is dropped and the error line says "Failed".
    /// </summary>
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);

    private readonly Func<string,bool> _send;
    private readonly object _gate = new();

    // touched by the host's reader thread and the app thread
    private IReadOnlyCollection<string> _features;
    private bool _support;
    private string _deviceId;

    private Layout _host;
    private bool _applying;
    private bool _awaitingInventory;
    private TimeSpan _since;
    private Layout _sent;
    private Layout _beforeSent;       // the inventory the show replaced, promoted to undo if the request succeeds
    private bool _sentIsUndo;
    private Layout _undo;             // the single level of undo
    private string _error;
    private HostKeyTranslator.HostPlatformKind _platform = HostKeyTranslator.HostPlatformKind.Unknown;   // the platform the error lines are worded for; Unknown never replaces a known one

    /// <param name="send">Puts one wire line on the connected host's channel. False when there is nothing to send on (the stream dropped) or the write failed.</param>
    public DisplayArrangeSession(Func<string,bool> send) => _send = send;

    /// <summary>Raised whenever anything the menu shows changed.</summary>
    public event System.Action Changed;

    /// <summary>The host has ended the session: the visual closes it.</summary>
    public event System.Action CloseRequested;

    /// <summary>True when Apply can be offered: not a support session, and the host's features and inventory allow arranging.</summary>
    public bool Available { get { lock(_gate) return !_support && DisplayArrange.CanArrange(_features,_host); } }

    /// <summary>The last inventory of the connected host, or null before one has arrived.</summary>
    public Layout HostLayout { get { lock(_gate) return _host; } }

    /// <summary>True while a request the host is meant to apply has no answer yet.</summary>
    public bool Applying { get { lock(_gate) return _applying; } }

    /// <summary>The last failure's line, or null.</summary>
    public string Error { get { lock(_gate) return _error; } }

    /// <summary>True when one level of undo is available.</summary>
    public bool CanUndo { get { lock(_gate) return _undo != null; } }

    /// <summary>
    /// The exact layout of the request currently in flight, or null. The panel uses it to keep its working
    /// draft while a request is in flight: host inventories are noisy during apply/fallback, and rebuilding the draft
    /// from them erased the viewer's just-made move before the answer arrived.
    /// </summary>
    public Layout Sent { get { lock(_gate) return _sent; } }

    /// <summary>
    /// A connection was made (or re-made). The pending request is dropped; the undo survives only a reconnect to the
    /// same device outside a support session.
    /// </summary>
    public void BeginConnection(string deviceId,bool support)
    {
        lock(_gate)
        {
            // Any other device, or any support session, drops the undo; only a reconnect to the
            // same device outside support keeps it. The comparison is ordinal, so ids differing
            // only in case count as different devices.
            if(!string.Equals(deviceId,_deviceId,System.StringComparison.Ordinal) || support) _undo=null;
            _deviceId=deviceId;
            _support=support;
            _features=null;
            _host=null;
            // Features and inventory are cleared too, so Available stays false until the new host
            // reports again.
            ClearRequest();
            _error=null;
        }
        // Raised outside the lock so handlers can read the properties without waiting on the gate.
        Changed?.Invoke();
    }

    /// <summary>The host ended the session: the request and the undo are gone, and the panel is asked to close.</summary>
    public void SessionEnded()
    {
        lock(_gate)
        {
            _undo=null;
            _features=null;
            _host=null;
            _deviceId=null;
            ClearRequest();
            _error=null;
        }
        Changed?.Invoke();
        // Changed goes out before CloseRequested, so the panel sees the cleared state before it is
        // asked to close.
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// The host's feature list arrived. A real platform the host named is remembered, and an
    /// <see cref="HostKeyTranslator.HostPlatformKind.Unknown"/> never erases it.
    /// </summary>
    public void OnHostInfo(IReadOnlyCollection<string> features,HostKeyTranslator.HostPlatformKind platform)
    {
        lock(_gate)
        {
            _features=features;
            if(platform!=HostKeyTranslator.HostPlatformKind.Unknown) _platform=platform;
        }
        Changed?.Invoke();
    }

    /// <summary>Set the platform the error lines are worded for. <see cref="HostKeyTranslator.HostPlatformKind.Unknown"/> is ignored.</summary>
    public void SetPlatform(HostKeyTranslator.HostPlatformKind platform)
    {
        if(platform==HostKeyTranslator.HostPlatformKind.Unknown) return;
        lock(_gate) _platform=platform;
    }

    /// <summary>
    /// An inventory arrived. When it follows a successful state, it completes the request.
    /// </summary>
    public void OnInventory(Layout layout)
    {
        lock(_gate)
        {
            _host=layout;
            // Any inventory arriving after a success completes the request, whatever layout it
            // carries.
            if(_awaitingInventory) ClearRequest();
        }
        Changed?.Invoke();
    }

    /// <summary>Send the panel's draft. False when a request is already in flight, there is no inventory, the draft is identical to the host or no longer fits its displays, or the send failed.</summary>
    public bool Apply(Layout draft,TimeSpan now) => Send(draft,now,false);

    /// <summary>
    /// Restore the inventory the last arrange replaced. False when there is nothing to undo or the request can't be sent.
    /// </summary>
    public bool Undo(TimeSpan now)
    {
        Layout restore;
        // Only the snapshot is taken under the lock; Send checks again, so an undo dropped in
        // between fails there instead of being sent stale.
        lock(_gate) restore=_undo;
        return restore!=null && Send(restore,now,true);
    }

    private bool Send(Layout draft,TimeSpan now,bool undo)
    {
        string request=null;
        lock(_gate)
        {
            // This is the single in-flight rule: a second request is refused here, not queued.
            if(_applying || _host==null) return false;
            // An undo may equal the current inventory and is still sent; only a fresh draft
            // identical to the host is refused.
            if(!undo && draft.SameAs(_host)) return false;
            // The draft is checked against the ids of the latest inventory, so a draft built
            // before the displays changed is caught here.
            if(Validate(draft,System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(_host.Displays,d=>d.Id)))!=Problem.None)
            {
                _error="The displays changed. Try again."; // the panel usually already prevented this; a stale click lands here
            }
            else
            {
                request=RequestJson(draft);
                _applying=true;
                _awaitingInventory=false; // another supervised state means the earlier success wasn't the last one
                _since=now;
                _sent=draft.Normalised();
                // The inventory being replaced is kept; it becomes the undo only if the host
                // reports success.
                _beforeSent=_host;
                _sentIsUndo=undo;
                _error=null;
            }
        }
        // The send runs outside the lock because the callback writes to the channel and may block
        // or throw.
        bool ok=false;
        if(request!=null)
        {
            try { ok=_send(request); }
            catch { ok=false; }
            // A refused or throwing send releases the in-flight slot at once, so Apply can be
            // offered again.
            if(!ok) lock(_gate) { ClearRequest(); _error=Strings.Failed(_platform); }
        }
        Changed?.Invoke();
        return ok;
    }

    /// <summary>An outcome arrived for the connected host. A failure shows its detail; a success waits for the inventory that follows.</summary>
    public void OnState(State state,TimeSpan now)
    {
        lock(_gate)
        {
            // A state that arrives with nothing in flight, or after a timeout cleared the request,
            // is ignored.
            if(!_applying) return;
            if(state.Ok)
            {
                // A successful undo empties the undo slot, so there is only ever one level and
                // undoing twice does not toggle back and forth.
                _undo=_sentIsUndo ? null : _beforeSent;
                _awaitingInventory=true;
                // The clock restarts here: from now on the shorter InventoryWait applies instead
                // of AnswerTimeout.
                _since=now;
            }
            else
            {
                _error=DetailText(state.Detail,_platform);
                ClearRequest();
            }
        }
        Changed?.Invoke();
    }

    /// <summary>The answer is overdue on one of two clocks: no inventory after a success, or no answer at all within <see cref="AnswerTimeout"/>.</summary>
    public void Tick(TimeSpan now)
    {
        bool changed=false;
        lock(_gate)
        {
            // A missing inventory after a success clears the request without an error, because the
            // change already succeeded.
            if(_applying && _awaitingInventory && now-_since>=InventoryWait)
            {
                ClearRequest(); changed=true;
            }
            else if(_applying && !_awaitingInventory && now-_since>=AnswerTimeout)
            {
                // With no answer at all within AnswerTimeout, the request is dropped and marked
                // failed.
                ClearRequest(); _error=Strings.Failed(_platform); changed=true;
            }
        }
        if(changed) Changed?.Invoke();
    }

    /// <summary>Clear the error line - the panel calls this when the viewer acts again there.</summary>
    public void ClearError() { lock(_gate) _error=null; }

    /// <summary>
    /// Callers hold _gate; the error line is left alone so each caller decides it.
    /// </summary>
    private void ClearRequest()
    {
        _applying=false;
        _awaitingInventory=false;
        _sent=null;
        _beforeSent=null;
        _sentIsUndo=false;
    }
}
