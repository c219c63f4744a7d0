/*
 * Tracks file offers still awaiting an answer, keyed by file id, with the latest update for each.
 * One lock guards both dictionaries, so every call sees them in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScryLinuxHost.Shared.Ipc;

namespace Scry.Services;

/// <summary>
/// The host-side record of the file offers currently outstanding, with their latest updates.
/// </summary>
internal sealed class OutstandingFileOffers
{
  private readonly object _gate = new();
  private readonly Dictionary<string, HostFileOfferBody> _offers = new(StringComparer.Ordinal);
  private readonly Dictionary<string, HostFileUpdateBody> _updates = new(StringComparer.Ordinal);

  public void Offered(HostFileOfferBody offer)
  {
    lock (_gate)
    {
      // A repeated id replaces the earlier offer but keeps its stored update.
      _offers[offer.FileId] = offer;
    }
  }

  public void Moved(HostFileUpdateBody update)
  {
    lock (_gate)
    {
      // A terminal or non-"offered" state ends the offer, so both entries go; an unknown id is a
      // no-op.
      if (update.Terminal || !string.Equals(update.State, "offered", StringComparison.Ordinal))
      {
        _offers.Remove(update.FileId);
        _updates.Remove(update.FileId);
        return;
      }

      // Updates for ids never offered are dropped, keeping _updates keyed within _offers.
      if (_offers.ContainsKey(update.FileId)) _updates[update.FileId] = update;
    }
  }

  public bool IsOutstanding(string fileId) { lock (_gate) { return _offers.ContainsKey(fileId); } }

  public (HostFileOfferBody[] Offers, HostFileUpdateBody[] Updates) Snapshot()
  {
    // Copied under the lock, so callers can iterate without holding it.
    lock (_gate) return (_offers.Values.ToArray(), _updates.Values.ToArray());
  }

  /// <summary>Forgets everything and returns what was outstanding.</summary>
  public HostFileOfferBody[] TakeAll()
  {
    lock (_gate)
    {
      var all = _offers.Values.ToArray();
      _offers.Clear();
      _updates.Clear();
      return all;
    }
  }
}
