namespace Scry.Host.Relay;

/// <summary>
/// Back-off for restarting the secure-desktop worker within one session: 1, 2, 4, 8 s, then no more
/// until <see cref="Reset"/> (a new session).
/// </summary>
public sealed class WorkerRespawnPolicy
{
    private const int MaxAttempts = 4;
    private int _attempts;

    public bool TryNext(out TimeSpan delay)
    {
        delay = TimeSpan.FromSeconds(1 << Math.Min(_attempts, MaxAttempts - 1));
        return _attempts++ < MaxAttempts;
    }

    public void Reset() => _attempts = 0;
}
