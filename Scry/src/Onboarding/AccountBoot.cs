namespace Scry.Onboarding;

/// <summary>
/// A background boot for an object that must exist before anything reads it, with
/// retries and backoff between failed attempts. One boot per instance; nothing here
/// throws at its caller.
/// </summary>
internal sealed class AccountBoot<T> where T : class
{
    private readonly Func<CancellationToken, Task<T>> _create;
    private readonly Action<Exception, int>? _onFailure;
    private readonly Func<int, TimeSpan> _backoff;
    private Task<T>? _boot;
    private readonly object _gate = new();

    public AccountBoot(Func<CancellationToken, Task<T>> create, Action<Exception, int>? onFailure = null, Func<int, TimeSpan>? backoff = null)
    {
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _onFailure = onFailure;
        _backoff = backoff ?? DefaultBackoff;
    }

    /// <summary>1s, 2s, 4s, 8s, 16s, then 30s.</summary>
    public static TimeSpan DefaultBackoff(int attempt)
        => TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Clamp(attempt - 1, 0, 5)));

    /// <summary>
    /// Start the boot (idempotent: a second call returns the first boot's Task). It retries
    /// until it succeeds or <paramref name="ct"/> is cancelled, and runs on the thread pool,
    /// never the caller's context.
    /// </summary>
    public Task<T> Start(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The lock and the ??= make a single boot per instance, even under concurrent Start
            // calls; the token of a later call is ignored.
            return _boot ??= Task.Run(() => RunAsync(ct), CancellationToken.None);
        }
    }

    private async Task<T> RunAsync(CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await _create(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    _onFailure?.Invoke(ex, attempt);
                }
                catch
                {
                    // a diagnostic sink never breaks the loop
                }

                // Cancelling during the wait ends the boot with a cancelled Task rather than
                // another attempt.
                await Task.Delay(_backoff(attempt), ct).ConfigureAwait(false);
            }
        }
    }
}
