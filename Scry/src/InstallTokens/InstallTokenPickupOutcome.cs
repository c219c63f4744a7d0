namespace Scry.InstallTokens;

/// <summary>
/// The three ways reading an install-token file can end.
/// </summary>
internal enum InstallTokenFileStatus
{
    /// <summary>Nothing was handed to this run at all.</summary>
    Missing,

    /// <summary>A file was handed in and yielded a token.</summary>
    Read,

    /// <summary>A file was there to read but nothing came out of it: unreadable, empty, or rejected.</summary>
    Refused,
}

/// <summary>
/// The single answer the install-token startup flow gives.
/// </summary>
public enum InstallTokenPickupOutcome
{
    /// <summary>Nothing to sign in with. The caller proceeds exactly as it did before the file existed.</summary>
    NoFile,

    /// <summary>The token file was read while a window was already up.</summary>
    AlreadyRunning,

    /// <summary>The file was there to read and said nothing usable.</summary>
    Refused,

    /// <summary>The account already holds a signed-in session; the token was not used.</summary>
    AlreadySignedIn,

    /// <summary>The token signed this install in.</summary>
    SignedIn,

    /// <summary>Server rejected the token (expired, revoked, used up).</summary>
    Rejected,

    /// <summary>Network or any other failure.</summary>
    Failed,

    /// <summary>Try again later.</summary>
    Retry,

    /// <summary>Another account operation was already in flight.</summary>
    Busy,

    /// <summary>The user backed out.</summary>
    Cancelled,
}

