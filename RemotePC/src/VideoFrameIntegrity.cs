/*
 * Orders received video frames by their RTP data before handing them on. Packet records each RTP
 * header's sequence number and marker under its timestamp. Submit attaches a payload to the same
 * timestamp. Drain passes a frame to deliver once its sequence numbers form an unbroken run ending
 * at the marker and continue from the previous frame, or once it is flagged as a refresh. A gap,
 * source change or limit breach calls invalidate once, then only refresh frames are accepted. All
 * state sits behind one lock, Poll drives the timeouts, and Dispose stops all further calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RemotePC;

internal sealed class VideoFrameIntegrity : IDisposable
{
    /// <summary>
    /// A payload that has waited this long since Submit without becoming deliverable is treated as
    /// a gap.
    /// </summary>
    internal const int ReorderMs = 60;
    internal const int MaxFrames = 16;
    internal const int MaxBytes = 4 * 1024 * 1024;
    internal const int MaxPackets = 4096;

    private sealed class Frame(long at)
    {
        internal readonly HashSet<ushort> Packets = new();
        internal readonly long At = at;
        internal long ReadyAt;
        internal ushort? Marker;
        internal byte[] Data;
        internal bool Refresh;

        /// <summary>
        /// The marker must be known and the packets must be exactly the run ending at it, with
        /// 16-bit wraparound; for example, marker 1 with packets {65535, 0, 1} gives span 2, count
        /// 3 and first 65535, while {65535, 1} fails because its count 2 is not 3.
        /// </summary>
        internal bool Complete(out ushort first)
        {
            first = 0;
            if (Marker is not { } marker || Packets.Count == 0) return false;
            int span = 0;
            foreach (ushort packet in Packets) span = Math.Max(span, unchecked((ushort)(marker - packet)));
            if (span >= MaxPackets || Packets.Count != span + 1) return false;
            first = unchecked((ushort)(marker - span));
            return true;
        }
    }

    private readonly object gate = new();
    /// <summary>
    /// Frames are keyed by RTP timestamp; bytes and ready count only entries whose Data is set, and
    /// Remove and Clear keep those counts in step.
    /// </summary>
    private readonly Dictionary<uint, Frame> frames = new();
    private Action<byte[], bool> deliver;
    private Action<string> invalidate;
    private uint source, lastTimestamp;
    private ushort nextSequence;
    /// <summary>
    /// waitingReference starts true, so the first frame delivered must be a refresh.
    /// </summary>
    private bool haveSource, haveTimestamp, waitingReference = true, stopped;
    private int bytes, ready;
    private long rejected, discontinuities;

    public VideoFrameIntegrity(Action<byte[], bool> deliver, Action<string> invalidate)
    {
        this.deliver = deliver;
        this.invalidate = invalidate;
    }

    internal VideoIntegritySample Read()
    {
        lock (gate) return new(frames.Count, bytes, rejected, discontinuities, waitingReference);
    }

    /// <summary>
    /// The signed 32-bit difference keeps this ordering correct across timestamp wraparound.
    /// </summary>
    private bool Stale(uint timestamp) => haveTimestamp && unchecked((int)(timestamp - lastTimestamp)) <= 0;

    private Frame Get(uint timestamp, long now)
    {
        if (frames.TryGetValue(timestamp, out Frame frame)) return frame;
        // Reaching the frame cap discards every pending frame, payloads included, before adding
        // the new one.
        if (frames.Count >= MaxFrames)
        {
            Recover("rtp_metadata_limit");
            Clear();
        }
        frames.Add(timestamp, frame = new(now));
        return frame;
    }

    internal void Packet(uint ssrc, ushort sequence, uint timestamp, bool marker, long now)
    {
        lock (gate)
        {
            if (stopped) return;
            if (haveSource && source != ssrc)
            {
                Recover("rtp_source_changed");
                Clear();
                // The new source's timestamps are not compared against the old source's.
                haveTimestamp = false;
            }
            haveSource = true;
            source = ssrc;
            if (Stale(timestamp)) return;
            Frame frame = Get(timestamp, now);
            if (frame.Packets.Count >= MaxPackets)
            {
                Recover("rtp_packet_limit");
                Clear();
                return;
            }
            frame.Packets.Add(sequence);
            if (marker) frame.Marker = sequence;
            // A late packet can complete a frame whose payload is already waiting.
            if (ready > 0) Drain(now);
        }
    }

    internal void Submit(uint timestamp, byte[] data, bool refresh, long now)
    {
        lock (gate)
        {
            if (stopped) return;
            if (Stale(timestamp))
            {
                rejected++;
                return;
            }
            // An out-of-range size is rejected without discarding the other pending frames.
            if (data.Length is < 1 or > 2_000_000)
            {
                Recover("rtp_frame_limit");
                rejected++;
                return;
            }
            if (bytes + data.Length > MaxBytes)
            {
                Recover("rtp_byte_limit");
                Clear();
            }
            Frame frame = Get(timestamp, now);
            // A second payload for the same timestamp is ignored and the first one is kept.
            if (frame.Data != null) return;
            frame.Data = data;
            frame.Refresh = refresh;
            frame.ReadyAt = now;
            bytes += data.Length;
            ready++;
            Drain(now);
        }
    }

    internal void Poll(long now)
    {
        lock (gate)
        {
            if (stopped) return;
            if (ready > 0) Drain(now);
            // Frames that have packets but no payload are dropped 500 time units after their first
            // packet.
            foreach (var item in frames.Where(p => p.Value.Data == null && now - p.Value.At > 500).ToArray()) Remove(item.Key);
        }
    }

    private void Drain(long now)
    {
        while (ready > 0)
        {
            KeyValuePair<uint, Frame>? selected = null;
            foreach (var item in frames)
            {
                Frame frame = item.Value;
                if (frame.Data == null || !frame.Complete(out ushort first)) continue;
                // A candidate must either continue exactly from the last marker while in sync, or
                // be a refresh.
                if (!(!waitingReference && first == nextSequence || frame.Refresh)) continue;
                // Of the eligible frames, keep the oldest by wrapping timestamp order.
                if (selected is { } current && unchecked((int)(item.Key - current.Key)) >= 0) continue;
                selected = item;
            }
            if (selected is { } chosen)
            {
                Frame frame = chosen.Value;
                frame.Complete(out ushort first);
                // A refresh that skips sequence numbers while in sync still counts as a
                // discontinuity before it resyncs.
                if (!waitingReference && first != nextSequence) Recover("rtp_gap");
                waitingReference = false;
                haveTimestamp = true;
                lastTimestamp = chosen.Key;
                // The cast wraps 65535 back to 0.
                nextSequence = (ushort)(frame.Marker!.Value + 1);
                Remove(chosen.Key);
                deliver(frame.Data, frame.Refresh);
                // Frames at or before the delivered timestamp can no longer be delivered.
                foreach (var item in frames.Where(p => Stale(p.Key)).ToArray())
                {
                    if (item.Value.Data != null) rejected++;
                    Remove(item.Key);
                }
                continue;
            }
            if (!waitingReference && frames.Values.Any(f => f.Data != null && now - f.ReadyAt >= ReorderMs)) Recover("rtp_gap");
            // If the gap check above has just started waiting, the non-refresh payloads are
            // dropped in this same pass.
            if (waitingReference)
                foreach (var item in frames.Where(p => p.Value.Data != null && !p.Value.Refresh).ToArray())
                {
                    rejected++;
                    Remove(item.Key);
                }
            return;
        }
    }

    private void Recover(string reason)
    {
        // Only the first failure is reported; later ones are absorbed until a frame is delivered.
        if (waitingReference) return;
        waitingReference = true;
        discontinuities++;
        invalidate(reason);
    }

    private void Remove(uint timestamp)
    {
        if (frames.Remove(timestamp, out Frame frame) && frame.Data != null)
        {
            bytes -= frame.Data.Length;
            ready--;
        }
    }

    private void Clear()
    {
        // Payloads still pending count as rejected.
        rejected += ready;
        frames.Clear();
        ready = bytes = 0;
    }

    public void Dispose()
    {
        lock (gate)
        {
            stopped = true;
            Clear();
        }
    }
}
