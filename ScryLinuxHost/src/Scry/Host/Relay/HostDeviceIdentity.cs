using System.Text.Json;

namespace Scry.Host.Relay;

/// <summary>This PC as the relay knows it: the machine name and a stable local id kept in <see cref="RelayPaths.DeviceFile"/>.</summary>
public sealed class HostDeviceIdentity
{
    private sealed record Stored(string LocalDeviceId);

    public string DeviceName { get; private set; } = Environment.MachineName;

    public string LocalDeviceId { get; private set; } = string.Empty;

    /// <summary>Reads the local id, creating and saving one the first time.</summary>
    public void Load()
    {
        DeviceName = Environment.MachineName;
        var path = RelayPaths.DeviceFile;
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) is { LocalDeviceId.Length: > 0 } stored)
            {
                LocalDeviceId = stored.LocalDeviceId;
                return;
            }
        }
        catch (JsonException) { }
        LocalDeviceId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Stored(LocalDeviceId)));
    }
}
