#if WINDOWS
namespace Scry.Views;

/// <summary>What an activation lane (<see cref="ActivationOverlayHost"/>) is waiting for.</summary>
public enum ActivationLaneMode
{
    /// <summary>A checkout opened from Settings.</summary>
    Purchase,
    Trial,
    /// <summary>Re-reading the account's purchases.</summary>
    Restore,
    /// <summary>A checkout whose grant is expected at once.</summary>
    Immediate,
    /// <summary>A checkout whose grant arrives later (polled).</summary>
    Polling,
}
#endif
