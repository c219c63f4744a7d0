namespace Scry.Host.Relay;

/// <summary>
/// On-disk locations for the advertised relay cache, the host's stable device id and the
/// user-level backend-assert secret store.
/// </summary>
internal static class RelayPaths
{
    /// <summary>%APPDATA%\Scry</summary>
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RelayConstants.AppDataFolderName);

    /// <summary>
    /// Recomputed on each read but always lands in the same folder, because AppDataDirectory is
    /// resolved once at type initialisation.
    /// </summary>
    public static string RelayCacheFile => Path.Combine(AppDataDirectory, RelayConstants.RelayCacheFileName);

    /// <summary>
    /// The device id lives beside the relay cache, so clearing the Scry folder also resets the
    /// host's identity.
    /// </summary>
    public static string DeviceFile => Path.Combine(AppDataDirectory, RelayConstants.DeviceFileName);

    /// <summary>The backend-assert secret store under the given user profile's AppData\Local.</summary>
    public static string UserBasStorePath(string userProfileDir) =>
        Path.Combine(userProfileDir, "AppData", "Local", RelayConstants.UserBasStoreRelativePath);
}
