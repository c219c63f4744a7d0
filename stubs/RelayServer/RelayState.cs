// Stand-in for the product's relay server, written from the calls this code makes: the in-memory state
// (accounts, devices, sessions, support codes, device-login codes) and the WebSocket connection helper.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Scry.Stubs.RelayServer;

/// <summary>A device registered under an account; online while its presence socket is open.</summary>
public sealed class Device
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public required string Token { get; init; }
    public string Name { get; set; } = string.Empty;
    public string Platform { get; set; } = "linux";
    public string? Label { get; set; }
    public long LastSeenAt { get; set; }
    public Conn? Presence { get; set; }

    public object ToDto() => new
    {
        deviceId = Id, name = Name, label = Label, platform = Platform,
        status = Presence is null ? "offline" : "online", lastSeenAt = LastSeenAt,
    };
}

/// <summary>A signaling session between one host and one client peer; support sessions carry a code.</summary>
public sealed class Session
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public string? HostDeviceId { get; init; }
    public string? Code { get; init; }
    public long ExpiresAt { get; init; } = long.MaxValue;
    public Dictionary<string, Conn> Peers { get; } = new();
    /// <summary>Frames for a role that has not joined yet, delivered when it does.</summary>
    public Dictionary<string, List<string>> Pending { get; } = new();
}

/// <summary>A device-code login waiting for the user to approve it.</summary>
public sealed class DeviceLogin
{
    public required string DeviceCode { get; init; }
    public required string UserCode { get; init; }
    public required string Name { get; init; }
    public required string Platform { get; init; }
    public required string LocalDeviceId { get; init; }
    public long ExpiresAt { get; init; }
    public Device? Approved { get; set; }
}

/// <summary>The relay's whole memory. Every access holds <see cref="Gate"/>; socket sends happen outside it.</summary>
public sealed class RelayState
{
    public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public readonly object Gate = new();
    public readonly Dictionary<string, Device> Devices = new();
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, DeviceLogin> Logins = new();
    public readonly Dictionary<string, List<string>> Orders = new();
    public readonly Dictionary<string, List<Conn>> Events = new();
    public readonly List<string> Diagnostics = new();

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string NewId() => Guid.NewGuid().ToString("N");
    public static string NewCode() => RandomNumberGenerator.GetString(CodeAlphabet, 8);

    /// <summary>Letters and digits only, upper-cased: the shape the clients normalise codes to.</summary>
    public static string Norm(string? code) =>
        new((code ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// The account a token names: any non-empty token is an account (the account stand-in signs anyone in);
    /// a JWT-shaped token names the account in its <c>email</c> (else <c>sub</c>) claim.
    /// </summary>
    public static string? AccountOf(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parts = token.Split('.');
        if (parts.Length == 3)
        {
            try
            {
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                using var doc = JsonDocument.Parse(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
                foreach (var claim in new[] { "email", "sub" })
                    if (doc.RootElement.TryGetProperty(claim, out var v) && v.GetString() is { Length: > 0 } s) return s;
            }
            catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException) { }
        }
        return token;
    }

    /// <summary>Register (or re-register) a device for an account; null when the id belongs to another account.</summary>
    public Device? Register(string account, string? deviceId, string? name, string? platform)
    {
        lock (Gate)
        {
            var id = string.IsNullOrWhiteSpace(deviceId) ? NewId() : deviceId;
            if (Devices.TryGetValue(id, out var d))
            {
                if (d.Owner != account) return null;
            }
            else Devices[id] = d = new Device { Id = id, Owner = account, Token = NewId() + NewId(), LastSeenAt = Now };
            if (!string.IsNullOrWhiteSpace(name)) d.Name = name;
            if (!string.IsNullOrWhiteSpace(platform)) d.Platform = platform;
            return d;
        }
    }

    /// <summary>Tell every account-events socket of <paramref name="account"/> that its devices changed.</summary>
    public void Notify(string account, string reason, string? deviceId)
    {
        List<Conn> conns;
        lock (Gate) conns = Events.TryGetValue(account, out var l) ? [.. l] : [];
        foreach (var c in conns) _ = c.SendAsync(new { type = "devices_changed", reason, deviceId });
    }
}

/// <summary>One accepted WebSocket: serialised sends, whole-message text receives.</summary>
public sealed class Conn(WebSocket ws)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public Task SendAsync(object message) => SendTextAsync(JsonSerializer.Serialize(message));

    public async Task SendTextAsync(string text)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        finally { _sendLock.Release(); }
    }

    /// <summary>The next text message, or null once the peer closed or the socket failed.</summary>
    public async Task<string?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        try
        {
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { return null; }
    }

    public async Task CloseAsync(string reason)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        finally { _sendLock.Release(); }
    }
}
