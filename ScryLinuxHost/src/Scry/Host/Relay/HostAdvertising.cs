using Microsoft.Extensions.Logging;

namespace Scry.Host.Relay;

/// <summary>
/// The user's "let others connect to this PC" switch. Off is remembered as a marker file, so the
/// host stays hidden across restarts until it is turned on again.
/// </summary>
public sealed class HostAdvertising(HostAdvertising.IAdvertiser advertiser, string offMarkerPath, ILogger<HostAdvertising>? log = null)
{
    /// <summary>What is switched: the relay registration and presence.</summary>
    public interface IAdvertiser
    {
        Task StartAsync();
        Task StopAsync();
    }

    public static string DefaultOffMarkerPath => Path.Combine(RelayPaths.AppDataDirectory, "advertising-off");

    public bool Enabled => !File.Exists(offMarkerPath);

    /// <summary>Starts advertising unless the user turned it off.</summary>
    public Task ApplyAsync() => Enabled ? advertiser.StartAsync() : Task.CompletedTask;

    public async Task SetEnabledAsync(bool enabled)
    {
        if (enabled)
        {
            File.Delete(offMarkerPath);
            await advertiser.StartAsync().ConfigureAwait(false);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(offMarkerPath)!);
            await File.WriteAllTextAsync(offMarkerPath, DateTime.UtcNow.ToString("O")).ConfigureAwait(false);
            await advertiser.StopAsync().ConfigureAwait(false);
        }
        log?.LogInformation("Advertising turned {State}", enabled ? "on" : "off");
    }
}
