using System;
using System.Collections.Generic;
using System.Linq;

namespace Scry.Shell;

/// <summary>
/// The Computers list's order state: the account's order, and the local order a move produced
/// while its save has not settled.
/// </summary>
public sealed class DeviceOrderState
{
    private IReadOnlyList<string> _accountOrder = Array.Empty<string>();
    private IReadOnlyList<string> _localOrder;
    private bool _saveFailed;

    /// <summary>True while a local order is held: the list is pinned to it.</summary>
    public bool IsDirty => _localOrder is not null;

    /// <summary>True when the last save settled on a non-success while a local order was held; cleared by the next read, a new move, a successful save, or a reset.</summary>
    public bool SaveFailed => _saveFailed;

    /// <summary>The order to apply to the devices: the local order while dirty, else the account's.</summary>
    public IReadOnlyList<string> EffectiveOrder => _localOrder ?? _accountOrder;

    /// <summary>A settled list read: always becomes the account order; after a failed save it also drops the local order.</summary>
    public void OnRead(IReadOnlyList<string> accountOrder)
    {
        _accountOrder = accountOrder ?? Array.Empty<string>();
        // The read drops the local order only after a failed save. While a save is pending, the
        // list stays pinned to the user's move.
        if (_saveFailed)
        {
            _saveFailed = false;
            _localOrder = null;
        }
    }

    /// <summary>A move the user made (keyboard or drag): the displayed ids become the local order, dirty.</summary>
    public void OnLocalMove(IReadOnlyList<string> displayedIds)
    {
        _localOrder = displayedIds.ToArray();
        _saveFailed = false;
    }

    /// <summary>A settled save: the returned order is what the account now holds.</summary>
    public void OnSaved(IReadOnlyList<string> accountOrder)
    {
        // This copies the order, so it throws on null. Saved always passes the sent ids in place
        // of a null order.
        _accountOrder = accountOrder.ToArray();
        _localOrder = null;
        _saveFailed = false;
    }

    /// <summary>A settled save failure: the displayed order is kept.</summary>
    public void OnSaveFailed()
    {
        // With no local order held, for example after a reset, a failure leaves SaveFailed false.
        if (_localOrder is not null) _saveFailed = true;
    }

    /// <summary>Account change / sign-out / relaunch: no order at all.</summary>
    public void Reset()
    {
        _accountOrder = Array.Empty<string>();
        _localOrder = null;
        _saveFailed = false;
    }
}
