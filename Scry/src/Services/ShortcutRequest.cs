namespace Scry.Services;

/// <summary>
/// The side-effect-free decision core of a shortcut permission request. It decides
/// when the request is sent, whether an answer is still wanted, and when a refusal
/// stops further asks.
/// </summary>
public sealed class ShortcutRequest
{
    /// <summary>Where the request handshake stands.</summary>
    public enum RequestState
    {
        Off,
        Asked,
        Granted,
    }

    public RequestState State { get; private set; } = RequestState.Off;

    /// <summary>Records whether the shortcut is wanted. It asks only from
    /// <see cref="RequestState.Off"/>, and never after a timeout in this session.
    /// Ending a granted request releases it.</summary>
    public Action Want(bool live)
    {
        _wanted = live;
        if (live)
        {
            // A request that is already Asked or Granted is not sent again, and a timeout earlier
            // in this session blocks asking.
            if (_refusedThisSession || State != RequestState.Off)
                return Action.None;
            State = RequestState.Asked;
            return Action.Ask;
        }
        // End requested.
        if (State == RequestState.Granted)
        {
            State = RequestState.Off;
            return Action.Restore;
        }
        return Action.None;
    }

    /// <summary>The request was granted. If it is no longer wanted, it falls back to
    /// Off and is released instead of being bound.</summary>
    public Action Granted()
    {
        // Late or duplicate grants are ignored, including after Abandon or Timeout has moved the
        // state away from Asked.
        if (State != RequestState.Asked)
            return Action.None;
        if (!_wanted)
        {
            State = RequestState.Off;
            return Action.Restore;
        }
        State = RequestState.Granted;
        return Action.None;
    }

    /// <summary>The request was never answered. The refusal is remembered, so
    /// <see cref="Want"/> does not ask again until <see cref="ResetForSession"/>.</summary>
    public Action Timeout()
    {
        if (State != RequestState.Asked)
            return Action.None;
        State = RequestState.Off;
        // Only a timeout sets this flag. Abandon does not, so after a transport drop Want(true)
        // can ask again.
        _refusedThisSession = true;
        return Action.Refuse;
    }

    /// <summary>The transport went down: park at Off (wanted survives).</summary>
    public void Abandon()
    {
        // Because _wanted is kept, a caller can call Want(true) again once the transport returns
        // and re-ask from Off.
        State = RequestState.Off;
    }

    /// <summary>A new session began: forget an earlier refusal.</summary>
    public void ResetForSession() => _refusedThisSession = false;

    /// <summary>
    /// This is true while an ask is outstanding and still wanted. It turns false once the request
    /// is granted, times out, is abandoned or is no longer wanted.
    /// </summary>
    public bool ShouldRepeatAsk => State == RequestState.Asked && _wanted;

    private bool _wanted;
    private bool _refusedThisSession;

    public enum Action
    {
        None,
        /// <summary>Send the request.</summary>
        Ask,
        /// <summary>Release the shortcut.</summary>
        Restore,
        /// <summary>The request went unanswered.</summary>
        Refuse,
    }
}
