namespace Scry.Client;
 
/* "Second display" slot routing.
 *
 * The host's offer carries one video transceiver per requested slot, in offer
 * order, and nothing of what each transceiver shows. Only `second_display_state`
 * says which transceiver is the second display's: its mid names it.
 *
 * After an open (`BeginOpen`), and before the host's first reading arrives, every
 * transceiver other than the main target already decoded is dropped. Decoding it
 * would put the picture that is about to become the second display's into the
 * main decode slot. Any reading, on or off, ends that hold, and so does
 * `CancelOpen`.
 *
 * A transceiver that a reading stops naming is retired. Its frames are dropped
 * until the next offer, or until a reading names it again. Every other
 * transceiver is the main picture.
 */
public sealed class SecondDisplayRouter
{
	private readonly object _sync = new();
	private IReadOnlyList<string> _mids = Array.Empty<string>();
	private string? _secondMid;           // the transceiver reported showing the second display
	private string? _retiredMid;          // the last second transceiver - dropped until the next offer
	/// <summary>
	/// This stays across OnOffer and Reset and is only ever added to, so CountsText reports every
	/// frame routed since construction.
	/// </summary>
	private readonly Dictionary<(int Index, VideoRoute Route), int> _counts = new();
	// The main target is the last transceiver routed to the main picture. While an
	// open awaits its reading, every other transceiver is dropped.
	private string? _mainMid;             // the main target - the first display's picture
	private bool _mainKnown;              // a Main route has been seen this negotiation
	private bool _awaiting;               // an open is waiting for the host's first reading
	public string? SecondMid
	{
		get { lock (_sync) return _secondMid; }
	}

	// The transceivers the offer actually contains - the one place a received mid is
	// believed. Everything downstream treats this list as the gate for `mid`.
	public void OnOffer(IReadOnlyList<string> videoMids)
	{
		lock (_sync)
		{
			// The list is copied, so a caller that later mutates its own list does not change
			// which mid an index maps to.
			_mids = videoMids.ToArray();
			// A fresh offer is a fresh negotiation - a retired transceiver is not
			// carried into it.
			_retiredMid = null;
		}
	}

	// The user asked to open the second display - the host has not been heard from
	// yet, so other transceivers are held until its first reading.
	public void BeginOpen() { lock (_sync) _awaiting = true; }
	public void CancelOpen() { lock (_sync) _awaiting = false; }

	public void OnState(SecondDisplayState state)
	{
		lock (_sync)
		{
			// Any reading - on or off - ends the open's hold.
			_awaiting = false;
			// Only an on-reading names a second transceiver; an off-reading clears it.
			string? candidate = state.Showing ? state.Mid : null;
			// A switch retires the transceiver that was second.
			if (_secondMid != null && candidate != _secondMid)
			{
				// Only the most recent former second is remembered. A second switch overwrites it,
				// so the older retiree goes back to being routed as main.
				_retiredMid = _secondMid;
			}
			// Re-promoting a retiree (we went back) makes it second again.
			if (candidate != null && _retiredMid == candidate)
			{
				_retiredMid = null;
			}
			_secondMid = candidate;
		}
	}

	// A connection is going away - drop the names that indexed its transceivers.
	public void Reset()
	{
		lock (_sync)
		{
			_mids = Array.Empty<string>();
			_secondMid = null;
			_retiredMid = null;
			_mainMid = null;
			_mainKnown = false;
			_awaiting = false;
		}
	}

	// Verifier hook: the transceiver at an offer position.
	public string? MidOf(int index)
	{
		// Out-of-range and negative positions return null rather than throwing.
		lock (_sync) return index >= 0 && index < _mids.Count ? _mids[index] : null;
	}

	// Verifier hook expecting exactly one main decode.
	internal string CountsText()
	{
		lock (_sync)
			return string.Join(", ",
				_counts.OrderBy(k => k.Key.Index).Select(k => $"{k.Key.Index}->{k.Key.Route}:{k.Value}"));
	}

	// Where this transceiver's samples go - consulted once per decoded frame. A
	// transceiver that is neither the second one nor a retiree is the main picture,
	// with one standing exception below.
	public VideoRoute Route(int index)
	{
		lock (_sync)
		{
			VideoRoute result = RouteLocked(index);
			// Counts are keyed by offer position and route, so one position decoded both as Main
			// and as Drop shows up as two entries in CountsText.
			_counts[(index, result)] = _counts.TryGetValue((index, result), out int c) ? c + 1 : 1;
			return result;
		}
	}

	private VideoRoute RouteLocked(int index)
	{
		// An index outside the current offer has no mid and is treated as null. It is never second
		// or retired, so it falls through to the main-picture rules.
		string? mid = index >= 0 && index < _mids.Count ? _mids[index] : null;
		if (_secondMid != null && mid == _secondMid)
		{
			return VideoRoute.Second;
		}
		if (_retiredMid != null && mid == _retiredMid)
		{
			return VideoRoute.Drop;
		}
		// Awaiting an open's reading with a main target already decoded: every other
		// transceiver is the one about to become the second display's, so it is
		// dropped rather than put in the main decode slot. Before any main target
		// exists there is nothing to protect - the first transceiver promotes.
		if (_awaiting && _mainKnown && mid != _mainMid)
		{
			return VideoRoute.Drop;
		}
		// Everything else is the main picture and becomes the main target.
		_mainMid = mid;
		_mainKnown = true;
		return VideoRoute.Main;
	}
}
