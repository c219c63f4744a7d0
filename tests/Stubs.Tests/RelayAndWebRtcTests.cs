using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Scry.Core.Protocol;
using Scry.Core.Relay;
using SIPSorcery.Net;

namespace Stubs.Tests;

/// <summary>A host device registers through <see cref="RelayClient"/> and shows present, and two
/// stand-in WebRTC peers negotiate through the relay's signaling socket, then pass a data-channel message and a video frame.</summary>
public sealed class RelayAndWebRtcTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _account = "owner-" + Guid.NewGuid().ToString("N") + "@example.test";

    [Fact]
    public async Task HostRegistersAndShowsPresent()
    {
        var (client, device) = await OnlineHostAsync();
        Assert.Equal("online", await StatusAsync(device.DeviceId));
        client.ClosePresence();
    }

    [Fact]
    public async Task PresenceConnectsAfterACredentialProviderThatFailedOnce()
    {
        var (client, device) = await OnlineHostAsync(providerFailsFirst: true);
        Assert.Equal("online", await StatusAsync(device.DeviceId));
        client.ClosePresence();
    }

    [Fact]
    public async Task PeersNegotiateThroughSignalingAndPassDataAndVideo()
    {
        var (hostRelay, device) = await OnlineHostAsync();
        var invited = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        hostRelay.InviteReceived += id => invited.TrySetResult(id);
        using var http = Http();
        var created = await (await http.PostAsJsonAsync(relay.BaseUrl + "/v1/sessions", new { hostDeviceId = device.DeviceId }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var sessionId = await invited.Task.WaitAsync(Wait);
        Assert.Equal(created.GetProperty("sessionId").GetString(), sessionId);

        using var hostWs = await JoinAsync(RelayClient.BuildSignalingUrl(relay.BaseUrl, sessionId, SessionRoles.Host,
            RelayCredential.ForDevice(device.DeviceId, device.RegistrationToken)));
        using var clientWs = await JoinAsync(RelayClient.BuildSignalingUrl(relay.BaseUrl, sessionId, SessionRoles.Client,
            RelayCredential.ForAccount(_account)));

        // Host: sends video, opens the input channel, offers (as SessionCoordinator does).
        var h264 = new List<SDPAudioVideoMediaFormat> { new(SDPMediaTypesEnum.video, 100, "H264", 90000, 0, "packetization-mode=1") };
        using var host = new RTCPeerConnection();
        host.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false, h264, MediaStreamStatusEnum.SendOnly));
        var input = await host.createDataChannel("scry-input", new RTCDataChannelInit { ordered = true });
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        input.onopen += () => opened.TrySetResult();

        // Client: receives video, takes the host's channel, answers.
        using var viewer = new RTCPeerConnection();
        viewer.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.video, false, h264, MediaStreamStatusEnum.RecvOnly));
        var message = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.ondatachannel += dc => dc.onmessage += (_, _, data) => message.TrySetResult(dc.label + ":" + Encoding.UTF8.GetString(data));
        viewer.OnVideoFrameReceivedByIndex += (_, _, _, data, _) => frame.TrySetResult(data);

        var offer = host.createOffer();
        await host.setLocalDescription(offer);
        await SendAsync(hostWs, new SdpMessage(SignalTypes.Offer, offer.sdp));
        var received = await ReceiveAsync(clientWs, SignalTypes.Offer);
        Assert.Equal(SetDescriptionResultEnum.OK, viewer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = received.Sdp }));
        var answer = viewer.createAnswer();
        await viewer.setLocalDescription(answer);
        await SendAsync(clientWs, new SdpMessage(SignalTypes.Answer, answer.sdp));
        var reply = await ReceiveAsync(hostWs, SignalTypes.Answer);
        Assert.Equal(SetDescriptionResultEnum.OK, host.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = reply.Sdp }));

        await opened.Task.WaitAsync(Wait);
        Assert.Equal(RTCPeerConnectionState.connected, host.connectionState);
        input.send("{\"type\":\"ping\"}");
        byte[] nal = [0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21];
        host.SendVideo(3000, nal);
        Assert.Equal("scry-input:{\"type\":\"ping\"}", await message.Task.WaitAsync(Wait));
        Assert.Equal(nal, await frame.Task.WaitAsync(Wait));
        hostRelay.ClosePresence();
    }

    private async Task<(RelayClient Client, CachedDevice Device)> OnlineHostAsync(bool providerFailsFirst = false)
    {
        var client = new RelayClient(relay.BaseUrl, () => _account, "linux");
        var device = await client.RegisterDeviceIfNeededAsync(string.Empty, "test-host", _account);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.PresenceStateChanged += (state, _) => { if (state == RelayClient.PresenceState.Connected) connected.TrySetResult(); };
        var asked = 0;
        client.OpenPresence(device.DeviceId, "test-host", () => providerFailsFirst && asked++ == 0
            ? Task.FromException<RelayCredential?>(new HttpRequestException("relay unreachable"))
            : Task.FromResult<RelayCredential?>(RelayCredential.ForDevice(device.DeviceId, device.RegistrationToken)));
        await connected.Task.WaitAsync(Wait);
        return (client, device);
    }

    private async Task<string?> StatusAsync(string deviceId)
    {
        using var http = Http();
        var list = await http.GetFromJsonAsync<JsonElement>(relay.BaseUrl + "/v1/devices");
        return list.GetProperty("devices").EnumerateArray().Single(d => d.GetProperty("deviceId").GetString() == deviceId)
            .GetProperty("status").GetString();
    }

    private HttpClient Http()
    {
        var http = new HttpClient { Timeout = Wait };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _account);
        return http;
    }

    private static async Task<ClientWebSocket> JoinAsync(string url)
    {
        var ws = new ClientWebSocket();
        using var cts = new CancellationTokenSource(Wait);
        await ws.ConnectAsync(new Uri(url), cts.Token);
        return ws;
    }

    private static Task SendAsync(ClientWebSocket ws, SdpMessage message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Reads the socket until a frame of <paramref name="type"/> arrives (relay system frames are skipped).</summary>
    private static async Task<SdpMessage> ReceiveAsync(ClientWebSocket ws, string type)
    {
        using var cts = new CancellationTokenSource(Wait);
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, cts.Token);
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var message = JsonSerializer.Deserialize<SdpMessage>(ms.ToArray());
            if (message?.Type == type) return message;
        }
    }
}
