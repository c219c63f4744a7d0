namespace Scry.Host.Relay;

public partial class WebRtcSessionCoordinator
{
    /// <summary>Where the session stands, reported through <see cref="StateChanged"/>.</summary>
    public enum State { Idle, Negotiating, Connected, Ended, Error }
}
