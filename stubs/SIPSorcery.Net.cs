// Stand-in for the SIPSorcery.Net WebRTC library, which is not served here. It holds only the
// members ValnoZa calls and does no networking: descriptions are plain SDP texts without
// candidates, ICE gathering completes at once, the connection never leaves "new" until Close sets
// "closed", no packet, report or frame event is ever raised, and sending is a no-op.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

#pragma warning disable CS0067 // the events exist for subscribers but the stand-in never raises them
#nullable disable // like the library, which has no nullable annotations

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, Error }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCIceGatheringState { @new, gathering, complete }
public enum SDPMediaTypesEnum { audio, video }
public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
public enum RTCPReportTypesEnum { SR = 200, RR = 201, SDES = 202, BYE = 203, APP = 204, RTPFB = 205, PSFB = 206 }
public enum PSFBFeedbackTypesEnum { PLI = 1 }

public sealed class RTCIceServer { public string urls; }

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers;
    public bool X_ICEIncludeAllInterfaceAddresses;
    public IPAddress X_BindAddress;
}

public sealed class RTCOfferOptions;
public sealed class RTCAnswerOptions;

public sealed class SDP(string text)
{
    public override string ToString() => text;
}

public sealed class RTCSessionDescription(RTCSdpType type, SDP sdp)
{
    public RTCSdpType type { get; } = type;
    public SDP sdp { get; } = sdp;
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class MediaStreamTrack(List<VideoFormat> capabilities, MediaStreamStatusEnum streamStatus)
{
    public List<VideoFormat> Capabilities { get; } = capabilities;
    public MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
    public uint Ssrc { get; internal set; }
}

public sealed class RTCPSession { public uint PacketsReceivedCount { get; } }

public sealed class RtpIceChannel : IDisposable
{
    public Socket RtpSocket { get; } = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    public IPEndPoint RTPLocalEndPoint => null;
    public void Dispose() => RtpSocket.Dispose();
}

public sealed class RTCPHeader(RTCPReportTypesEnum packetType, PSFBFeedbackTypesEnum feedbackType)
{
    public RTCPReportTypesEnum PacketType { get; } = packetType;
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; } = feedbackType;
}

public sealed class RTCPFeedback(uint senderSsrc, uint mediaSsrc, PSFBFeedbackTypesEnum feedbackMessageType)
{
    public RTCPHeader Header { get; } = new(RTCPReportTypesEnum.PSFB, feedbackMessageType);
    public uint SenderSSRC { get; } = senderSsrc;
    public uint MediaSSRC { get; } = mediaSsrc;
}

public sealed class ReceptionReportSample { public int PacketsLost { get; set; } }
public sealed class RTCPReceiverReport { public List<ReceptionReportSample> ReceptionReports { get; set; } }

public sealed class RTCPCompoundPacket
{
    public RTCPFeedback Feedback { get; set; }
    public RTCPReceiverReport ReceiverReport { get; set; }
}

public sealed class RTPHeader
{
    public uint SyncSource { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
    public int MarkerBit { get; set; }
}

public sealed class RTPPacket { public RTPHeader Header { get; } = new(); }

public sealed class RTCPeerConnection
{
    private readonly RtpIceChannel channel = new();

    public RTCPeerConnection(RTCConfiguration configuration) { }
    private readonly string iceUser = Token(4), icePassword = Token(18);

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCIceGatheringState iceGatheringState { get; private set; } = RTCIceGatheringState.@new;
    public RTCSessionDescription localDescription { get; private set; }
    public MediaStreamTrack VideoLocalTrack { get; private set; }
    public RTCPSession VideoRtcpSession { get; private set; }
    public IPEndPoint VideoDestinationEndPoint => null;

    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket> OnReceiveReport;
    public event Action<SDPMediaTypesEnum, RTCPCompoundPacket> OnSendReport;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket> OnRtpPacketReceived;
    public event Action<IPEndPoint, uint, byte[], VideoFormat> OnVideoFrameReceived;

    public void addTrack(MediaStreamTrack track)
    {
        track.Ssrc = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
        VideoLocalTrack = track;
        VideoRtcpSession = new();
    }

    public RtpIceChannel GetRtpChannel() => channel;

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions options) => new() { type = RTCSdpType.offer, sdp = Describe(true) };
    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions options) => new() { type = RTCSdpType.answer, sdp = Describe(false) };

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        localDescription = new(description.type, new SDP(description.sdp));
        // Nothing is gathered: there is no network behind the stand-in.
        iceGatheringState = RTCIceGatheringState.complete;
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description) => SetDescriptionResultEnum.OK;

    public void SendRtcpFeedback(SDPMediaTypesEnum media, RTCPFeedback feedback) { }
    public void SendVideo(uint durationRtpUnits, byte[] sample) { }

    public void Close(string reason)
    {
        connectionState = RTCPeerConnectionState.closed;
        channel.Dispose();
    }

    // One video section with the track's formats and direction and a DTLS fingerprint; no candidates.
    private string Describe(bool offer)
    {
        var text = new System.Text.StringBuilder();
        text.Append("v=0\r\no=- ").Append(BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4))).Append(" 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
        text.Append("a=fingerprint:sha-256 ").Append(BitConverter.ToString(RandomNumberGenerator.GetBytes(32)).Replace('-', ':')).Append("\r\n");
        var formats = VideoLocalTrack?.Capabilities ?? [];
        text.Append("m=video 9 UDP/TLS/RTP/SAVP");
        foreach (var format in formats) text.Append(' ').Append(format.FormatID);
        text.Append("\r\nc=IN IP4 0.0.0.0\r\na=ice-ufrag:").Append(iceUser).Append("\r\na=ice-pwd:").Append(icePassword)
            .Append("\r\na=setup:").Append(offer ? "actpass" : "active").Append("\r\na=mid:0\r\n");
        text.Append(VideoLocalTrack?.StreamStatus switch
        {
            MediaStreamStatusEnum.SendOnly => "a=sendonly\r\n", MediaStreamStatusEnum.RecvOnly => "a=recvonly\r\n",
            MediaStreamStatusEnum.Inactive => "a=inactive\r\n", _ => "a=sendrecv\r\n"
        });
        foreach (var format in formats)
            text.Append("a=rtpmap:").Append(format.FormatID).Append(' ').Append(format.Codec).Append('/').Append(format.ClockRate)
                .Append("\r\na=fmtp:").Append(format.FormatID).Append(' ').Append(format.Parameters).Append("\r\n");
        return text.ToString();
    }

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
