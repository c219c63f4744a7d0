namespace Scry.Host.Relay;

/// <summary>Compile-time defaults for the host agent's relay/backend wiring.</summary>
internal static class RelayConstants
{
    /// <summary>Production deployment of the relay; the default for <see cref="RelayBaseUrl"/>.</summary>
    public const string ProductionRelayBaseUrl = "https://scry-relay.example";

    /// <summary>The relay base URL in use (defaults to production).</summary>
    public static string RelayBaseUrl { get; internal set; } = ProductionRelayBaseUrl;

    /// <summary>
    /// Fixed platform tag for this agent, which always runs on Windows.
    /// </summary>
    public const string Platform = "windows";

    /// <summary>Folder under %APPDATA% for the advertised relay cache + host id.</summary>
    public const string AppDataFolderName = "Scry";

    /// <summary>
    /// File names under AppDataDirectory; RelayPaths joins them onto %APPDATA%\Scry, so keep them
    /// bare names without separators.
    /// </summary>
    public const string RelayCacheFileName = "relay.json";
    public const string DeviceFileName = "host-device.json";

    /// <summary>
    /// The provisioned user-level backend-assert secret, relative to the interactive user's
    /// %LOCALAPPDATA%. See <see cref="RelayPaths.UserBasStorePath"/>.
    /// </summary>
    public const string UserBasStoreRelativePath = @"ExampleVendor\scry\secrets\bas.v1";
}
