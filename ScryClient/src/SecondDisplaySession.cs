namespace Scry.Client;

/*
 * One "second display" window - its phase, the name of its picture, and the
 * requests that open, switch and close it.
 *
 * Framework-free by design, so a headless verifier can drive every transition
 * (the reading and the first decodable sample can land in either order). The
 * socket and the signal loop stay with the host; they reach this session only
 * as the `send` delegate, a screen reader, an inventory snapshot, and readings
 * forwarded in. Nothing touches the transceiver table: which mid is a second
 * stream is the router's job, fed separately.
 */
public sealed partial class SecondDisplaySession
{
	private readonly Func<IReadOnlyDictionary<string, object?>, bool> _send;
	private readonly Func<ClientScreen?> _readScreen;
	private IReadOnlyCollection<string>? _features;
	private bool _connected;            // the signal loop's link is up right now
	private bool _stateOk;              // a reading confirmed "showing"
	private bool _frameSeen;            // a picture has actually landed
	private DateTime _openedAt;
	private int? _pickedId;             // the monitor the window sits on right now
	private SecondDisplayState? _state;
	// A switch is awaiting its own reading.
	private DateTime? _switchingSince;
	private bool _awaitHostInfo;        // a dropped link's window waits for the next host info

	public SecondDisplaySession(Func<IReadOnlyDictionary<string, object?>, bool> send, Func<ClientScreen?> readScreen)
	{
		_send = send;
		_readScreen = readScreen;
	}

	// The inventory the window can choose from, as the last inventory frame
	// reported it.
	public IReadOnlyList<RemoteDisplay> Displays { get; private set; } = Array.Empty<RemoteDisplay>();
	public IReadOnlyList<int> VirtualIds { get; private set; } = Array.Empty<int>();
	public string Error { get; private set; } = string.Empty;

	// Fires after any state the control window's button and picker are drawn from
	// changes - a plain delegate, because this type deliberately has no UI framework
	// dependency. Consumers treat it as "recompute and redraw once", not "apply this
	// event".
	public event Action? Changed;
	public event Action<string>? Pill;
	// An open request actually went over the wire.
	public event Action? OpenSent;
	// A window that was open is gone from under a session that is still alive -
	// the host needs to know there is nothing more to wait for.
	public event Action? OpenCancelled;

	public SecondDisplayPhase Phase { get; private set; } = SecondDisplayPhase.Closed;
	public bool IsOpen => Phase != SecondDisplayPhase.Closed;
	public int? MainDisplayId { get; private set; }
	public int? SecondDisplayId { get; private set; }
	// The shortcut/menu gate: the host has advertised the feature AND carries
	// displays to show. With the session open, "available" means one thing - there
	// is a window up to close.
	public bool Available => (_connected && SecondDisplay.CanShow(_features, Displays.Count)) || IsOpen;
	public SecondDisplayState? State => _state;

	// The window's status line while opening or failed - an opening window must
	// say it is working or it looks indistinguishable from one that stopped.
	public string? StatusText
	{
		get
		{
			return Phase switch
			{
				SecondDisplayPhase.Opening
					=> !_connected || _awaitHostInfo ? "Reconnecting…"
						: SecondDisplay.OpeningText(Displays, MainDisplayId, _pickedId, VirtualIds),
				SecondDisplayPhase.Failed => Error,
				_ => null
			};
		}
	}

	// The picture's name - the monitor the window shows. Precedence:
	//  1. the second display id the session holds.
	//  2. the display a showing reading names.
	//  3. the picked target.
	//  Without any of them, the first display that is neither main nor virtual.
	public string DisplayName
	{
		get
		{
			int? id = SecondDisplayId
				?? (_state is { Showing: true } s ? s.DisplayId : null)
				?? _pickedId;
			if (id is null)
			{
				return SecondDisplay.DisplayName(
					Displays.FirstOrDefault(d => d.Id != MainDisplayId && !VirtualIds.Contains(d.Id)),
					VirtualIds);
			}
			var target = Displays.FirstOrDefault(d => d.Id == id);
			if (target is not null)
			{
				return SecondDisplay.DisplayName(target, VirtualIds);
			}
			// With no inventory entry for the id, a virtual reading gets a generic label and
			// anything else gets the raw id.
			return _state?.Virtual == true ? "Second display" : $"Display {id}";
		}
	}

	public bool PickerShown => IsOpen && SecondDisplay.PickerShown(Displays.Count);

	// --- connection-owned seams ---

	// A fresh connection attempt - the inventory starts over and the window closes.
	public void Begin()
	{
		_features = null;
		_connected = false;
		Displays = Array.Empty<RemoteDisplay>();
		MainDisplayId = SecondDisplayId = null;
		VirtualIds = Array.Empty<int>();
		CloseLocally();
		Raise();
	}

	// Signal-loop link liveness. A still-open window survives a drop: readings
	// are stale once the link is gone, so the window steps back to waiting for
	// the next host info.
	public void SetConnected(bool connected)
	{
		// Repeated reports of the same liveness are ignored and do not raise Changed.
		if (_connected == connected)
		{
			return;
		}
		_connected = connected;
		// A Failed window also drops back to Opening here, so a link drop turns a failure into a
		// reconnect wait.
		if (!connected && IsOpen)
		{
			_stateOk = false;
			_frameSeen = false;
			_awaitHostInfo = true;
			Phase = SecondDisplayPhase.Opening;
		}
		Raise();
	}

	// The session itself is over (disconnect, kind change) - the window goes too.
	public void End()
	{
		_features = null;
		_connected = false;
		CloseLocally();
		Raise();
	}

	// `features == null`: the read failed - the last known inventory stays.
	public void OnHostInfo(IReadOnlyCollection<string>? features, DateTime now)
	{
		// Null features are stored as they are, which leaves Available false until a later host
		// info supplies them.
		_features = features;
		_awaitHostInfo = false;
		// The host stopped offering it - a reconnect to an older server, or a past-deadline
		// prune that wiped the held open. Nothing the window is until that changes, and
		// the host holds no window at all, so say so and turn the session off locally.
		if (SecondDisplay.HostStoppedSharing(IsOpen, features))
		{
			CloseLocally();
			Raise();
			Pill?.Invoke("The other computer stopped sharing a second display.");
			return;
		}
		// The host's pending block survived the reconnect, so re-send the open and
		// start waiting again, or the window would persist as a spinner with nothing
		// behind it.
		if (SecondDisplay.ShouldResendAfterHostInfo(IsOpen, features))
		{
			_stateOk = false;
			_frameSeen = false;
			Phase = SecondDisplayPhase.Opening;
			_openedAt = now;
			// The resend targets the slot the window last showed, falling back to the pick. Both
			// ids are null for an open that never got a reading.
			SendOpen(SecondDisplayId ?? _pickedId);
		}
		Raise();
	}

	public void OnInventory(IReadOnlyList<RemoteDisplay> displays, int? mainId, SecondDisplayInventory second)
	{
		// An empty frame means "this frame had no monitor inventory" - adopting one
		// would blank the picker and make a just-opened window's own monitor unfindable.
		if (displays.Count == 0)
		{
			return;
		}
		Displays = displays;
		MainDisplayId = mainId;
		VirtualIds = second.VirtualIds;
		int? previous = SecondDisplayId;
		// A window that closed reports nothing, so whatever this frame names as the
		// second display must not make a closed window reappear; only an open session
		// adopts it.
		SecondDisplayId = IsOpen ? second.SecondDisplayId : null;
		// A switch is done once the inventory names a different second display.
		EndSwitchOnMove(previous);
		// So the monitor the window shows survives into the next request, instead of
		// being mistaken for "no pick".
		if (SecondDisplayId is int id)
		{
			_pickedId = id;
		}
		Raise();
	}

	// --- user intents ---

	// The button's press - open when closed, close when open.
	public void Toggle(DateTime now)
	{
		if (IsOpen)
		{
			Close();
			return;
		}
		Open(now);
	}

	// Open intent is target-agnostic: the host is sent no physical monitor id, and a
	// switch is the only request that carries an id.
	public bool Open(DateTime now)
	{
		if (IsOpen || !Available)
		{
			return false;
		}
		// A fresh open always sends no id. StartOpen then passes the cleared pick, so no takeover
		// can be requested from Open.
		_pickedId = null;
		// The last window's picture is not this one's - don't adopt its name.
		_state = null;
		SecondDisplayId = null;
		return StartOpen(now);
	}

	// A FAILED picture is recoverable by re-sending the same request.
	public bool Retry(DateTime now)
	{
		if (Phase != SecondDisplayPhase.Failed)
		{
			return false;
		}
		// A retry reuses _pickedId, which may by now hold the id a reading or inventory named.
		return StartOpen(now);
	}

	// Shared by the first open and a Retry: a fresh attempt, the same shape.
	private bool StartOpen(DateTime now)
	{
		Error = string.Empty;
		_stateOk = false;
		_frameSeen = false;
		_switchingSince = null;
		_openedAt = now;
		Phase = SecondDisplayPhase.Opening;
		bool sent = SendOpen(_pickedId);
		Raise();
		return sent;
	}

	// The one open request, shaped by the connected host's feature set. A virtual
	// display id is sent as a takeover.
	private bool SendOpen(int? displayId)
	{
		// Only a concrete id that is listed in VirtualIds becomes a takeover. A null id is never a
		// takeover.
		bool takeover = displayId is int d && VirtualIds.Contains(d);
		var request = SecondDisplay.BuildOpenRequest(_features, displayId, takeover, SafeScreen());
		// A null request means the host's features allow no open. The phase has already moved to
		// Opening, so the tick timeout is what ends it.
		if (request is null)
		{
			return false;
		}
		bool sent = _send(request);
		if (sent)
		{
			OpenSent?.Invoke();
		}
		return sent;
	}

	public void Close()
	{
		if (!IsOpen)
		{
			return;
		}
		// Send-failure detection (no connection to send over) is left to the user to notice via the button. 
		_send(SecondDisplay.BuildCloseRequest());
		CloseLocally();
		Raise();
		Pill?.Invoke("Second display closed");
	}

	private void CloseLocally()
	{
		// This must be read before the phase changes, because OpenCancelled should fire only for a
		// window that was actually up.
		bool wasOpen = IsOpen;
		Phase = SecondDisplayPhase.Closed;
		_state = null;
		_stateOk = false;
		_frameSeen = false;
		_pickedId = null;
		_switchingSince = null;
		_awaitHostInfo = false;
		SecondDisplayId = null;
		Error = string.Empty;
		if (wasOpen)
		{
			OpenCancelled?.Invoke();
		}
	}

	// --- host readings, forwarded in ---

	// Every reading is kept; only an open session acts on it.
	public void OnState(SecondDisplayState state)
	{
		_state = state;
		if (!IsOpen)
		{
			return;
		}
		if (state.Showing)
		{
			// The opened pill fires only on the first showing reading of an attempt. _stateOk is
			// cleared by every new attempt, by Fail and by a link drop, so each of those can
			// announce again.
			bool firstOk = !_stateOk;
			_stateOk = true;
			// The actual on-ness of each swap: what the control-window button follows.
			int? previous = SecondDisplayId;
			SecondDisplayId = state.DisplayId ?? SecondDisplayId;
			// A switch is also done once a showing reading names a different second display.
			EndSwitchOnMove(previous);
			// ...and what a later reconnect re-opens - the real slot, after a switch,
			// not the id the first open asked for.
			if (SecondDisplayId is int id)
			{
				_pickedId = id;
			}
			if (_frameSeen)
			{
				Phase = SecondDisplayPhase.Showing;
			}
			Raise();
			if (firstOk)
			{
				Pill?.Invoke("Second display opened");
			}
			return;
		}
		// An "off" reading that is ok is not a failure - the session stays. Anything
		// else is.
		if (!state.On && state.Ok)
		{
			return;
		}
		Fail(SecondDisplay.FailureText(state));
	}

	// The decode lane's first sample for the second picture.
	public void OnFrame()
	{
		if (_frameSeen || !IsOpen)
		{
			return;
		}
		_frameSeen = true;
		// A reading and the first frame may arrive in either order. Whichever comes second moves
		// Opening to Showing, so both OnState and OnFrame check the other's flag.
		if (_stateOk && Phase == SecondDisplayPhase.Opening)
		{
			Phase = SecondDisplayPhase.Showing;
			Raise();
		}
	}

	// One countdown step, returning whether state changed.
	public bool Tick(DateTime now)
	{
		bool acted = false;
		// Give up on a window that never stands up - still negotiating past the
		// timeout means the host is gone, not slow.
		if (Phase == SecondDisplayPhase.Opening && _connected && !_awaitHostInfo && now - _openedAt >= SecondDisplay.OpenTimeout)
		{
			// A timed-out open is cancelled towards the host even though the window stays up in
			// Failed. CloseLocally would not fire OpenCancelled afterwards, because Failed still
			// counts as open.
			Fail(_state is { Ok: false } s ? SecondDisplay.FailureText(s) : "The second window couldn't connect.");
			OpenCancelled?.Invoke();
			acted = true;
		}
		// A switch that never picks up times out while the old picture stays put.
		if (_switchingSince is { } since && now - since >= SecondDisplay.OpenTimeout)
		{
			_switchingSince = null;
			Pill?.Invoke("Couldn't switch displays right now.");
			Raise();
			acted = true;
		}
		return acted;
	}

	// --- failures ---

	private void Fail(string text)
	{
		Error = text;
		Phase = SecondDisplayPhase.Failed;
		_stateOk = false;
		_frameSeen = false;
		Raise();
	}

	// --- picker ---

	public IReadOnlyList<(RemoteDisplay Display, string Label, bool IsMain)> PickerRows() =>
		Displays.Select(d =>
			(d,
			 SecondDisplay.DisplayName(d, VirtualIds),
			 d.Id == MainDisplayId)).ToArray();

	// The cycle hotkey's next monitor: in overall inventory order, wrapping, main
	// skipped (a selection that is no longer present starts the cycle over). With
	// fewer than two targets there is nothing to cycle between.
	public int? NextForCycle()
	{
		if (!PickerShown || Switching)
		{
			return null;
		}
		var eligible = Displays.Where(d => d.Id != MainDisplayId).ToArray();
		if (eligible.Length < 2)
		{
			return null;
		}
		// A second id missing from the eligible list gives -1, so the cycle starts at index 0.
		// With ids [2,3,4] and no match, 2 is next; with 4 current, it wraps to 2.
		int current = Array.FindIndex(eligible, d => d.Id == SecondDisplayId);
		return eligible[(current + 1) % eligible.Length].Id;
	}

	// One switch - a monitor choice or a cycle step - asked to become the window's
	// picture.
	public bool SwitchTo(int displayId, DateTime now)
	{
		// A switch needs the picker shown and no switch already in flight. It is refused when the
		// target is the main display or the current second display.
		if (!PickerShown || Switching || displayId == MainDisplayId || displayId == SecondDisplayId)
		{
			return false;
		}
		// _switchingSince is armed only after a successful send, so a failed send leaves no
		// in-flight indicator to time out.
		if (!_send(SecondDisplay.BuildSlotSwitch(displayId)))
		{
			return false;
		}
		_switchingSince = now;
		Raise();
		return true;
	}

	// A switch the host refused up front - our own state was never touched
	// (`_switchingSince` was only armed after a successful send), so all this
	// has to do is clear the in-flight indicator and carry the host's reason
	// forward as a pill.
	public void SwitchFailed(string message)
	{
		_switchingSince = null;
		Raise();
		Pill?.Invoke(string.IsNullOrWhiteSpace(message) ? "Couldn't switch displays right now." : message);
	}

	// The main-picture stream's display must not be the monitor the window is
	// already showing.
	public int? ExcludedFromMain => IsOpen ? SecondDisplayId : null;

	// A broken screen provider is the host's problem to notice, not this type's.
	private ClientScreen? SafeScreen()
	{
		try
		{
			return _readScreen();
		}
		catch
		{
			return null;
		}
	}

	private void Raise()
	{
		// Changed is raised after the state is final. The Pill and OpenSent handlers are not
		// guarded this way, so an exception they throw propagates.
		try { Changed?.Invoke(); } catch { /* a subscriber must not break the session */ }
	}
}
