namespace Scry.Client;

public sealed partial class SecondDisplaySession
{
	// A switch was sent and its own reading has not come yet.
	public bool Switching => _switchingSince is not null;

	// Only an opening window or a switch in flight has a countdown for Tick to run.
	public bool NeedsTicks => Phase == SecondDisplayPhase.Opening || Switching;
}
