using System.Text.Json;

namespace ScryLinuxHost.Services;

/// <summary>
/// This machine's device identity as a Scry host: a stable local device id, the name shown to
/// viewers, the pairing code, and whether a relay registration exists. Persisted as JSON in
/// <c>/var/lib/scry/host-device.json</c> (root) or <c>$XDG_CONFIG_HOME/scry/host-device.json</c>.
/// </summary>
public sealed class HostDeviceService
{
    private readonly object _gate = new();
    private readonly string _path;
    private State _state;

    public HostDeviceService(RuntimeConfig config, string? path = null)
    {
        _path = path ?? ResolvePath();
        _state = Load(_path) ?? new State { DeviceId = Guid.NewGuid().ToString("N") };
        if (string.IsNullOrWhiteSpace(_state.PairingCode))
            _state.PairingCode = Random.Shared.Next(0, 1_000_000).ToString("D6");
        Save();
    }

    public string DeviceId { get { lock (_gate) return _state.DeviceId; } }

    /// <summary>The chosen name, else the machine's host name.</summary>
    public string DeviceName { get { lock (_gate) return string.IsNullOrWhiteSpace(_state.DeviceName) ? Environment.MachineName : _state.DeviceName!; } }

    public string? PairingCode { get { lock (_gate) return _state.PairingCode; } }
    public bool IsRegistered { get { lock (_gate) return _state.Registered; } }
    public bool AnalyticsOptOut { get { lock (_gate) return _state.AnalyticsOptOut; } }
    public string? OwnerUid { get { lock (_gate) return _state.OwnerUid; } }

    public void SetDeviceName(string? name)
    {
        lock (_gate) _state.DeviceName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Save();
    }

    /// <summary>Records that the relay knows this machine, under the given owner.</summary>
    public void MarkRegistered(string ownerUid, string ownerEmail)
    {
        lock (_gate)
        {
            _state.Registered = true;
            _state.OwnerUid = ownerUid;
            _state.OwnerEmail = ownerEmail;
        }
        Save();
    }

    private void Save()
    {
        string json;
        lock (_gate) json = JsonSerializer.Serialize(_state);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, json);
        }
        catch (Exception) { /* an unwritable state dir keeps the identity for this run only */ }
    }

    private static State? Load(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) : null; }
        catch (Exception) { return null; }
    }

    private static string ResolvePath()
    {
        try
        {
            Directory.CreateDirectory("/var/lib/scry");
            var probe = Path.Combine("/var/lib/scry", ".probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return "/var/lib/scry/host-device.json";
        }
        catch (Exception)
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(xdg))
                xdg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(xdg, "scry", "host-device.json");
        }
    }

    private sealed class State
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
