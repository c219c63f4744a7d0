#if WINDOWS
namespace Scry.Services.InstallTokens;

/// <summary>The sign-in screen as the install-token attempts drive it.</summary>
internal interface IInstallTokenScreen
{
    /// <summary>Shows or clears the busy state; <paramref name="cancellable"/> false hides Cancel.</summary>
    void SetBusy(bool busy, string? busyText, bool cancellable);
}

/// <summary>
/// Keeps the sign-in screen's busy state in step with install-token sign-ins: busy from an
/// attempt's start, through a successful attempt's hand-over to the post-sign-in path, and clear
/// once nothing runs. Runs on the UI thread.
/// </summary>
internal sealed class InstallTokenScreenState(IInstallTokenScreen screen, Func<bool> attemptRunning)
{
    private bool _completing;

    /// <summary>Whether the screen shows an install-token attempt or hand-over as running.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>An attempt began; one typed into the panel may be cancelled, a file or launch one runs to its end.</summary>
    public void Started(InstallTokenOrigin origin)
        => SetBusy(true, "Signing in with your install token…", cancellable: origin == InstallTokenOrigin.TextField);

    /// <summary>An attempt ended; a successful one stays busy until <see cref="CompleteAsync"/> is done.</summary>
    public void Ended(InstallTokenAttemptKind kind)
    {
        if (kind is InstallTokenAttemptKind.Succeeded or InstallTokenAttemptKind.SignedIn or InstallTokenAttemptKind.AlreadySignedIn) return;
        if (!_completing) SetBusy(false, null, cancellable: true);
    }

    /// <summary>The coordinator let go of its gate: clear the busy state unless an attempt or hand-over still runs.</summary>
    public void GateFreed()
    {
        if (!_completing && !attemptRunning()) SetBusy(false, null, cancellable: true);
    }

    /// <summary>Hands a signed-in token over: <paramref name="firstRun"/> (first-run bookkeeping), then <paramref name="postAuth"/>.</summary>
    public async Task CompleteAsync(Func<Task> firstRun, Func<Task> postAuth)
    {
        _completing = true;
        SetBusy(true, "Finishing sign-in…", cancellable: false);
        try
        {
            await firstRun().ConfigureAwait(true);
            await postAuth().ConfigureAwait(true);
        }
        finally
        {
            _completing = false;
            SetBusy(false, null, cancellable: true);
        }
    }

    private void SetBusy(bool busy, string? text, bool cancellable)
    {
        IsBusy = busy;
        screen.SetBusy(busy, text, cancellable);
    }
}
#endif
