using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Scry.Core.Platform;
using Scry.Core.Relay;
using ScryLinuxHost.Services;
using SIPSorcery.Net;
using Stubs.Tests;
using IInputInjector = ScryLinuxHost.Services.IInputInjector;
using IScreenCaptureBackend = ScryLinuxHost.Services.IScreenCaptureBackend;

namespace ScryLinuxHost.Service.Tests;

/// <summary>How a hosted session ends: a viewer's goodbye, whatever reason it gives, is a normal end.</summary>
public sealed class SessionEndTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task ViewersByeWithItsReasonIsNotAnUnexpectedDeath()
    {
        var account = "owner-" + Guid.NewGuid().ToString("N") + "@example.test";
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", account);
        var support = await (await http.PostAsync(relay.BaseUrl + "/v1/support-sessions", null))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var sessionId = support.GetProperty("sessionId").GetString()!;

        var coordinator = new SessionCoordinator(new RuntimeConfig { RelayBaseUrl = relay.BaseUrl }, new NoCapture(), new NoInput(),
            () => Task.FromResult<RelayCredential?>(RelayCredential.ForAccount(account)), new NoClipboard());
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var report = new TaskCompletionSource<SessionCoordinator.SessionReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? death = null;
        coordinator.StateChanged += (state, _) => { if (state == SessionCoordinator.State.Connected) connected.TrySetResult(); };
        coordinator.SessionReported += r => report.TrySetResult(r);
        coordinator.UnexpectedSessionDeath += reason => death = reason;
        await coordinator.StartAsync(sessionId, null, useBackendFrames: false);

        using var viewerWs = new ClientWebSocket();
        await viewerWs.ConnectAsync(new Uri(RelayClient.BuildSignalingUrl(relay.BaseUrl, sessionId, "client",
            RelayCredential.ForAccount(account), support.GetProperty("code").GetString())), CancellationToken.None);
        using var viewer = new RTCPeerConnection();
        Assert.Equal(SetDescriptionResultEnum.OK, viewer.setRemoteDescription(new RTCSessionDescriptionInit
            { type = RTCSdpType.offer, sdp = (await ReceiveAsync(viewerWs, "offer")).GetProperty("sdp").GetString() }));
        var answer = viewer.createAnswer();
        await viewer.setLocalDescription(answer);
        await SendAsync(viewerWs, new { type = "answer", sdp = answer.sdp });
        await connected.Task.WaitAsync(Wait);

        await SendAsync(viewerWs, new { type = "bye", reason = "user_disconnect" });
        var ended = await report.Task.WaitAsync(Wait);

        Assert.Equal("user_disconnect", ended.EndReason);
        Assert.Null(death);
    }

    private static Task SendAsync(ClientWebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonElement> ReceiveAsync(ClientWebSocket ws, string type)
    {
        using var cts = new CancellationTokenSource(Wait);
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do { result = await ws.ReceiveAsync(buffer, cts.Token); ms.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
            var message = JsonDocument.Parse(ms.ToArray()).RootElement;
            if (message.GetProperty("type").GetString() == type) return message;
        }
    }

    private sealed class NoCapture : IScreenCaptureBackend
    {
        public event Action<CapturedFrame>? FrameCaptured { add { } remove { } }
        public event Action<int>? CaptureStalled { add { } remove { } }
        public string CaptureBackend => "none";
        public VideoCodec Codec => VideoCodec.H264;
        public CaptureWatchdogStats CaptureStats => default;
        public int TargetFps { get; set; }
        public int? MaxDimension { get; set; }
        public int? MaxBitrateKbps { get; set; }
        public int? MinBitrateKbps { get; set; }
        public Task StartAsync(VideoCodec codec = VideoCodec.H264) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public Task ForceKeyFrameAsync() => Task.CompletedTask;
        public Task SwitchCodecAsync(VideoCodec codec) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class NoInput : IInputInjector
    {
        public void Handle(string type, JsonElement payload) { }
        public void ResetModifiers() { }
    }

    private sealed class NoClipboard : IClipboardService
    {
        public bool IsAvailable => false;
        public string? TryReadText() => null;
        public void WriteText(string? text) { }
    }
}
