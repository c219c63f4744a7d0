// Stand-in for SIPSorcery (the WebRTC library), written from this project's calls.
//
// Transport: no ICE, DTLS, SCTP or RTP. The ANSWERER listens on 127.0.0.1:<ephemeral port> when it creates its answer
// and names that address in the answer's session-level line "a=x-scry-loopback:127.0.0.1 <port>"; the OFFERER
// connects to it when it applies that answer. One TCP connection then carries everything (LoopbackLink.cs): data
// channel open/message/close, whole video and audio frames (stream index, sequence, timestamp, payload type) and RTCP
// feedback. States: new -> checking/connecting (remote description applied) -> connected (link up); the link ending
// makes them failed, close() makes them closed. Each side's one ICE candidate is a 127.0.0.1 host candidate.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, pranswer, answer, rollback }
public enum RTCIceConnectionState { @new, checking, connected, completed, disconnected, failed, closed }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCIceTransportPolicy { all, relay }
public enum RTCIceCredentialType { password, oauth }
public enum RTCIceCandidateType { host, srflx, prflx, relay }
public enum SetDescriptionResultEnum { OK, Error, NoRemoteMedia }

public class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
    public RTCIceCredentialType credentialType { get; set; }
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
    public RTCIceTransportPolicy iceTransportPolicy { get; set; }
}

public class RTCOfferOptions { }

public class RTCAnswerOptions { }

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = string.Empty;
}

public class RTCSessionDescription
{
    public RTCSdpType type { get; set; }
    public SDP? sdp { get; set; }
}

public class RTCIceCandidateInit
{
    public string? candidate { get; set; }
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public class RTCIceCandidate
{
    public string? candidate { get; set; }
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public RTCIceCandidateType type { get; set; }
}

/// <summary>The candidate pair in use.</summary>
public class ChecklistEntry
{
    public RTCIceCandidate? LocalCandidate { get; set; }
    public RTCIceCandidate? RemoteCandidate { get; set; }

    /// <summary>When the link's check (a ping frame sent as the link came up) went out, and when its answer came.</summary>
    public DateTime LastCheckSentAt { get; internal set; } = DateTime.MinValue;
    public DateTime LastConnectedResponseAt { get; internal set; } = DateTime.MinValue;
}

/// <summary>The media transport. Its TURN-over-TCP socket map stays empty: the link never goes through a relay.</summary>
public class RtpIceChannel
{
    public ChecklistEntry? NominatedEntry { get; internal set; }
    public Dictionary<Uri, Socket> RtpTcpSocketByUri { get; } = new();
}

/// <summary>A media track: its formats, its direction and (for a local track) its SSRC.</summary>
public class MediaStreamTrack
{
    public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities,
        MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
    {
        Kind = kind;
        Capabilities = capabilities;
        StreamStatus = streamStatus;
        Ssrc = isRemote ? 0 : (uint)Random.Shared.Next(1, int.MaxValue);
    }

    public MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
        : this(SDPMediaTypesEnum.audio, false, formats.Select(f => new SDPAudioVideoMediaFormat(f)).ToList(), streamStatus)
    {
    }

    public SDPMediaTypesEnum Kind { get; }
    public List<SDPAudioVideoMediaFormat> Capabilities { get; set; }
    public MediaStreamStatusEnum StreamStatus { get; set; }
    public uint Ssrc { get; set; }
}

/// <summary>One media section's stream: local and remote track, negotiated formats, counters.</summary>
public class MediaStream
{
    private protected readonly RTCPeerConnection _pc;
    private ushort _seq;
    private uint _timestamp;

    internal MediaStream(RTCPeerConnection pc, SDPMediaTypesEnum kind, int index)
    {
        _pc = pc;
        MediaType = kind;
        Index = index;
    }

    public SDPMediaTypesEnum MediaType { get; }
    public int Index { get; }
    public string? MID { get; internal set; }
    public MediaStreamTrack? LocalTrack { get; internal set; }
    public MediaStreamTrack? RemoteTrack { get; internal set; }
    public RTCPSession RtcpSession { get; } = new();
    public bool IsClosed { get; internal set; }
    internal List<SDPAudioVideoMediaFormat> Negotiated { get; set; } = new();

    /// <summary>Formats last put in a description, kept so a section whose track was removed stays in place.</summary>
    internal List<SDPAudioVideoMediaFormat> LastFormats { get; set; } = new();

    public void SendRtcpFeedback(RTCPFeedback feedback) =>
        _pc.SendFrame(LoopbackLink.Rtcp, [(byte)MediaType, (byte)Index, (byte)feedback.Header.PayloadFeedbackMessageType,
            .. BE(feedback.SenderSSRC), .. BE(feedback.MediaSSRC)]);

    /// <summary>Sends one whole encoded frame with the first negotiated format, when this side may send.</summary>
    private protected void SendMedia(byte type, uint durationRtpUnits, byte[] frame)
    {
        var track = LocalTrack;
        if (track is null || Negotiated.Count == 0 || !_pc.IsConnected ||
            track.StreamStatus is not (MediaStreamStatusEnum.SendOnly or MediaStreamStatusEnum.SendRecv))
        {
            return;
        }
        ushort seq;
        uint ts;
        lock (this)
        {
            seq = _seq++;
            ts = _timestamp;
            _timestamp += durationRtpUnits;
        }
        RtcpSession.Ssrc = track.Ssrc;
        _pc.SendFrame(type, [(byte)Index, (byte)(seq >> 8), (byte)seq, .. BE(ts), .. BE(track.Ssrc), (byte)Negotiated[0].ID, .. frame]);
    }

    internal static byte[] BE(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}

public class VideoStream : MediaStream
{
    internal VideoStream(RTCPeerConnection pc, int index) : base(pc, SDPMediaTypesEnum.video, index)
    {
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample) => SendMedia(LoopbackLink.Video, durationRtpUnits, sample);
}

public class AudioStream : MediaStream
{
    internal AudioStream(RTCPeerConnection pc, int index) : base(pc, SDPMediaTypesEnum.audio, index)
    {
    }

    public void SendAudio(uint durationRtpUnits, byte[] sample) => SendMedia(LoopbackLink.Audio, durationRtpUnits, sample);
}

/// <summary>The media session under the peer connection; holds the applied remote description.</summary>
public class RTPSession
{
    public SDP? RemoteDescription { get; private set; }

    private protected void AssignRemoteDescription(SDP? sdp) => RemoteDescription = sdp;
}

public class RTCPeerConnection : RTPSession, IDisposable
{
    internal const string LoopbackAttribute = "a=x-scry-loopback:";
    private readonly ILogger _log = LogFactory.CreateLogger("SIPSorcery.RTCPeerConnection");
    private readonly object _sync = new();
    private readonly List<MediaStream> _streams = new();
    private readonly List<RTCDataChannel> _channels = new();
    private readonly RtpIceChannel _rtpChannel = new();
    private RTCSdpType _remoteType;
    private TcpListener? _listener;
    private LoopbackLink? _link;
    private bool _isOfferer;
    private bool _connecting;
    private string? _dataMid;
    private int _nextMid;
    private int _nextChannelId = -1;
    private int _sdpVersion;

    public RTCPeerConnection(RTCConfiguration? configuration = null) => Configuration = configuration ?? new RTCConfiguration();

    public RTCConfiguration Configuration { get; }
    public RTCIceConnectionState iceConnectionState { get; private set; } = RTCIceConnectionState.@new;
    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCSessionDescription? localDescription { get; private set; }
    public RTCSessionDescription? remoteDescription =>
        RemoteDescription is null ? null : new RTCSessionDescription { type = _remoteType, sdp = RemoteDescription };

    public List<VideoStream> VideoStreamList { get { lock (_sync) return _streams.OfType<VideoStream>().ToList(); } }
    public List<AudioStream> AudioStreamList { get { lock (_sync) return _streams.OfType<AudioStream>().ToList(); } }
    public VideoStream? VideoStream => VideoStreamList.FirstOrDefault();
    public AudioStream? AudioStream => AudioStreamList.FirstOrDefault();
    internal bool IsConnected => _link is not null && connectionState == RTCPeerConnectionState.connected;

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<int, IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceivedByIndex;
    public event Action<EncodedAudioFrame>? OnAudioFrameReceived;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
    public event Action<int, IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReportByIndex;

    public RtpIceChannel GetRtpChannel() => _rtpChannel;

    /// <summary>Puts the track on the first stream of its kind without a local track, or on a new stream.</summary>
    public void addTrack(MediaStreamTrack track)
    {
        lock (_sync)
        {
            var stream = _streams.FirstOrDefault(s => s.MediaType == track.Kind && s.LocalTrack is null && !s.IsClosed);
            if (stream is null)
            {
                int index = _streams.Count(s => s.MediaType == track.Kind);
                stream = track.Kind == SDPMediaTypesEnum.audio ? new AudioStream(this, index) : new VideoStream(this, index);
                stream.MID = (_nextMid++).ToString();
                _streams.Add(stream);
            }
            stream.LocalTrack = track;
        }
    }

    /// <summary>Takes the track off its stream; the stream (and its media section) stays.</summary>
    public bool removeTrack(MediaStreamTrack track)
    {
        lock (_sync)
        {
            var stream = _streams.FirstOrDefault(s => ReferenceEquals(s.LocalTrack, track));
            if (stream is null) return false;
            stream.LocalTrack = null;
            return true;
        }
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(this, label, init);
        lock (_sync)
        {
            _channels.Add(channel);
            _dataMid ??= (_nextMid++).ToString();
        }
        if (IsConnected) Announce(channel);
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null)
    {
        var sdp = NewDescription();
        lock (_sync)
        {
            foreach (var stream in _streams)
            {
                var track = stream.LocalTrack;
                var formats = track?.Capabilities ?? stream.LastFormats;
                sdp.Media.Add(Section(stream, formats, track is null ? MediaStreamStatusEnum.Inactive : track.StreamStatus, formats.Count == 0 ? 0 : 9));
            }
            if (_dataMid is not null) sdp.Media.Add(DataSection(_dataMid));
        }
        // Sections keep the places they first had: mids are handed out in creation order.
        sdp.Media = sdp.Media.OrderBy(m => int.TryParse(m.MediaID, out var mid) ? mid : int.MaxValue).ToList();
        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp.ToString() };
    }

    /// <summary>Answers the applied offer section by section, and starts the loopback listener the answer names.</summary>
    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null)
    {
        var offer = RemoteDescription ?? throw new InvalidOperationException("createAnswer needs an applied remote offer.");
        var sdp = NewDescription();
        sdp.ExtraSessionAttributes.Add($"{LoopbackAttribute}127.0.0.1 {StartListening()}");
        lock (_sync)
        {
            foreach (var remote in offer.Media)
            {
                if (remote.Media == SDPMediaTypesEnum.application)
                {
                    _dataMid = remote.MediaID;
                    sdp.Media.Add(DataSection(remote.MediaID));
                    continue;
                }
                var stream = StreamFor(offer, remote, create: false);
                var track = stream?.LocalTrack;
                var formats = track is null || stream is null ? new List<SDPAudioVideoMediaFormat>() : stream.Negotiated;
                if (stream is null || formats.Count == 0 || remote.Port == 0)
                {
                    sdp.Media.Add(new SDPMediaAnnouncement(remote.Media, 0, remote.MediaFormats)
                        { MediaID = remote.MediaID, MediaStreamStatus = MediaStreamStatusEnum.Inactive });
                    continue;
                }
                sdp.Media.Add(Section(stream, formats, AnswerDirection(track!.StreamStatus, remote.MediaStreamStatus ?? MediaStreamStatusEnum.SendRecv), 9));
            }
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        var sdp = SDP.ParseSDPDescription(init.sdp);
        bool first = localDescription is null;
        localDescription = new RTCSessionDescription { type = init.type, sdp = sdp };
        if (init.type == RTCSdpType.offer) _isOfferer = true;
        if (first)
        {
            // The one candidate this side has: the answerer's listening socket, or the offerer's outgoing (active) end.
            var port = _listener is { } l ? ((IPEndPoint)l.LocalEndpoint).Port : 9;
            var candidate = HostCandidate(port, _listener is null, sdp.Media.FirstOrDefault()?.MediaID);
            _rtpChannel.NominatedEntry ??= new ChecklistEntry { LocalCandidate = candidate };
            onicecandidate?.Invoke(candidate);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the peer's description: matches its sections to streams (the k-th video section is the k-th video
    /// stream), records the remote tracks, works out the formats in common and, for an answer, connects the link.
    /// </summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        SDP sdp;
        try
        {
            sdp = SDP.ParseSDPDescription(init.sdp);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Remote description could not be parsed.");
            return SetDescriptionResultEnum.Error;
        }
        if (sdp.Media.Count == 0) return SetDescriptionResultEnum.NoRemoteMedia;

        bool isAnswer = init.type is RTCSdpType.answer or RTCSdpType.pranswer;
        lock (_sync)
        {
            foreach (var remote in sdp.Media.Where(m => m.Media is SDPMediaTypesEnum.audio or SDPMediaTypesEnum.video))
            {
                var stream = StreamFor(sdp, remote, create: true)!;
                stream.MID = remote.MediaID ?? stream.MID;
                stream.RemoteTrack = remote.Port == 0 ? null : new MediaStreamTrack(remote.Media, true, remote.MediaFormats, remote.MediaStreamStatus ?? MediaStreamStatusEnum.SendRecv) { Ssrc = remote.Ssrc };
                var local = stream.LocalTrack?.Capabilities ?? new List<SDPAudioVideoMediaFormat>();
                stream.Negotiated = remote.Port == 0 ? new() : isAnswer
                    ? remote.MediaFormats.Where(r => local.Any(r.IsCompatible)).ToList()
                    : local.Select(l => remote.MediaFormats.FirstOrDefault(l.IsCompatible) is { } r ? l.WithId(r.ID) : null).OfType<SDPAudioVideoMediaFormat>().ToList();
            }
        }
        _remoteType = init.type;
        AssignRemoteDescription(sdp);

        if (VideoStream?.Negotiated is { Count: > 0 } video) OnVideoFormatsNegotiated?.Invoke(video.Select(f => f.ToVideoFormat()).ToList());
        if (AudioStream?.Negotiated is { Count: > 0 } audio) OnAudioFormatsNegotiated?.Invoke(audio.Select(f => f.ToAudioFormat()).ToList());

        if (_link is null && !_connecting)
        {
            SetStates(RTCIceConnectionState.checking, RTCPeerConnectionState.connecting);
            if (isAnswer)
            {
                var address = sdp.ExtraSessionAttributes.FirstOrDefault(a => a.StartsWith(LoopbackAttribute, StringComparison.Ordinal));
                if (address is null) return SetDescriptionResultEnum.Error;
                var parts = address[LoopbackAttribute.Length..].Split(' ');
                _connecting = true;
                _ = ConnectAsync(new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1])));
            }
        }
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>Accepted and not used: the address the link needs travels in the description.</summary>
    public void addIceCandidate(RTCIceCandidateInit? candidateInit)
    {
    }

    /// <summary>There is no ICE to restart: the loopback link either stands or the session has failed.</summary>
    public void restartIce() => _log.LogDebug("restartIce: loopback link has no ICE to restart.");

    public void SendVideo(uint durationRtpUnits, byte[] sample) =>
        VideoStreamList.FirstOrDefault(s => s.LocalTrack is not null)?.SendVideo(durationRtpUnits, sample);

    public void SendAudio(uint durationRtpUnits, byte[] sample) =>
        AudioStreamList.FirstOrDefault(s => s.LocalTrack is not null)?.SendAudio(durationRtpUnits, sample);

    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback) =>
        (mediaType == SDPMediaTypesEnum.audio ? (MediaStream?)AudioStream : VideoStream)?.SendRtcpFeedback(feedback);

    public void close()
    {
        if (connectionState == RTCPeerConnectionState.closed) return;
        RTCDataChannel[] channels;
        lock (_sync)
        {
            channels = _channels.ToArray();
            foreach (var s in _streams) s.IsClosed = true;
        }
        foreach (var ch in channels) ch.close();
        var link = _link;
        _link = null;
        link?.Dispose();
        try { _listener?.Stop(); } catch { }
        SetStates(RTCIceConnectionState.closed, RTCPeerConnectionState.closed);
    }

    public void Dispose() => close();

    internal void SendFrame(byte type, byte[] body, RTCDataChannel? channel = null)
    {
        var link = _link;
        if (link is null) throw new InvalidOperationException("The peer connection is not connected.");
        link.Send(type, body, channel);
    }

    internal void Announce(RTCDataChannel channel)
    {
        lock (_sync)
        {
            if (channel.id is not null) return;
            // Offerer ids are even, answerer ids odd, as with DTLS roles, so both ends can open channels.
            _nextChannelId = _nextChannelId < 0 ? (_isOfferer ? 0 : 1) : _nextChannelId + 2;
            channel.id = (ushort)_nextChannelId;
        }
        SendFrame(LoopbackLink.DcOpen, [(byte)(channel.id >> 8), (byte)channel.id.Value, .. Encoding.UTF8.GetBytes(channel.label)]);
        channel.SetOpen();
    }

    private int StartListening()
    {
        if (_listener is null)
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start(1);
            _ = AcceptAsync(_listener);
        }
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            listener.Stop();
            Attach(client);
        }
        catch (Exception ex) when (connectionState != RTCPeerConnectionState.closed)
        {
            _log.LogWarning(ex, "Loopback link accept failed.");
            SetStates(RTCIceConnectionState.failed, RTCPeerConnectionState.failed);
        }
        catch
        {
        }
    }

    private async Task ConnectAsync(IPEndPoint remote)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(remote).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            Attach(client);
        }
        catch (Exception ex)
        {
            client.Dispose();
            _log.LogWarning(ex, "Loopback link to {Remote} failed.", remote);
            SetStates(RTCIceConnectionState.failed, RTCPeerConnectionState.failed);
        }
    }

    private void Attach(TcpClient client)
    {
        if (connectionState == RTCPeerConnectionState.closed)
        {
            client.Dispose();
            return;
        }
        var link = new LoopbackLink(client, OnFrame, OnLinkEnded);
        _link = link;
        var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
        var entry = _rtpChannel.NominatedEntry ??= new ChecklistEntry();
        entry.RemoteCandidate = HostCandidate(remote.Port, false, null);
        link.Start();
        entry.LastCheckSentAt = DateTime.UtcNow;
        link.Send(LoopbackLink.Ping, [], null);
        SetStates(RTCIceConnectionState.connected, RTCPeerConnectionState.connected);
        RTCDataChannel[] pending;
        lock (_sync) pending = _channels.Where(c => c.id is null).ToArray();
        foreach (var ch in pending) Announce(ch);
    }

    private void OnLinkEnded()
    {
        _link = null;
        if (connectionState == RTCPeerConnectionState.closed) return;
        RTCDataChannel[] channels;
        lock (_sync) channels = _channels.ToArray();
        foreach (var ch in channels) ch.SetClosed();
        SetStates(RTCIceConnectionState.failed, RTCPeerConnectionState.failed);
    }

    private void OnFrame(byte type, byte[] body, IPEndPoint remote)
    {
        switch (type)
        {
            case LoopbackLink.DcOpen:
            {
                var channel = new RTCDataChannel(this, Encoding.UTF8.GetString(body, 2, body.Length - 2), null) { id = (ushort)(body[0] << 8 | body[1]) };
                lock (_sync) _channels.Add(channel);
                channel.SetOpen(raise: false);
                ondatachannel?.Invoke(channel);
                break;
            }
            case LoopbackLink.DcMessage:
            case LoopbackLink.DcClose:
            {
                var id = (ushort)(body[0] << 8 | body[1]);
                RTCDataChannel? channel;
                lock (_sync) channel = _channels.FirstOrDefault(c => c.id == id);
                if (type == LoopbackLink.DcClose) channel?.SetClosed();
                else channel?.Receive((DataChannelPayloadProtocols)body[2], body[3..]);
                break;
            }
            case LoopbackLink.Video:
            case LoopbackLink.Audio:
            {
                var kind = type == LoopbackLink.Video ? SDPMediaTypesEnum.video : SDPMediaTypesEnum.audio;
                int index = body[0];
                var stream = (type == LoopbackLink.Video ? VideoStreamList.Cast<MediaStream>() : AudioStreamList).ElementAtOrDefault(index);
                if (stream is null) break;
                var header = new RTPHeader
                {
                    SequenceNumber = (ushort)(body[1] << 8 | body[2]), Timestamp = U32(body, 3), SyncSource = U32(body, 7), PayloadType = body[11],
                };
                var frame = body[12..];
                stream.RtcpSession.PacketsReceivedCount++;
                stream.RtcpSession.OctetsReceivedCount += (uint)frame.Length;
                var format = stream.Negotiated.Concat(stream.RemoteTrack?.Capabilities ?? []).FirstOrDefault(f => f.ID == header.PayloadType)
                    ?? stream.Negotiated.FirstOrDefault();
                if (format is null) break;
                OnRtpPacketReceived?.Invoke(remote, kind, new RTPPacket { Header = header, Payload = frame });
                if (kind == SDPMediaTypesEnum.video)
                {
                    OnVideoFrameReceivedByIndex?.Invoke(index, remote, header.Timestamp, frame, format.ToVideoFormat());
                }
                else
                {
                    var af = format.ToAudioFormat();
                    OnAudioFrameReceived?.Invoke(new EncodedAudioFrame(index, af, frame));
                }
                break;
            }
            case LoopbackLink.Ping:
                SendFrame(LoopbackLink.Pong, []);
                break;
            case LoopbackLink.Pong:
                if (_rtpChannel.NominatedEntry is { } checkedEntry) checkedEntry.LastConnectedResponseAt = DateTime.UtcNow;
                break;
            case LoopbackLink.Rtcp:
            {
                var kind = (SDPMediaTypesEnum)body[0];
                var report = new RTCPCompoundPacket(null, new RTCPFeedback(U32(body, 3), U32(body, 7), (PSFBFeedbackTypesEnum)body[2]));
                OnReceiveReport?.Invoke(remote, kind, report);
                OnReceiveReportByIndex?.Invoke(body[1], remote, kind, report);
                break;
            }
        }
    }

    private static uint U32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

    private void SetStates(RTCIceConnectionState ice, RTCPeerConnectionState conn)
    {
        bool iceChanged, connChanged;
        lock (_sync)
        {
            if (connectionState == RTCPeerConnectionState.closed) return;
            iceChanged = iceConnectionState != ice;
            connChanged = connectionState != conn;
            iceConnectionState = ice;
            connectionState = conn;
        }
        if (iceChanged) oniceconnectionstatechange?.Invoke(ice);
        if (connChanged) onconnectionstatechange?.Invoke(conn);
    }

    private SDP NewDescription() => new() { AnnouncementVersion = _sdpVersion++ };

    private static SDPMediaAnnouncement Section(MediaStream stream, List<SDPAudioVideoMediaFormat> formats, MediaStreamStatusEnum direction, int port)
    {
        stream.LastFormats = formats;
        var m = new SDPMediaAnnouncement(stream.MediaType, port, formats.ToList()) { MediaID = stream.MID, MediaStreamStatus = direction };
        m.ExtraMediaAttributes.Add("a=rtcp-mux");
        if (stream.LocalTrack is { } track)
        {
            m.Ssrc = track.Ssrc;
            m.ExtraMediaAttributes.Add($"a=ssrc:{track.Ssrc} cname:scry-loopback");
        }
        return m;
    }

    private static SDPMediaAnnouncement DataSection(string? mid) =>
        new()
        {
            Media = SDPMediaTypesEnum.application, Port = 9, Transport = "UDP/DTLS/SCTP", MediaID = mid,
            ApplicationFormats = ["webrtc-datachannel"], ExtraMediaAttributes = ["a=sctp-port:5000"],
        };

    /// <summary>The k-th section of a kind belongs to the k-th stream of that kind.</summary>
    private MediaStream? StreamFor(SDP sdp, SDPMediaAnnouncement section, bool create)
    {
        var ofKind = _streams.Where(s => s.MediaType == section.Media).ToList();
        int k = sdp.Media.TakeWhile(m => !ReferenceEquals(m, section)).Count(m => m.Media == section.Media);
        if (k < ofKind.Count) return ofKind[k];
        if (!create) return null;
        MediaStream stream = null!;
        for (int i = ofKind.Count; i <= k; i++)
        {
            stream = section.Media == SDPMediaTypesEnum.audio ? new AudioStream(this, i) : new VideoStream(this, i);
            stream.MID = (_nextMid++).ToString();
            _streams.Add(stream);
        }
        return stream;
    }

    private static MediaStreamStatusEnum AnswerDirection(MediaStreamStatusEnum local, MediaStreamStatusEnum offered)
    {
        bool send = local is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly &&
                    offered is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly;
        bool recv = local is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly &&
                    offered is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;
        return send && recv ? MediaStreamStatusEnum.SendRecv : send ? MediaStreamStatusEnum.SendOnly
            : recv ? MediaStreamStatusEnum.RecvOnly : MediaStreamStatusEnum.Inactive;
    }

    private static RTCIceCandidate HostCandidate(int port, bool active, string? mid) => new()
    {
        candidate = $"candidate:1 1 tcp 2105524479 127.0.0.1 {port} typ host{(active ? " tcptype active" : " tcptype passive")}",
        sdpMid = mid ?? "0", sdpMLineIndex = 0, type = RTCIceCandidateType.host,
    };
}
