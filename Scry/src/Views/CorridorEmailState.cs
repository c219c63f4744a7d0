#if WINDOWS
namespace Scry.Views;

/// <summary>The "email me the download link" control of the no-devices corridor.</summary>
public enum CorridorEmailState
{
    Idle,
    /// <summary>Choosing the platform to send the link for.</summary>
    Picking,
    Sending,
    Sent,
    /// <summary>The email can't be sent (no account or no mail service); the address is shown instead.</summary>
    Unavailable,
}
#endif
