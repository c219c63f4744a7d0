// Stand-in for the maker's account and billing library (local secret storage), written from this project's calls.
using System.Text.Json;

namespace BravelyAccount;

/// <summary>Key/value secret store the account library keeps its session and install data in.</summary>
public interface IBravelyStorage
{
    /// <summary>The stored bytes, or null when the key was never set (or was deleted).</summary>
    Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);

    Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);

    Task DeleteSecretAsync(string key, CancellationToken ct = default);
}

public static class BravelyStorageFactory
{
    /// <summary>
    /// The per-user store of <paramref name="appSlug"/>: a JSON file readable only by the user under
    /// <c>$XDG_CONFIG_HOME/&lt;slug&gt;/</c> (or <c>~/.config/&lt;slug&gt;/</c>).
    /// </summary>
    public static IBravelyStorage CreateDefault(string appSlug)
    {
        var root = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return new FileBravelyStorage(Path.Combine(root, appSlug, "bravely-secrets.json"));
    }
}

/// <summary>
/// One JSON object (key → base64 value) in one file. Every call re-reads the file, so several
/// processes of the same user (client, install-token command) see each other's writes.
/// </summary>
public sealed class FileBravelyStorage(string path) : IBravelyStorage
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public string FilePath { get; } = path;

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return Read().TryGetValue(key, out var value) ? Convert.FromBase64String(value) : null;
        }
        finally { Gate.Release(); }
    }

    public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        => UpdateAsync(map => map[key] = Convert.ToBase64String(value), ct);

    public Task DeleteSecretAsync(string key, CancellationToken ct = default)
        => UpdateAsync(map => map.Remove(key), ct);

    private async Task UpdateAsync(Action<Dictionary<string, string>> change, CancellationToken ct)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = Read();
            change(map);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(map), ct).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tmp, FilePath, overwrite: true);
        }
        finally { Gate.Release(); }
    }

    private Dictionary<string, string> Read()
        => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
            : new();
}
