// Stand-in for SIPSorcery (the WebRTC library), written from this project's calls: data channels, and the loopback
// TCP link that carries them and the media between the two peer connections.
//
// Wire: frames of [type:1][length:4, big-endian][body].
//   DcOpen    [id:2][label, UTF-8]                      DcClose [id:2]
//   DcMessage [id:2][payload protocol (PPID):1][data]
//   Video / Audio [stream index:1][seq:2][timestamp:4][ssrc:4][payload type:1][frame]
//   Rtcp      [media type:1][stream index:1][PSFB type:1][sender ssrc:4][media ssrc:4]
//   Ping / Pong (empty): the connectivity check timed into ChecklistEntry.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.Net;

public enum RTCDataChannelState { connecting, open, closing, closed }

/// <summary>SCTP payload protocol identifiers of data channel messages (RFC 8831).</summary>
public enum DataChannelPayloadProtocols : byte
{
    WebRTC_DCEP = 50, WebRTC_String = 51, WebRTC_Binary_Partial = 52, WebRTC_Binary = 53,
    WebRTC_String_Partial = 54, WebRTC_String_Empty = 56, WebRTC_Binary_Empty = 57,
}

public class RTCDataChannelInit
{
    public bool? ordered { get; set; }
}

/// <summary>A data channel. Messages are always delivered in order and reliably: the link is one TCP stream.</summary>
public class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;
    private long _bufferedAmount;

    internal RTCDataChannel(RTCPeerConnection pc, string label, RTCDataChannelInit? init)
    {
        _pc = pc;
        this.label = label;
        ordered = init?.ordered ?? true;
    }

    public string label { get; }
    public ushort? id { get; internal set; }
    public bool ordered { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
    public bool IsOpened => readyState == RTCDataChannelState.open;

    /// <summary>Bytes handed to <see cref="send(byte[])"/> that the link has not written yet.</summary>
    public ulong bufferedAmount => (ulong)Math.Max(0, Interlocked.Read(ref _bufferedAmount));

    public event Action? onopen;
    public event Action? onclose;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(string message) => Send(message.Length == 0 ? DataChannelPayloadProtocols.WebRTC_String_Empty : DataChannelPayloadProtocols.WebRTC_String,
        Encoding.UTF8.GetBytes(message));

    public void send(byte[] data) => Send(data.Length == 0 ? DataChannelPayloadProtocols.WebRTC_Binary_Empty : DataChannelPayloadProtocols.WebRTC_Binary, data);

    public void close()
    {
        if (readyState is RTCDataChannelState.closed or RTCDataChannelState.closing) return;
        if (readyState == RTCDataChannelState.open && id is { } channelId)
        {
            readyState = RTCDataChannelState.closing;
            try { _pc.SendFrame(LoopbackLink.DcClose, [(byte)(channelId >> 8), (byte)channelId]); } catch { }
        }
        SetClosed();
    }

    private void Send(DataChannelPayloadProtocols ppid, byte[] data)
    {
        if (readyState != RTCDataChannelState.open || id is not { } channelId)
        {
            throw new InvalidOperationException($"Data channel {label} is {readyState}; nothing can be sent.");
        }
        _pc.SendFrame(LoopbackLink.DcMessage, [(byte)(channelId >> 8), (byte)channelId, (byte)ppid, .. data], this);
    }

    internal void AddBuffered(long delta) => Interlocked.Add(ref _bufferedAmount, delta);

    internal void SetOpen(bool raise = true)
    {
        readyState = RTCDataChannelState.open;
        if (raise) onopen?.Invoke();
    }

    internal void SetClosed()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }

    internal void Receive(DataChannelPayloadProtocols ppid, byte[] data)
    {
        if (readyState == RTCDataChannelState.open) onmessage?.Invoke(this, ppid, data);
    }
}

/// <summary>The framed TCP connection between the two peer connections: one writer task, one reader task.</summary>
internal sealed class LoopbackLink : IDisposable
{
    internal const byte DcOpen = 1, DcMessage = 2, DcClose = 3, Video = 4, Audio = 5, Rtcp = 6, Ping = 7, Pong = 8;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly Channel<(byte[] Frame, RTCDataChannel? Channel)> _outbound = Channel.CreateUnbounded<(byte[], RTCDataChannel?)>();
    private readonly Action<byte, byte[], IPEndPoint> _onFrame;
    private readonly Action _onEnded;
    private readonly IPEndPoint _remote;
    private int _ended;
    private volatile bool _closedLocally;

    public LoopbackLink(TcpClient client, Action<byte, byte[], IPEndPoint> onFrame, Action onEnded)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
        _remote = (IPEndPoint)client.Client.RemoteEndPoint!;
        _onFrame = onFrame;
        _onEnded = onEnded;
    }

    public void Start()
    {
        _ = Task.Run(WriteLoopAsync);
        _ = Task.Run(ReadLoopAsync);
    }

    public void Send(byte type, byte[] body, RTCDataChannel? channel)
    {
        var frame = new byte[5 + body.Length];
        frame[0] = type;
        MediaStream.BE((uint)body.Length).CopyTo(frame, 1);
        body.CopyTo(frame, 5);
        channel?.AddBuffered(body.Length);
        if (!_outbound.Writer.TryWrite((frame, channel)))
        {
            channel?.AddBuffered(-body.Length);
            throw new InvalidOperationException("The loopback link is closed.");
        }
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var (frame, channel) in _outbound.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                await _stream.WriteAsync(frame).ConfigureAwait(false);
                channel?.AddBuffered(-(frame.Length - 5));
            }
            // Closed locally and drained: the peer reads the end of the stream after the last frame.
            _client.Client.Shutdown(SocketShutdown.Send);
        }
        catch
        {
            End();
        }
    }

    private async Task ReadLoopAsync()
    {
        var header = new byte[5];
        try
        {
            while (true)
            {
                await _stream.ReadExactlyAsync(header).ConfigureAwait(false);
                var body = new byte[header[1] << 24 | header[2] << 16 | header[3] << 8 | header[4]];
                await _stream.ReadExactlyAsync(body).ConfigureAwait(false);
                try
                {
                    _onFrame(header[0], body, _remote);
                }
                catch (Exception ex)
                {
                    // A handler's exception must not take the link down, as with a receive thread of the real stack.
                    LogFactory.CreateLogger("SIPSorcery.LoopbackLink").LogWarning(ex, "A receive handler threw.");
                }
            }
        }
        catch
        {
            End();
        }
    }

    private void End()
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        _outbound.Writer.TryComplete();
        try { _client.Dispose(); } catch { }
        if (!_closedLocally) _onEnded();
    }

    /// <summary>Writes what is queued (channel closes included), then ends the stream; gives up after two seconds.</summary>
    public void Dispose()
    {
        _closedLocally = true;
        _outbound.Writer.TryComplete();
        _ = Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ => End(), TaskScheduler.Default);
    }
}
