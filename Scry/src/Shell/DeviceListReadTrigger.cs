namespace Scry.Shell;

/// <summary>What asked for a read of the Computers list (see <see cref="DeviceListReadPolicy"/>).</summary>
public enum DeviceListReadTrigger
{
    /// <summary>The first read when the list is created.</summary>
    Initial,
    /// <summary>The first connected-shell pass, before any read has loaded.</summary>
    FirstAppearance,
    /// <summary>A later connected-shell pass.</summary>
    ShellPass,
    /// <summary>The user's refresh.</summary>
    Manual,
    /// <summary>The "check again" of an empty or failed list.</summary>
    CheckAgain,
    /// <summary>This client changed the list (rename, remove, reorder).</summary>
    OwnChange,
    /// <summary>The relay announced a change.</summary>
    Push,
    /// <summary>A connect to a computer the list shows offline.</summary>
    ConnectToOffline,
    /// <summary>One of the follow-up reads after a join.</summary>
    RegisteredFollowUp,
    /// <summary>The window was activated again.</summary>
    WindowActivated,
}

/// <summary>What to do with a wanted read while another may be in flight.</summary>
public enum DeviceListReadDecision
{
    Start,
    QueueOneMore,
    JoinInFlight,
    Drop,
}
