using BravelyAccount;

namespace Scry.Onboarding;

/// <summary>Why the host holds when no signed-in account is known.</summary>
public enum ScryStorageHold
{
    None,
    Unavailable,
    Unreadable,
}

public static class ScryStorageHolds
{
    /// <summary>No hold once an account is known; otherwise an unreadable session store holds as
    /// unreadable, and an unavailable account manager holds as unavailable.</summary>
    public static ScryStorageHold For(
        bool signedInAccountKnown, BravelyAccountManager.State state, StorageReadStatus sessionStorage)
    {
        // A known account means no hold, even when session storage is unreadable.
        if (signedInAccountKnown) return ScryStorageHold.None;
        if (sessionStorage == StorageReadStatus.Unreadable) return ScryStorageHold.Unreadable;
        // A readable store with any manager state other than Unavailable does not hold.
        if (state != BravelyAccountManager.State.Unavailable) return ScryStorageHold.None;
        return ScryStorageHold.Unavailable;
    }

    /// <summary>
    /// With no manager there is nothing to wait on, so no hold.
    /// </summary>
    public static ScryStorageHold For(BravelyAccountManager? account)
        => account is null
            ? ScryStorageHold.None
            : For(
                !string.IsNullOrWhiteSpace(account.Account?.BravelyAccountId),
                account.CurrentState,
                account.SessionStorageStatus);
}
