using System.Text.Json;

namespace Scry.Host.Relay;

/// <summary>The relay device registration stored as JSON in the service's data folder.</summary>
public sealed class RelayDeviceFileCache(string path) : IRelayDeviceCache
{
    public CachedDevice? TryLoad()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<CachedDevice>(File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save(CachedDevice device)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(device));
    }

    public void Clear()
    {
        try { File.Delete(path); }
        catch (IOException) { }
    }
}
