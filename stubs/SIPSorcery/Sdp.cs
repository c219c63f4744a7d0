// Stand-in for SIPSorcery (the WebRTC library), written from this project's calls: the SDP model, and the RTP/RTCP
// shapes the callers read. SDP text is plain RFC 4566/8866 (v=, o=, s=, t=, c=, m=, a=rtpmap/fmtp/mid/ssrc/direction).
using System.Globalization;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { invalid = 0, audio = 1, video = 2, application = 3, data = 4, control = 5, image = 6, message = 7 }

public enum MediaStreamStatusEnum { SendRecv = 0, SendOnly = 1, RecvOnly = 2, Inactive = 3 }

/// <summary>One payload format of a media announcement (an <c>a=rtpmap</c> entry plus its <c>a=fmtp</c>).</summary>
public class SDPAudioVideoMediaFormat
{
    private readonly string _name;
    private readonly int _clockRate;
    private readonly int _channels;

    public SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int formatID, string name, int clockRate, int channels = 0, string? fmtp = null)
    {
        Kind = kind;
        ID = formatID;
        _name = name;
        _clockRate = clockRate;
        _channels = channels;
        Fmtp = fmtp;
    }

    public SDPAudioVideoMediaFormat(AudioFormat format)
        : this(SDPMediaTypesEnum.audio, format.FormatID, format.FormatName, format.RtpClockRate, format.ChannelCount, format.Parameters)
    {
    }

    public SDPMediaTypesEnum Kind { get; }
    public int ID { get; }
    public string? Fmtp { get; }

    /// <summary>The rtpmap value, e.g. <c>H264/90000</c> or <c>opus/48000/2</c>.</summary>
    public string Rtpmap => Kind == SDPMediaTypesEnum.audio && _channels > 0
        ? $"{_name}/{_clockRate}/{_channels}"
        : $"{_name}/{_clockRate}";

    public string Name() => _name;
    public int ClockRate() => _clockRate;

    /// <summary>Same codec: names compare without case, clock rates must agree.</summary>
    public bool IsCompatible(SDPAudioVideoMediaFormat other) =>
        string.Equals(_name, other._name, StringComparison.OrdinalIgnoreCase) && _clockRate == other._clockRate;

    internal SDPAudioVideoMediaFormat WithId(int id) => new(Kind, id, _name, _clockRate, _channels, Fmtp);

    public VideoFormat ToVideoFormat() => new(VideoFormat.CodecOf(_name), ID, _clockRate, Fmtp) { FormatName = _name };

    public AudioFormat ToAudioFormat() =>
        new(AudioFormat.CodecOf(_name), ID, _clockRate, _clockRate, _channels == 0 ? 1 : _channels, Fmtp) { FormatName = _name };
}

/// <summary>One <c>m=</c> section of a session description.</summary>
public class SDPMediaAnnouncement
{
    public SDPMediaAnnouncement()
    {
    }

    public SDPMediaAnnouncement(SDPMediaTypesEnum media, int port, List<SDPAudioVideoMediaFormat> formats)
    {
        Media = media;
        Port = port;
        MediaFormats = formats;
    }

    public SDPMediaTypesEnum Media { get; set; }
    public int Port { get; set; }
    public string Transport { get; set; } = "UDP/TLS/RTP/SAVPF";
    public string? MediaID { get; set; }
    public int MLineIndex { get; set; }
    public MediaStreamStatusEnum? MediaStreamStatus { get; set; }
    public uint Ssrc { get; set; }
    public List<SDPAudioVideoMediaFormat> MediaFormats { get; set; } = new();

    /// <summary>Format tokens of a non-RTP section, e.g. <c>webrtc-datachannel</c>.</summary>
    public List<string> ApplicationFormats { get; set; } = new();

    /// <summary>Other <c>a=</c> lines of the section, kept verbatim (msid, rtcp-fb, sctp-port ...).</summary>
    public List<string> ExtraMediaAttributes { get; set; } = new();
}

/// <summary>A session description: its session-level lines and its media sections.</summary>
public class SDP
{
    public string SessionId { get; set; } = Random.Shared.NextInt64(1, long.MaxValue).ToString(CultureInfo.InvariantCulture);
    public int AnnouncementVersion { get; set; }
    public string Connection { get; set; } = "IN IP4 127.0.0.1";

    /// <summary>Session-level <c>a=</c> lines (group, loopback address ...), verbatim.</summary>
    public List<string> ExtraSessionAttributes { get; set; } = new();
    public List<SDPMediaAnnouncement> Media { get; set; } = new();

    /// <summary>Parses SDP text; unknown lines of a section are kept so the text round-trips.</summary>
    public static SDP ParseSDPDescription(string sdpDescription)
    {
        var sdp = new SDP();
        SDPMediaAnnouncement? m = null;
        var rtpmaps = new Dictionary<int, string>();
        var fmtps = new Dictionary<int, string>();
        var pts = new List<int>();

        void Close()
        {
            if (m is null) return;
            foreach (var pt in pts)
            {
                var map = (rtpmaps.TryGetValue(pt, out var r) ? r : StaticFormat(pt)).Split('/');
                m.MediaFormats.Add(new SDPAudioVideoMediaFormat(m.Media, pt, map[0],
                    map.Length > 1 ? int.Parse(map[1], CultureInfo.InvariantCulture) : 0,
                    map.Length > 2 ? int.Parse(map[2], CultureInfo.InvariantCulture) : 0,
                    fmtps.GetValueOrDefault(pt)));
            }
            rtpmaps.Clear();
            fmtps.Clear();
            pts.Clear();
        }

        foreach (var raw in sdpDescription.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length < 2 || line[1] != '=') continue;
            var value = line[2..];
            switch (line[0])
            {
                case 'o':
                    var o = value.Split(' ');
                    if (o.Length > 2)
                    {
                        sdp.SessionId = o[1];
                        sdp.AnnouncementVersion = int.TryParse(o[2], out var v) ? v : 0;
                    }
                    break;
                case 'c':
                    if (m is null) sdp.Connection = value;
                    break;
                case 'm':
                    Close();
                    var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 3) throw new FormatException($"Malformed media line: {line}");
                    m = new SDPMediaAnnouncement
                    {
                        Media = Enum.TryParse<SDPMediaTypesEnum>(parts[0], out var kind) ? kind : SDPMediaTypesEnum.invalid,
                        Port = int.Parse(parts[1].Split('/')[0], CultureInfo.InvariantCulture),
                        Transport = parts[2],
                        MLineIndex = sdp.Media.Count,
                    };
                    foreach (var token in parts.Skip(3))
                    {
                        if (m.Media is SDPMediaTypesEnum.audio or SDPMediaTypesEnum.video && int.TryParse(token, out var pt)) pts.Add(pt);
                        else m.ApplicationFormats.Add(token);
                    }
                    sdp.Media.Add(m);
                    break;
                case 'a':
                    if (m is null)
                    {
                        sdp.ExtraSessionAttributes.Add(line);
                    }
                    else if (value.StartsWith("mid:", StringComparison.Ordinal))
                    {
                        m.MediaID = value[4..];
                    }
                    else if (value.StartsWith("rtpmap:", StringComparison.Ordinal) && TrySplitPt(value[7..], out var pt, out var rest))
                    {
                        rtpmaps[pt] = rest;
                    }
                    else if (value.StartsWith("fmtp:", StringComparison.Ordinal) && TrySplitPt(value[5..], out pt, out rest))
                    {
                        fmtps[pt] = rest;
                    }
                    else if (value.StartsWith("ssrc:", StringComparison.Ordinal) && m.Ssrc == 0)
                    {
                        m.Ssrc = uint.TryParse(value[5..].Split(' ')[0], out var ssrc) ? ssrc : 0;
                        m.ExtraMediaAttributes.Add(line);
                    }
                    else if (DirectionOf(value) is { } direction)
                    {
                        m.MediaStreamStatus = direction;
                    }
                    else
                    {
                        m.ExtraMediaAttributes.Add(line);
                    }
                    break;
            }
        }
        Close();
        return sdp;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        sb.Append($"o=- {SessionId} {AnnouncementVersion} IN IP4 127.0.0.1\r\n");
        sb.Append("s=-\r\n");
        sb.Append($"c={Connection}\r\n");
        sb.Append("t=0 0\r\n");
        foreach (var a in ExtraSessionAttributes) sb.Append(a).Append("\r\n");
        foreach (var m in Media)
        {
            var fmts = m.MediaFormats.Count > 0 ? string.Join(" ", m.MediaFormats.Select(f => f.ID)) : string.Join(" ", m.ApplicationFormats);
            sb.Append($"m={m.Media} {m.Port} {m.Transport} {fmts}".TrimEnd()).Append("\r\n");
            if (m.MediaID is not null) sb.Append($"a=mid:{m.MediaID}\r\n");
            foreach (var f in m.MediaFormats)
            {
                sb.Append($"a=rtpmap:{f.ID} {f.Rtpmap}\r\n");
                if (!string.IsNullOrEmpty(f.Fmtp)) sb.Append($"a=fmtp:{f.ID} {f.Fmtp}\r\n");
            }
            if (m.MediaStreamStatus is { } status) sb.Append($"a={status.ToString().ToLowerInvariant()}\r\n");
            foreach (var a in m.ExtraMediaAttributes) sb.Append(a).Append("\r\n");
        }
        return sb.ToString();
    }

    internal static MediaStreamStatusEnum? DirectionOf(string attribute) => attribute switch
    {
        "sendrecv" => MediaStreamStatusEnum.SendRecv,
        "sendonly" => MediaStreamStatusEnum.SendOnly,
        "recvonly" => MediaStreamStatusEnum.RecvOnly,
        "inactive" => MediaStreamStatusEnum.Inactive,
        _ => null,
    };

    private static bool TrySplitPt(string value, out int pt, out string rest)
    {
        var space = value.IndexOf(' ');
        rest = space < 0 ? string.Empty : value[(space + 1)..].Trim();
        return int.TryParse(space < 0 ? value : value[..space], out pt);
    }

    /// <summary>The static RTP payload types (RFC 3551) an offer may list without an rtpmap.</summary>
    private static string StaticFormat(int pt) => pt switch
    {
        0 => "PCMU/8000",
        8 => "PCMA/8000",
        9 => "G722/8000",
        _ => $"unknown-{pt}/0",
    };
}

public class RTPHeader
{
    public uint SyncSource { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
    public int PayloadType { get; set; }
}

/// <summary>One received media unit. The loopback link carries whole frames, so a packet is one frame.</summary>
public class RTPPacket
{
    public RTPHeader Header { get; set; } = new();
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    public int GetPayloadLength() => Payload.Length;
}

public enum RTCPReportTypesEnum : byte { SR = 200, RR = 201, SDES = 202, BYE = 203, APP = 204, RTPFB = 205, PSFB = 206 }

public enum PSFBFeedbackTypesEnum : byte { unassigned = 0, PLI = 1, SLI = 2, RPSI = 3, FIR = 4, TSTR = 5, TSTN = 6, VBCM = 7, AFB = 15 }

public record RTCPHeader(RTCPReportTypesEnum PacketType, PSFBFeedbackTypesEnum PayloadFeedbackMessageType);

/// <summary>Payload-specific feedback (RFC 4585), e.g. a picture loss indication.</summary>
public class RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType)
{
    public RTCPHeader Header { get; } = new(RTCPReportTypesEnum.PSFB, feedbackMessageType);
    public uint SenderSSRC { get; } = senderSsrc;
    public uint MediaSSRC { get; } = mediaSsrc;
}

public record ReceptionReportSample(byte FractionLost);

public record RTCPReceiverReport(List<ReceptionReportSample> ReceptionReports);

/// <summary>What one RTCP arrival carried. The link loses nothing, so only feedback is ever sent and no receiver report.</summary>
public record RTCPCompoundPacket(RTCPReceiverReport? ReceiverReport, RTCPFeedback? Feedback);

/// <summary>Per-stream RTCP counters.</summary>
public class RTCPSession
{
    public uint Ssrc { get; internal set; }
    public uint PacketsReceivedCount { get; internal set; }
    public uint OctetsReceivedCount { get; internal set; }
}
