using System.Threading;
using System.Threading.Tasks;
namespace Scry.Core.SelfUpdate
{
    /// <summary>
    /// Platform self-update integration seam.
    /// </summary>
    public interface IUpdateProvider
    {
        /// <summary>
        /// False when auto-update is disabled for this process.
        /// </summary>
        bool CanCheckForUpdates { get; }

        /// <summary>The channel the provider is resolving updates against.</summary>
        UpdateChannel Channel { get; }

        /// <summary>
        /// Checks the configured release channel. Returns the available update, or
        /// <c>null</c> when no newer release exists.
        /// </summary>
        Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads the supplied update package.
        /// </summary>
        Task DownloadUpdatesAsync(AvailableUpdate update, CancellationToken cancellationToken = default);

        /// <summary>
        /// Stages the update so it applies when the process exits.
        /// </summary>
        void ApplyOnExit(AvailableUpdate update);

        /// <summary>
        /// Applies the update and relaunches the new version immediately.
        /// </summary>
        void ApplyAndRestart(AvailableUpdate update);
    }
    /// <summary>
    /// Release channel the provider resolves updates against.
    /// </summary>
    public enum UpdateChannel
    {
        Stable,
        Beta,
    }
}
