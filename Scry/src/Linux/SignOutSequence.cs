namespace Scry.Services;

/// <summary>
/// The GTK client's sign-out: the app's steps (end the viewer session, stop sharing, sign the account out, forget it
/// locally, back to sign-in) run in order, each once, a failing step logged and passed over so one broken part does
/// not leave the user half signed in. Surface names where the sign-out was asked for, for the log.
/// </summary>
public sealed class SignOutSequence(IReadOnlyList<(string What, Func<Task> Step)> steps)
{
    private int _running;

    /// <summary>Runs every step; the first failure is thrown after the rest have run. A second call while one runs does nothing.</summary>
    public async Task RunAsync(string surface, CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        Exception? first = null;
        try
        {
            DiagnosticLogBuffer.Shared.Add("info", "auth", "Sign-out from " + surface);
            foreach (var (what, step) in steps)
            {
                try
                {
                    await step().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Add("warn", "auth", $"Sign-out could not {what}; carrying on", ex);
                    first ??= ex;
                }
            }
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
        if (first is not null) throw first;
    }

    /// <summary>As <see cref="RunAsync"/>, with any failure only logged.</summary>
    public async Task RunBestEffortAsync(string surface, CancellationToken ct = default)
    {
        try { await RunAsync(surface, ct).ConfigureAwait(true); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "auth", "Sign-out from " + surface + " did not finish cleanly", ex); }
    }
}
