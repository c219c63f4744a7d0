namespace ScryLinuxHost.Shared.State;

/// <summary>
/// Lock transition observed for a session: None = 0, Locked = 1,
/// Unlocked = 2 (observed resume/unlock).
/// </summary>
public enum LockTransition
{
    /// <summary>
    /// None is the default value, so an uninitialized field reports no transition.
    /// </summary>
    None,
    Locked,
    Unlocked,
}
