#if WINDOWS
namespace Scry.Services;

/// <summary>
/// The WPF client's updater as the App, tray popover and settings drive it (Velopack-backed:
/// <see cref="VelopackUpdateProvider"/>, made by <see cref="UpdateProviderFactory"/>).
/// </summary>
public interface IUpdateProvider
{
    /// <summary>False when the app was not installed by the updater (no feed to check).</summary>
    bool CanCheckForUpdates { get; }

    /// <summary>Starts the background checks.</summary>
    void StartPeriodicChecks();

    void StopPeriodicChecks();

    /// <summary>Silent check: downloads an update and applies it, restarting with <paramref name="restartArgs"/>.</summary>
    Task CheckAndApplyAsync(IReadOnlyList<string>? restartArgs = null);

    /// <summary>The user's check: shows the result and asks before restarting.</summary>
    Task CheckInteractiveAsync(IProgress<int>? downloadProgress = null, bool ignorePendingRestart = false);

    /// <summary>Asks about an update that is downloaded and waiting for a restart, if any.</summary>
    Task PromptIfPendingAsync(System.Windows.Window? owner = null);
}
#endif
