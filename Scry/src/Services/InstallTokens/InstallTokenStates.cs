#if WINDOWS
namespace Scry.Services.InstallTokens;

/// <summary>Whether the account can take an install-token sign-in now (see InstallTokenAccountStates.For).</summary>
internal enum InstallTokenAccountState
{
    SignedIn,
    SignedOut,
    /// <summary>The account is not ready to judge (no manager yet, or a state in between).</summary>
    NotNow,
}

/// <summary>Where an install token came from.</summary>
internal enum InstallTokenOrigin
{
    /// <summary>The launch's command line.</summary>
    Argument,
    /// <summary>The user's install-token file.</summary>
    File,
    /// <summary>Pasted into the sign-in panel.</summary>
    TextField,
}

/// <summary>How one install-token sign-in ended.</summary>
internal enum InstallTokenAttemptKind
{
    Succeeded,
    SignedIn,
    AlreadySignedIn,
    Cancelled,
    InvalidToken,
    TryAgainLater,
    Failed,
}

/// <summary>What a check of the install-token file did.</summary>
internal enum InstallTokenCheck
{
    NoFile,
    NotNow,
    Busy,
    Refused,
    AlreadySignedIn,
    Attempted,
}
#endif
