/*
 * Cancellable asynchronous start, stop and restart of the host; StartAsync and RestartAsync report
 * success as a bool, and IsRunning exposes the current state.
 */
using System.Threading;
using System.Threading.Tasks;
namespace Scry.Core.Platform
{
    /// <summary>
    /// Host lifecycle control surface (start/stop/restart).
    /// </summary>
    public interface IHostLifecycle
    {
        bool IsRunning { get; }
        Task<bool> StartAsync(CancellationToken ct = default);
        Task StopAsync(CancellationToken ct = default);
        Task<bool> RestartAsync(CancellationToken ct = default);
    }
}
