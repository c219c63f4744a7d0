namespace Scry.Host.Relay;

public sealed partial class HostSupervisor
{
    /// <summary>This machine's relay device registration (deviceId + registration token), kept across restarts.</summary>
    private readonly IRelayDeviceCache _deviceCache = new RelayDeviceFileCache(RelayPaths.RelayCacheFile);

    /// <summary>The machine credential presence was opened with; sessions authenticate with it too.</summary>
    private RelayCredential? _deviceCredential;

    /// <summary>
    /// Presence asks on each (re)connect: the machine credential when there is one, else the
    /// signed-in account's token, else nothing (presence then waits for a sign-in).
    /// </summary>
    private async Task<RelayCredential?> PresenceCredentialAsync()
    {
        if (_deviceCredential is { } device) return device;
        var token = await _credentials.GetIdTokenAsync().ConfigureAwait(false);
        return string.IsNullOrEmpty(token) ? null : RelayCredential.ForAccount(token);
    }
}
