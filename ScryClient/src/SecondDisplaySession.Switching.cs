namespace Scry.Client;

public sealed partial class SecondDisplaySession
{
	// A switch was sent and its own reading has not come yet.
	public bool Switching => _switchingSince is not null;

	// Only an opening window or a switch in flight has a countdown for Tick to run.
	public bool NeedsTicks => Phase == SecondDisplayPhase.Opening || Switching;

	// A switch in flight is done once the second display moves from `previous` to another one.
	private void EndSwitchOnMove(int? previous)
	{
		if (_switchingSince is not null && SecondDisplayId is not null && SecondDisplayId != previous)
		{
			_switchingSince = null;
		}
	}
}
