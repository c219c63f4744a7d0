using Microsoft.Extensions.Logging;
using Scry.Shared.Displays;

namespace Scry.Host.VirtualDisplay;

/// <summary>
/// The host's one virtual display over <see cref="IVirtualDisplayPlatform"/>: made at a size on
/// request, removed at once or after <see cref="VirtualDisplayPolicy.Grace"/> when a session ends,
/// and kept while a session holds it.
/// </summary>
public sealed class VirtualDisplayHost(IVirtualDisplayPlatform platform, ILogger<VirtualDisplayHost>? log = null) : IVirtualDisplayHost
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _holds;
    private CancellationTokenSource? _grace;

    public bool Exists { get; private set; }

    public PixelSize? CreatedFor { get; private set; }

    public string? WhyUnavailable() => VirtualDisplayPolicy.WhyUnavailable(platform.Facts());

    public async Task<bool> CreateAsync(PixelSize size)
    {
        CancelGrace();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var problem = await Task.Run(() => platform.Create(size)).ConfigureAwait(false);
            Exists = problem is null;
            CreatedFor = Exists ? size : null;
            if (problem is not null) log?.LogWarning("Virtual display not made at {Size}: {Problem}", size, problem);
            return Exists;
        }
        finally { _gate.Release(); }
    }

    public async Task RemoveAsync(string reason)
    {
        CancelGrace();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!Exists) return;
            await Task.Run(platform.Close).ConfigureAwait(false);
            (Exists, CreatedFor) = (false, null);
            log?.LogInformation("Virtual display removed ({Reason})", reason);
        }
        finally { _gate.Release(); }
    }

    public void ReleaseWithGrace()
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _grace, cts)?.Cancel();
        _ = Task.Delay(VirtualDisplayPolicy.Grace, cts.Token).ContinueWith(async t =>
        {
            if (!t.IsCanceled && Volatile.Read(ref _holds) == 0) await RemoveAsync("grace elapsed").ConfigureAwait(false);
        }, TaskScheduler.Default);
    }

    public void Hold()
    {
        Interlocked.Increment(ref _holds);
        CancelGrace();
    }

    public void Release() => Interlocked.Decrement(ref _holds);

    private void CancelGrace() => Interlocked.Exchange(ref _grace, null)?.Cancel();
}
