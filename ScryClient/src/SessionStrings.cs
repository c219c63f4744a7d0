/*
 * Supplies the display text for a remote session screen: connecting and reconnecting titles,
 * progress pills, end-card titles and buttons, and failure lines. Message turns a SessionFailure
 * into text. It returns the failure's own Text when that is non-blank, and otherwise switches on
 * its Key, with unlisted keys falling back to the generic failure line. Lines that include a
 * device name go through NameOrFallback, so a blank name still reads as a sentence.
 * CleanHostMessage trims host-supplied end reasons and caps them before display.
 */
namespace Scry.Client;

/// <summary>
/// Client-facing copy for the session surface (title, states, failures). Failure kinds are
/// turned into text via <see cref="Message"/>.
/// </summary>
public static class SessionStrings
{
    public const string ConnectingSub = "Setting up a secure session…";
    public const string ActionCancel = "Cancel";
    public const string FirstWaiting = "Waiting for the host's screen…";
    public const string InputPending = "Connecting input…";
    public const string ReconnectPill = "Reconnecting…";
    public const string PillRecovering = "Recovering session…";
    public const string PillKeyframe = "Asking the host for a fresh frame…";
    public const string PillCodec = "Trying a different video codec…";
    public const string PillReconnect = "Reconnecting…";

    // End cards.
    public const string CardTitleFailed = "Session failed";
    public const string CardTitleEnded = "Session ended";
    public const string ActionRetry = "Try again";
    public const string ActionBack = "Back to devices";
    public const string EndHost = "The host ended the session.";
    public const string EndDisplaced = "Another device connected to this computer.";
    public const string EndReplaced = "Session replaced on another device.";
    public const string EndContested = "Another device is using this computer. Try again to take over.";

    // Failure messages.
    public const string FailLost = "Connection lost.";
    public const string FailHostLeft = "The host disconnected.";
    public const string FailNoVideo = "Couldn't get video from this computer. Try again.";
    public const string FailSignal = "Couldn't start the connection. Try again.";
    public const string FailSetup = "Couldn't set up the connection. Try again.";
    public const string FailGeneric = "Couldn't complete the connection. Try again.";
    public const string FailUnreachable = "Couldn't reach Scry. Check your connection and try again.";
    public const string FailSignIn = "Sign in to start a session.";
    public const string FailSignInJoin = "Sign in to join a session.";
    public const string FailExpired = "Session expired — sign in again.";
    public const string FailGone = "This device is no longer online.";
    public const string FailPlan = "This session requires an active Scry subscription.";
    public const string FailForbidden = "You don't have access to this device.";
    public const string FailHostPlan = "This computer needs an active Scry plan before it can be controlled remotely.";
    public const string FailHostCapture = "This computer couldn't start screen sharing. Open Scry on it and check Settings.";
    /// <summary>
    /// Cap applied by CleanHostMessage, counted in UTF-16 chars, so a longer reason keeps only its
    /// first 512 chars.
    /// </summary>
    public const int HostMessageMaxLength = 512;

    /// <summary>
    /// Capitalized form for when the name opens a sentence; the lowercase form for mid-sentence use
    /// is written inline in NameOrFallback.
    /// </summary>
    private const string FallbackName = "That computer";

    /// <summary>
    /// The name sits mid-sentence here, so lower is true: a null or blank name gives "Connecting to
    /// that computer…".
    /// </summary>
    public static string ConnectingTitle(string name) =>
        $"Connecting to {NameOrFallback(name, lower: true)}…";
    public static string ReconnectTitle(string name) =>
        $"Reconnecting to {NameOrFallback(name, lower: true)}…";
    /// <summary>
    /// The name opens this sentence, so the capitalized fallback applies: a name of "   " gives
    /// "That computer isn't responding…".
    /// </summary>
    public static string FailTimeout(string name) =>
        $"{NameOrFallback(name, false)} isn't responding. It may be asleep or offline. Open Scry on that device to bring it back online, or have someone there use 'Get a code for someone to join' and share the code.";

    /// <summary>
    /// Only the title depends on ended: true gives "Session ended", false gives "Session failed".
    /// </summary>
    public static string CardTitle(bool ended) => ended ? CardTitleEnded : CardTitleFailed;

    /// <summary>The plain-language message for a failure kind — the single switch over
    /// <see cref="FailureKey"/> — or a supplied host message verbatim.</summary>
    internal static string Message(SessionFailure failure, string name)
    {
        // Supplied Text takes priority over Key. Whitespace-only Text counts as absent, so the key
        // then chooses the message.
        if (!string.IsNullOrWhiteSpace(failure.Text)) return failure.Text;
        // Timeout is the only arm that uses name; every key not listed lands on the discard arm
        // and shows FailGeneric.
        return failure.Key switch
        {
            FailureKey.EndHost => EndHost,
            FailureKey.EndDisplaced => EndDisplaced,
            FailureKey.EndReplaced => EndReplaced,
            FailureKey.EndContested => EndContested,
            FailureKey.Lost => FailLost,
            FailureKey.HostLeft => FailHostLeft,
            FailureKey.Timeout => FailTimeout(name),
            FailureKey.NoVideo => FailNoVideo,
            FailureKey.Signal => FailSignal,
            FailureKey.Setup => FailSetup,
            FailureKey.Unreachable => FailUnreachable,
            FailureKey.SignIn => FailSignIn,
            FailureKey.SignInJoin => FailSignInJoin,
            FailureKey.Expired => FailExpired,
            FailureKey.Gone => FailGone,
            FailureKey.Plan => FailPlan,
            FailureKey.Forbidden => FailForbidden,
            FailureKey.HostPlan => FailHostPlan,
            FailureKey.HostCapture => FailHostCapture,
            _ => FailGeneric,
        };
    }

    /// <summary>Trims a host-supplied end reason for display; blank means "no message".</summary>
    internal static string? CleanHostMessage(string? message)
    {
        // The ?. keeps null as null, and whitespace-only input trims to empty, so both cases
        // return null below.
        var trimmed = message?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // The range slice cuts at the cap, so a 600-char trimmed reason returns chars 0 to 511,
        // while a 512-char one is returned whole.
        return trimmed.Length <= HostMessageMaxLength
            ? trimmed
            : trimmed[..HostMessageMaxLength];
    }

    private static string NameOrFallback(string? name, bool lower)
    {
        // The name is shown trimmed, so "  Den  " displays as "Den".
        var trimmed = name?.Trim();
        if (!string.IsNullOrEmpty(trimmed)) return trimmed;
        // Reached for null, empty or whitespace-only names.
        return lower ? "that computer" : FallbackName;
    }
}
