#if WINDOWS
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Scry.Utilities;

namespace Scry.Services;

/// <summary>
/// This PC's identity as a Scry host (Windows): a stable device id, the name viewers see, the
/// pairing code and the relay registration, kept as JSON in <see cref="AppPaths.DeviceFile"/>.
/// </summary>
public sealed class HostDeviceService
{
    private readonly DeviceFile<HostState> _file;

    public HostDeviceService(ILogger<HostDeviceService>? logger)
    {
        _file = new DeviceFile<HostState>(AppPaths.DeviceFile, logger);
        _file.Update(s =>
        {
            if (string.IsNullOrWhiteSpace(s.DeviceId)) s.DeviceId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(s.PairingCode)) s.PairingCode = Random.Shared.Next(0, 1_000_000).ToString("D6");
        });
    }

    public string DeviceId => _file.Read(s => s.DeviceId);

    /// <summary>The chosen name, else the machine name.</summary>
    public string DeviceName => _file.Read(s => string.IsNullOrWhiteSpace(s.DeviceName) ? Environment.MachineName : s.DeviceName!);

    public string? PairingCode => _file.Read(s => s.PairingCode);
    public bool IsRegistered => _file.Read(s => s.Registered);
    public bool AnalyticsOptOut { get => _file.Read(s => s.AnalyticsOptOut); set => _file.Update(s => s.AnalyticsOptOut = value); }
    public string? OwnerUid => _file.Read(s => s.OwnerUid);

    /// <summary>The email of the account this PC is registered to.</summary>
    public string? SignedInEmail => _file.Read(s => s.OwnerEmail);

    public void SetDeviceName(string? name) => _file.Update(s => s.DeviceName = string.IsNullOrWhiteSpace(name) ? null : name.Trim());

    /// <summary>Records that the relay knows this PC, under the given owner.</summary>
    public void MarkRegistered(string ownerUid, string ownerEmail) => _file.Update(s =>
    {
        s.Registered = true;
        s.OwnerUid = ownerUid;
        s.OwnerEmail = ownerEmail;
    });

    private sealed class HostState
    {
        public string DeviceId { get; set; } = "";
        public string? DeviceName { get; set; }
        public string? PairingCode { get; set; }
        public bool Registered { get; set; }
        public bool AnalyticsOptOut { get; set; }
        public string? OwnerUid { get; set; }
        public string? OwnerEmail { get; set; }
    }
}

/// <summary>
/// The viewer's identity on this PC: a stable install-scoped device id and the analytics opt-out,
/// kept in <see cref="AppPaths.ClientDeviceFile"/>.
/// </summary>
public sealed class ClientDeviceService
{
    private readonly DeviceFile<ClientState> _file = new(AppPaths.ClientDeviceFile, null);

    public ClientDeviceService()
        => _file.Update(s => { if (string.IsNullOrWhiteSpace(s.DeviceId)) s.DeviceId = Guid.NewGuid().ToString("N"); });

    public string DeviceId => _file.Read(s => s.DeviceId);
    public bool AnalyticsOptOut => _file.Read(s => s.AnalyticsOptOut);

    /// <summary>
    /// The signed-in account's email as the account library holds it, remembered so it still shows
    /// while the library is loading; <see cref="ClearSignedInUser"/> forgets it at sign-out.
    /// </summary>
    public string? SignedInEmail
    {
        get
        {
            var email = (System.Windows.Application.Current as App)?.BravelyAccountObserver?.Manager.Account?.Email;
            if (string.IsNullOrWhiteSpace(email)) return _file.Read(s => s.SignedInEmail);
            if (_file.Read(s => s.SignedInEmail) != email) _file.Update(s => s.SignedInEmail = email);
            return email;
        }
    }

    /// <summary>Remembers who signed in on this PC (set after each sign-in).</summary>
    public void SetSignedInUser(string uid, string email) => _file.Update(s => { s.SignedInUid = uid; s.SignedInEmail = email; });

    public void ClearSignedInUser() => _file.Update(s => { s.SignedInUid = null; s.SignedInEmail = null; });

    /// <summary>
    /// The client's identity lives only in <see cref="AppPaths.ClientDeviceFile"/>; an
    /// install without that file gets one now, so the id is fixed from the first start.
    /// </summary>
    public static void MigrateFromLegacyIfNeeded()
    {
        if (!File.Exists(AppPaths.ClientDeviceFile)) _ = new ClientDeviceService();
    }

    private sealed class ClientState
    {
        public string DeviceId { get; set; } = "";
        public bool AnalyticsOptOut { get; set; }
        public string? SignedInEmail { get; set; }
        public string? SignedInUid { get; set; }
    }
}

/// <summary>A small JSON state file read once and written on each change; a write failure is logged and the state kept in memory.</summary>
internal sealed class DeviceFile<T> where T : class, new()
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly ILogger? _logger;
    private readonly T _state;

    public DeviceFile(string path, ILogger? logger)
    {
        _path = path;
        _logger = logger;
        try { _state = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Device file {Path} unreadable; starting fresh", path);
            _state = new T();
        }
    }

    public TResult Read<TResult>(Func<T, TResult> read) { lock (_gate) return read(_state); }

    public void Update(Action<T> change)
    {
        string json;
        lock (_gate) { change(_state); json = JsonSerializer.Serialize(_state); }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Device file {Path} could not be written", _path);
        }
    }
}
#endif
