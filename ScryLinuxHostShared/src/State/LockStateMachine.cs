/*
 * Tracks a lock flag that starts unlocked and reports only changes; for example, Apply(true) twice
 * gives Locked and then None.
 */
namespace ScryLinuxHost.Shared.State
{
    public sealed class LockStateMachine
    {
        private bool _locked;

        public bool IsLocked => _locked;

        public LockTransition Apply(bool locked)
        {
            if (locked == _locked)
            {
                return LockTransition.None;
            }
            _locked = locked;
            return locked ? LockTransition.Locked : LockTransition.Unlocked;
        }
    }
}
