#if WINDOWS
namespace Scry.Services.InstallTokens;

/// <summary>What the hand-over needs from the app.</summary>
internal interface IInstallTokenShell
{
    /// <summary>Whether the client window exists.</summary>
    bool HasWindow { get; }

    /// <summary>Opens the app the way a launch would (the client window).</summary>
    void RouteAppOpen();

    /// <summary>Runs the signed-in path of the client window.</summary>
    Task CompleteSignInAsync(AuthResult auth);

    /// <summary>Shows why a token was not accepted.</summary>
    void ShowRejected(string message);
}

/// <summary>
/// Hands an ended install-token attempt to the app: a sign-in continues in the client window
/// (opened first if needed), and a refused file or launch token is shown on the sign-in screen
/// (a token typed into the panel reports its own outcome there).
/// </summary>
internal static class InstallTokenHandOver
{
    public static async Task HandleAsync(InstallTokenAttemptEnded ended, IInstallTokenShell shell)
    {
        var attempt = ended.Attempt;
        switch (attempt.Kind)
        {
            case InstallTokenAttemptKind.Succeeded or InstallTokenAttemptKind.SignedIn when attempt.Auth is { } auth:
                if (!shell.HasWindow) shell.RouteAppOpen();
                await shell.CompleteSignInAsync(auth).ConfigureAwait(true);
                break;
            case InstallTokenAttemptKind.InvalidToken or InstallTokenAttemptKind.Failed when ended.Origin != InstallTokenOrigin.TextField:
                if (!shell.HasWindow) shell.RouteAppOpen();
                shell.ShowRejected(attempt.Message ?? "This install token wasn't accepted. Ask for a new one, or sign in another way.");
                break;
        }
    }
}
#endif
