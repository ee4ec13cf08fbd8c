using FFmpeg.AutoGen;
using System.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace RemotePC;

public sealed record VideoPerformance(bool Active, double CaptureMs, double EncodeMs, double WorkerMs, long Frames,
    double IntervalMs = 0, double SendMs = 0, double GateWaitMs = 0, string? Error = null, VideoSendSample? Sender = null,
    string? CaptureBackend = null, string? CaptureFallbackReason = null, int SourceWidth = 0, int SourceHeight = 0);

// Reusable media factory and SDP helpers shared by both sides of a session.
internal static class VideoPeer
{
    internal static RTCPeerConnection Create(bool sending, IPAddress? bind = null, bool ultrawide = false)
    {
        var config = new RTCConfiguration { iceServers = new(), X_ICEIncludeAllInterfaceAddresses = true, X_BindAddress = bind };
        var peer = new RTCPeerConnection(config);
        // Constrained baseline profile; the higher level covers the larger
        // ultrawide/triple-head frames, which remain unscaled.
        var level = ultrawide ? "42e034" : "42e028";
        // Payload type 96 with the 90 kHz clock; packetization-mode=1 allows fragmented NAL units,
        // needed for frames larger than one packet.
        peer.addTrack(new MediaStreamTrack(new() { new VideoFormat(VideoCodecsEnum.H264, 96, 90000, $"packetization-mode=1;profile-level-id={level};level-asymmetry-allowed=1") },
            sending ? MediaStreamStatusEnum.SendOnly : MediaStreamStatusEnum.RecvOnly));
        return peer;
    }

    // Gathering candidates requires the description—otherwise the SDP blob has
    // no route for the other peer. A bounded wait avoids stalling the exchange
    // if a NIC advertises no candidate at all.
    internal static async Task<string> Local(RTCPeerConnection peer, bool offer)
    {
        var desc = offer ? peer.createOffer(null) : peer.createAnswer(null);
        await peer.setLocalDescription(desc);
        // At most 100 waits of 20 ms, about 2 seconds, after which the SDP is returned with
        // whatever candidates have been gathered.
        for (int i = 0; i < 100 && peer.iceGatheringState != RTCIceGatheringState.complete; i++) await Task.Delay(20);
        return peer.localDescription.sdp.ToString();
    }

    // Drop every candidate advertised by the Viewer except UDP candidates on the
    // authenticated endpoint's address. There is no STUN server, so this keeps ICE
    // on the LAN path instead of probing VPN/virtual interfaces. The 14 KB cap
    // bounds the accepted payload.
    internal static string FilterOffer(string sdp, string ip)
    {
        // The length cap is checked before any splitting, so an oversized offer is rejected
        // without allocating its lines; an offer without a SHA-256 fingerprint is refused
        // outright.
        if (sdp.Length > 14_000 || !sdp.Contains("a=fingerprint:sha-256", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(L.T("Ofertă video invalidă."));

        var lines = sdp.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        int remote = 0;
        foreach (var line in lines)
        {
            if (line.StartsWith("a=candidate:", StringComparison.Ordinal))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A candidate line splits as foundation, component, transport, priority, address,
                // port, type keyword and type, so fewer than 8 fields cannot be a full candidate;
                // the address must match the given string exactly, and ports below 1024 are
                // dropped.
                if (fields.Length < 8 || !fields[2].Equals("udp", StringComparison.OrdinalIgnoreCase) ||
                    fields[4] != ip || !int.TryParse(fields[5], out int port) || port is < 1024 or > 65535)
                    continue;
                remote++;
            }
            // Non-candidate lines pass through unchanged so the media, ICE credential and
            // fingerprint attributes survive filtering.
            kept.Add(line);
        }
        // With no usable candidate ICE could never connect, so the offer fails here and the caller
        // keeps the JPEG path.
        if (remote == 0) throw new InvalidOperationException(L.T("Nu există o rută WebRTC LAN către acest Viewer. Rămâne disponibil JPEG."));
        return string.Join("\r\n", kept) + "\r\n";
    }
}

// Receives H.264 over WebRTC, decodes it with FFmpeg and keeps only the newest
// decoded frame in memory. If decode falls behind, the viewer displays the newest
// complete frame rather than queueing stale latency.
internal sealed class VideoReceiver : IDisposable
{
    internal readonly RTCPeerConnection Peer;
    private ViewerH264Decoder? decoder; // used by the decode thread
    private readonly VideoDecodeQueue decodeQueue;
    private readonly VideoFrameIntegrity integrity;
    private readonly int receiveBufferBytes;
    private readonly VideoProfile profile;
    private readonly object gate = new();
    private Bitmap? latest; // guarded by gate; ownership moves to the caller on Take
    private bool disposed;     // guarded by gate
    private long lastFrameAt;
    private long receivedFrames;
    private long receivedBytes;
    private long decodedFrames;
    private long decodeErrors;
    /// <summary>
    /// long.MinValue marks "no receiver report seen yet", so diagnostics report null instead of
    /// zero loss.
    /// </summary>
    private long reportedLostPackets = long.MinValue;
    private readonly VideoTimingCounter decodeTiming = new();
    private readonly VideoLossRecovery recovery = new();
    private readonly System.Threading.Timer recoveryTimer;
    private int recoveryStopped;

    internal VideoReceiveSample ReadDiagnostics() => new(Interlocked.Read(ref receivedFrames),
        Interlocked.Read(ref receivedBytes), Interlocked.Read(ref decodedFrames), Interlocked.Read(ref decodeErrors),
        LastFrameAt == 0 ? -1 : unchecked(Environment.TickCount64 - LastFrameAt), decodeTiming.Read(),
        Peer.VideoRtcpSession?.PacketsReceivedCount,
        Interlocked.Read(ref reportedLostPackets) is var lost && lost != long.MinValue ? lost : null,
        decodeQueue.Read(), receiveBufferBytes, recovery.Requests, integrity.Read());
    internal long LastFrameAt => Interlocked.Read(ref lastFrameAt);

    internal VideoReceiver(IPAddress? bind = null, ImageQuality quality = ImageQuality.FullHd)
    {
        profile = VideoProfile.For(quality);
        VideoRuntime.Ensure();
        decoder = new ViewerH264Decoder(profile);
        Peer = VideoPeer.Create(sending: false, bind, ultrawide: quality is ImageQuality.Ultrawide or ImageQuality.Triple);
        // Enlarge the RTP socket's receive buffer so keyframe bursts are not
        // dropped before they are read.
        var rtpSocket = Peer.GetRtpChannel().RtpSocket;
        // Math.Max never shrinks a larger OS default; if the OS refuses the size the existing
        // buffer is kept, and the value actually granted is read back for diagnostics.
        try { rtpSocket.ReceiveBufferSize = Math.Max(rtpSocket.ReceiveBufferSize, 4 * 1024 * 1024); }
        catch (SocketException) { }
        receiveBufferBytes = rtpSocket.ReceiveBufferSize;
        decodeQueue = new(Decode, cleanup: () =>
        {
            decoder?.Dispose();
            decoder = null;
        }, reset: () =>
        {
            // Require a keyframe; a delta against the lost frame would otherwise
            // reproduce the corruption.
            decoder?.Dispose();
            decoder = null;
            // The old decoder is disposed before a fresh one replaces it, so no reference state
            // from before the loss carries over.
            decoder = new ViewerH264Decoder(profile);
        });
        integrity = new(decodeQueue.Submit, decodeQueue.Invalidate);
        Peer.OnRtpPacketReceived += (_, media, packet) =>
        {
            if (media is not SDPMediaTypesEnum.video)
                return;
            // Sequence/marker validation runs before FFmpeg because packet loss can
            // produce a truncated access unit without any decoder exception.
            recovery.Packet(packet.Header.SyncSource, packet.Header.SequenceNumber, Environment.TickCount64);
            integrity.Packet(packet.Header.SyncSource, packet.Header.SequenceNumber, packet.Header.Timestamp,
                packet.Header.MarkerBit != 0, Environment.TickCount64);
        };
        // PLI is cheap control traffic on the negotiated UDP path.
        recoveryTimer = new(_ =>
        {
            // The timer keeps firing every 50 ms until disposal; this flag and the connection
            // check make late ticks do nothing.
            if (Volatile.Read(ref recoveryStopped) != 0 || Peer.connectionState != RTCPeerConnectionState.connected) return;
            integrity.Poll(Environment.TickCount64);
            // A keyframe is requested when either the decode queue or the integrity check is
            // waiting for a reference frame.
            if (recovery.Request(Environment.TickCount64, decodeQueue.NeedsKeyFrame || integrity.Read().WaitingForReference) is { } ssrc)
                try { Peer.SendRtcpFeedback(SDPMediaTypesEnum.video, new RTCPFeedback(Peer.VideoLocalTrack.Ssrc, ssrc, PSFBFeedbackTypesEnum.PLI)); }
                catch { }
        }, null, 50, 50);
        Peer.OnSendReport += (_, report) =>
        {
            var loss = report.ReceiverReport?.ReceptionReports?.FirstOrDefault();
            if (loss is not null) Interlocked.Exchange(ref reportedLostPackets, loss.PacketsLost);
        };
        Peer.OnVideoFrameReceived += (_, timestamp, data, format) =>
        {
            Interlocked.Increment(ref receivedFrames);
            Interlocked.Add(ref receivedBytes, data.Length);
            // Every arriving frame is counted before filtering, so received counts include frames
            // rejected for codec or for a size of zero or above 2,000,000 bytes.
            if (format.Codec is not VideoCodecsEnum.H264 || data.Length is <= 0 or > 2_000_000) return;
            // Validate the complete RTP access unit before it reaches FFmpeg.
            integrity.Submit(timestamp, data, HasDecoderRefresh(data), Environment.TickCount64);
        };
    }

    // Baseline streams repeat SPS/PPS with every IDR; an Annex-B byte scan finds them.
    internal static bool HasDecoderRefresh(byte[] data) =>
        WindowsH264Encoder.HasNal(data, 5) && WindowsH264Encoder.HasNal(data, 7) && WindowsH264Encoder.HasNal(data, 8);

    private bool Decode(byte[] data, Func<Action, bool> publish)
    {
        bool produced = false;
        long started = Stopwatch.GetTimestamp();
        try
        {
            decoder!.Decode(data, raw =>
            {
                // Frames of a size the profile does not accept, or in another pixel layout, are
                // dropped silently without counting an error.
                if (!profile.Accepts(raw.Width, raw.Height) ||
                    raw.PixelFormat is not (VideoPixelFormatsEnum.Bgr or VideoPixelFormatsEnum.Rgb))
                    return;
                var frame = new Bitmap(raw.Width, raw.Height, PixelFormat.Format24bppRgb);
                try
                {
                var bits = frame.LockBits(new(Point.Empty, frame.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var rowBytes = checked(raw.Width * 3);
                    if (Math.Abs((long)raw.Stride) < rowBytes || raw.Sample == IntPtr.Zero)
                        throw new InvalidOperationException("Invalid decoded pixel buffer");
                    // The single bulk copy is only valid when both buffers are packed BGR with no
                    // row padding; any padding, negative stride or RGB order takes the per-row
                    // path.
                    if (raw.PixelFormat == VideoPixelFormatsEnum.Bgr && raw.Stride == rowBytes && bits.Stride == rowBytes)
                    {
                        var byteCount = checked(rowBytes * raw.Height);
                        unsafe { System.Buffer.MemoryCopy((void*)raw.Sample, (void*)bits.Scan0, byteCount, byteCount); }
                    }
                    else
                    {
                    // Strides may differ, so copy only the visible bytes of each row.
                    for (int row = 0; row < raw.Height; row++)
                    {
                        unsafe
                        {
                            var source = new ReadOnlySpan<byte>((void*)(raw.Sample + row * raw.Stride), rowBytes);
                            var pixelRow = new Span<byte>((void*)(bits.Scan0 + row * bits.Stride), rowBytes);
                            source.CopyTo(pixelRow);
                            // GDI stores 24bpp pixels as BGR; swap red and blue for RGB frames.
                            if (raw.PixelFormat == VideoPixelFormatsEnum.Rgb)
                                for (int column = 0; column < rowBytes; column += 3)
                                {
                                    var red = pixelRow[column + 2];
                                    var blue = pixelRow[column];
                                    pixelRow[column] = red;
                                    pixelRow[column + 2] = blue;
                                }
                        }
                    }
                    }
                }
                finally { frame.UnlockBits(bits); }
                // Taking the gate around publish keeps Dispose from running between the disposed
                // check and the store, so a frame can never be stored after teardown has released
                // latest.
                lock (gate)
                    publish(() =>
                    {
                        if (disposed) return;
                        latest?.Dispose(); // replace the newest frame rather than queueing
                        latest = frame;
                        // Clearing the local hands ownership to latest, so the outer finally
                        // disposes the bitmap only when it was not published, for example after
                        // disposal or a rejected publish.
                        frame = null;
                        Interlocked.Exchange(ref lastFrameAt, Environment.TickCount64);
                        recovery.Decoded(Environment.TickCount64);
                        Interlocked.Increment(ref decodedFrames);
                        produced = true;
                    });
                }
                finally { frame?.Dispose(); }
            });
            // True only when a frame was actually published; a decode that yields nothing returns
            // false.
            return produced;
        }
        catch
        {
            Interlocked.Increment(ref decodeErrors);
            throw;
        }
        finally { decodeTiming.Add(started); }
    }

    internal Bitmap? Take()
    {
        // The caller must dispose the returned bitmap; a second call before the next decode
        // returns null.
        lock (gate) { var f = latest; latest = null; return f; }
    }

    public void Dispose()
    {
        // Mark disposed so a decode callback still running cannot publish a
        // frame after teardown.
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Only the untaken frame is disposed here; bitmaps handed out by Take stay valid.
            latest?.Dispose(); // frames already taken belong to the caller
            latest = null;
        }
        // The stop flag is raised before the timer is disposed, so a tick already in flight cannot
        // send feedback on a closing peer.
        Interlocked.Exchange(ref recoveryStopped, 1);
        recoveryTimer.Dispose();
        integrity.Dispose();
        decodeQueue.Dispose();
        Peer.Close("viewer stopped");
    }
}
