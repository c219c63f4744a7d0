using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Scry.Client;
using Scry.ViewModels;
using Stubs.Tests;

namespace Scry.Tests;

/// <summary>The device list against the relay stand-in: presence, the dragged order saved, rename, remove.</summary>
public sealed class DevicesTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private const string Account = "devices@example.com";

    /// <summary>Runs the order saver's debounce at once.</summary>
    private sealed class AtOnce : IDeviceListScheduler
    {
        public DateTimeOffset Now => DateTimeOffset.UtcNow;
        public IDisposable? After(TimeSpan delay, Action action) { Task.Run(action); return null; }
    }

    private async Task<JsonElement> RelayListAsync(HttpClient http) =>
        (await http.GetFromJsonAsync<JsonElement>(relay.BaseUrl + "/v1/devices"));

    [Fact]
    public async Task ListShowsPresenceAndReorderRenameRemoveReachTheRelay()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Account);
        var ids = new List<string>();
        string? onlineToken = null;
        foreach (var name in new[] { "studio", "laptop", "nas" })
        {
            var reply = await (await http.PostAsJsonAsync(relay.BaseUrl + "/v1/devices", new { deviceId = "", platform = "linux", name }))
                .Content.ReadFromJsonAsync<JsonElement>();
            ids.Add(reply.GetProperty("deviceId").GetString()!);
            onlineToken ??= reply.GetProperty("registrationToken").GetString();
        }
        using var presence = new ClientWebSocket();
        await presence.ConnectAsync(new Uri($"{relay.BaseUrl.Replace("http", "ws")}/v1/presence/{ids[0]}?registrationToken={onlineToken}&deviceId={ids[0]}"), default);
        var vm = new DeviceListViewModel(() => Task.FromResult(Account), relayBaseUrl: relay.BaseUrl, scheduler: new AtOnce());

        await vm.RefreshAsync();
        Assert.Equal([true, false, false], ids.Select(id => vm.Devices.Single(d => d.DeviceId == id).IsOnline));

        Assert.True(vm.MoveTo(ids[2], 0));
        for (var i = 0; i < 50 && (await RelayListAsync(http)).GetProperty("order").ValueKind != JsonValueKind.Array; i++) await Task.Delay(100);
        Assert.Equal([ids[2], ids[0], ids[1]], (await RelayListAsync(http)).GetProperty("order").EnumerateArray().Select(e => e.GetString()));

        Assert.Null(await vm.RenameDeviceAsync(vm.Devices.Single(d => d.DeviceId == ids[1]), "  Render box "));
        Assert.Equal("Render box", vm.Devices.Single(d => d.DeviceId == ids[1]).DisplayName);

        Assert.Null(await vm.RemoveDeviceAsync(vm.Devices.Single(d => d.DeviceId == ids[0])));
        Assert.DoesNotContain(ids[0], (await RelayListAsync(http)).GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("deviceId").GetString()));
        Assert.Equal([ids[2], ids[1]], vm.Devices.Select(d => d.DeviceId));
    }

    [Fact]
    public async Task AFirstReadThatFailsShowsTheFailedStateAndNotTheEmptyPromise()
    {
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var unreachable = $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        var vm = new DeviceListViewModel(() => Task.FromResult(Account), relayBaseUrl: unreachable, scheduler: new AtOnce());

        await vm.RefreshAsync();

        Assert.Equal((true, false), (vm.LoadFailed, vm.ShowEmptyState));
    }

    [Fact]
    public async Task RenamingADeviceTheAccountNoLongerHoldsSaysSo()
    {
        var vm = new DeviceListViewModel(() => Task.FromResult("other@example.com"), relayBaseUrl: relay.BaseUrl);
        var gone = HostDeviceItem.From(new ClientRelayClient.HostDeviceDto("no-such-device", "old", null, "linux", "offline", null));
        Assert.Equal(DeviceListViewModel.DeviceGoneText, await vm.RenameDeviceAsync(gone, "new"));
    }

    [Fact]
    public void AFocusedListReadsAgainOnlyWhenItsLastReadIsStale()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.False(DeviceListFreshness.ShouldReadOnFocus(null, now));
        Assert.False(DeviceListFreshness.ShouldReadOnFocus(now.AddSeconds(-5), now));
        Assert.True(DeviceListFreshness.ShouldReadOnFocus(now.AddSeconds(-11), now));
    }
}
