using ScryLinuxHost.Services;

namespace Scry.InstallTokens;

/// <summary>What one check of the install token file ended with.</summary>
/// <remarks>
/// Every outcome but SignedIn keeps the front end where it is. Retry, Busy and Cancelled leave the file
/// for the next check; the others do not.
/// </remarks>
/// <param name="Outcome">How the check ended.</param>
/// <param name="Message">The server's line, when it gave one; shown as it came.</param>
internal sealed record InstallTokenPickupResult(InstallTokenPickupOutcome Outcome, string? Message = null)
{
    /// <summary>
    /// Shared instances for outcomes that carry no message.
    /// </summary>
    public static readonly InstallTokenPickupResult NoFile = new(InstallTokenPickupOutcome.NoFile);

    public static readonly InstallTokenPickupResult AlreadyRunning = new(InstallTokenPickupOutcome.AlreadyRunning);

    /// <summary>The check signed the person in, so the front end moves on.</summary>
    public bool Routes => Outcome == InstallTokenPickupOutcome.SignedIn;

    /// <summary>The outcome is a finding the person can act on, so it is shown rather than only logged.</summary>
    public bool ShowsMessage =>
        Outcome is InstallTokenPickupOutcome.Rejected or InstallTokenPickupOutcome.Failed;

    /// <summary>The file is left in place for a later check.</summary>
    public bool KeepsFile =>
        Outcome is InstallTokenPickupOutcome.Busy or InstallTokenPickupOutcome.Cancelled
            or InstallTokenPickupOutcome.Retry;
}

/// <summary>Reads the install token file once, redeems its token, and removes the file once the token is spent.</summary>
internal sealed class InstallTokenPickup
{
    private readonly string _path;
    private readonly Func<bool> _isSignedIn;
    private readonly Func<string, CancellationToken, Task<InstallTokenSignInResult>> _signIn;
    private readonly Action<string, string> _log;
    private readonly Func<string, InstallTokenFileFacts>? _facts;
    private readonly uint? _uid;

    // 1 while a check is running, so a second caller is turned away rather than redeeming twice.
    private int _running;

    public InstallTokenPickup(
        string path,
        Func<bool> isSignedIn,
        Func<string, CancellationToken, Task<InstallTokenSignInResult>> signIn,
        Action<string, string> log,
        Func<string, InstallTokenFileFacts>? facts = null,
        uint? currentUid = null)
    {
        _path = path;
        _isSignedIn = isSignedIn;
        _signIn = signIn;
        _log = log;
        _facts = facts;
        _uid = currentUid;
    }

    public string Path => _path;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>Raised once a token has been read from the file and a redeem is about to start.</summary>
    public event Action? Redeeming;

    public async Task<InstallTokenPickupResult> CheckAsync(string source, CancellationToken ct = default)
    {
        // Only the caller that flips 0 to 1 proceeds. Any concurrent caller gets AlreadyRunning
        // and never redeems the same token.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return InstallTokenPickupResult.AlreadyRunning;
        }

        try
        {
            try
            {
                // The file checks are blocking syscalls, so they run on the thread pool rather
                // than on the caller's thread.
                var read = await Task.Run(() => InstallTokenFile.TryRead(_path, _facts, _uid)).ConfigureAwait(false);
                switch (read.Status)
                {
                    case InstallTokenFileStatus.Missing:
                        return InstallTokenPickupResult.NoFile;
                    case InstallTokenFileStatus.Refused:
                        // A refused file is removed without its contents ever reaching sign-in.
                        await Task.Run(() => InstallTokenFile.Delete(_path)).ConfigureAwait(false);
                        _log("warn", $"Install token file refused ({read.Reason}); removed it unread [{source}].");
                        return new(InstallTokenPickupOutcome.Refused);
                }

                // A Read status normally carries a token. An empty first line reaches sign-in as
                // an empty string.
                var token = read.Token ?? string.Empty;
                // Checked after reading, so a token found while already signed in is discarded
                // rather than redeemed.
                if (_isSignedIn())
                {
                    await Task.Run(() => InstallTokenFile.Delete(_path)).ConfigureAwait(false);
                    _log("info", $"Install token file found while already signed in; removed it without using it [{source}].");
                    return new(InstallTokenPickupOutcome.AlreadySignedIn);
                }

                // Raised on this thread before the redeem is awaited.
                Redeeming?.Invoke();
                var result = await _signIn(token, ct).ConfigureAwait(false);
                // The file goes only when the server reports the token spent. DeleteIfUnchanged
                // keeps a file that already holds a different token.
                if (result.SpendsStoredToken)
                {
                    await Task.Run(() => InstallTokenFile.DeleteIfUnchanged(_path, token, _facts, _uid)).ConfigureAwait(false);
                }

                // Any sign-in outcome not listed here maps to Retry, which keeps the file.
                var outcome = result.Outcome switch
                {
                    InstallTokenSignInOutcome.SignedIn => InstallTokenPickupOutcome.SignedIn,
                    InstallTokenSignInOutcome.AlreadySignedIn => InstallTokenPickupOutcome.AlreadySignedIn,
                    InstallTokenSignInOutcome.Rejected => InstallTokenPickupOutcome.Rejected,
                    InstallTokenSignInOutcome.Failed => InstallTokenPickupOutcome.Failed,
                    InstallTokenSignInOutcome.Busy => InstallTokenPickupOutcome.Busy,
                    InstallTokenSignInOutcome.Cancelled => InstallTokenPickupOutcome.Cancelled,
                    _ => InstallTokenPickupOutcome.Retry,
                };

                var description = Describe(outcome);
                if (description is not null)
                {
                    _log("info", $"Install token file: {description} [{source}].");
                }

                // Only Rejected and Failed carry the server's message, matching ShowsMessage.
                return new(outcome,
                    outcome is InstallTokenPickupOutcome.Rejected or InstallTokenPickupOutcome.Failed ? result.Message : null);
            }
            catch (Exception ex)
            {
                // Any exception, including one from sign-in, becomes Retry and leaves the file for
                // the poller's schedule.
                _log("warn", $"Install token pickup failed ({ex.GetType().Name}); the file stays for the next try [{source}].");
                return new(InstallTokenPickupOutcome.Retry);
            }
        }
        finally
        {
            // Reset in finally, so an exception can never leave the pickup locked at 1.
            Volatile.Write(ref _running, 0);
        }
    }

    private static string? Describe(InstallTokenPickupOutcome outcome) => outcome switch
    {
        InstallTokenPickupOutcome.SignedIn => "signed in and removed the file",
        InstallTokenPickupOutcome.AlreadySignedIn => "already signed in; removed the file without using it",
        InstallTokenPickupOutcome.Rejected => "the token was refused; removed the file",
        InstallTokenPickupOutcome.Failed => "the sign-in failed; removed the file",
        _ => null,
    };
}
