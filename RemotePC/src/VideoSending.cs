using SIPSorcery.Net;

namespace RemotePC;

/// <summary>
/// Sender counters for video diagnostics (sent to the viewer as JSON in video/stats). Frames and
/// Bytes count what was handed to WebRTC; WaitMs is the total time spent pacing.
/// </summary>
public sealed record VideoSendSample(long Frames, long Bytes, long DroppedFrames, int QueuedFrames, int QueuedBytes,
    long KeyFrameRequests, double WaitMs, bool Failed);

/// <summary>
/// Sends encoded frames to one peer on its own thread, spacing them so the stream does not leave
/// faster than 1.5 times the profile bitrate (the encoder's peak rate). Submit never blocks. When the
/// queue overflows, the queued frames are dropped and delta frames are refused until the next IDR,
/// for which a keyframe is requested.
/// </summary>
internal sealed class PacedVideoSender : IDisposable
{
    private const int MaxQueuedFrames = 8;
    private readonly RTCPeerConnection peer;
    private readonly double bytesPerMs;
    private readonly int maxQueuedBytes;
    private readonly object gate = new();
    private readonly Queue<(byte[] Data, uint Duration)> queue = new();
    private int queuedBytes;
    private bool stopped, failed, keyFrameRequested, waitingForIdr;
    private long frames, bytes, dropped, keyFrameRequests;
    private double waitMs;

    internal PacedVideoSender(RTCPeerConnection peer, long bitrate)
    {
        this.peer = peer;
        bytesPerMs = bitrate * 1.5 / 8 / 1000;
        // Half a second of stream at the paced rate, but always room for one 2,000,000-byte frame.
        maxQueuedBytes = (int)Math.Max(2_000_000, bytesPerMs * 500);
        new Thread(Run) { IsBackground = true, Name = "RemotePC video sender" }.Start();
    }

    internal VideoSendSample Read()
    {
        lock (gate) return new(frames, bytes, dropped, queue.Count, queuedBytes, keyFrameRequests, waitMs, failed);
    }

    /// <summary>A viewer's PLI: the pump forces a keyframe when it next takes the request.</summary>
    internal void RequestKeyFrame()
    {
        lock (gate) { keyFrameRequested = true; keyFrameRequests++; }
    }

    internal bool TakeKeyFrameRequest()
    {
        lock (gate) { var requested = keyFrameRequested; keyFrameRequested = false; return requested; }
    }

    internal void Submit(byte[] data, uint rtpDuration, bool containsIdr)
    {
        lock (gate)
        {
            if (stopped || failed) return;
            if (containsIdr) waitingForIdr = false;
            // A delta frame after a dropped frame would decode against a missing reference.
            if (waitingForIdr) { dropped++; return; }
            if (queue.Count >= MaxQueuedFrames || queuedBytes + data.Length > maxQueuedBytes)
            {
                dropped += queue.Count; queue.Clear(); queuedBytes = 0;
                if (!containsIdr) { dropped++; waitingForIdr = true; keyFrameRequested = true; return; }
            }
            queue.Enqueue((data, rtpDuration)); queuedBytes += data.Length;
            Monitor.Pulse(gate);
        }
    }

    private void Run()
    {
        using var timer = new VideoPacingTimer();
        long freeAt = 0; // Stopwatch timestamp at which the previous frame has left at the paced rate
        while (true)
        {
            (byte[] Data, uint Duration) frame;
            lock (gate)
            {
                while (!stopped && queue.Count == 0) Monitor.Wait(gate);
                if (stopped) return;
                frame = queue.Dequeue(); queuedBytes -= frame.Data.Length;
            }
            var wait = (freeAt - Stopwatch.GetTimestamp()) * 1000.0 / Stopwatch.Frequency;
            if (wait >= 1) timer.Wait((int)wait);
            var started = Stopwatch.GetTimestamp();
            try { peer.SendVideo(frame.Duration, frame.Data); }
            catch (Exception)
            {
                lock (gate) { failed = true; dropped += queue.Count + 1; queue.Clear(); queuedBytes = 0; }
                return;
            }
            freeAt = Math.Max(freeAt, started) + (long)(frame.Data.Length / bytesPerMs * Stopwatch.Frequency / 1000);
            lock (gate) { frames++; bytes += frame.Data.Length; if (wait >= 1) waitMs += wait; }
        }
    }

    public void Dispose()
    {
        lock (gate) { stopped = true; queue.Clear(); queuedBytes = 0; Monitor.PulseAll(gate); }
    }
}

/// <summary>
/// Sleeps with a high-resolution waitable timer, since the default 15.6 ms timer tick would stretch a
/// 34 ms frame slot. Where such a timer cannot be created, it falls back to Thread.Sleep.
/// </summary>
internal sealed class VideoPacingTimer : IDisposable
{
    private const uint HighResolution = 0x2, AllAccess = 0x1F0003, Infinite = 0xFFFFFFFF;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);
    [DllImport("kernel32.dll")] private static extern bool SetWaitableTimer(nint timer, in long dueTime, int period, nint completion, nint argument, bool resume);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    private nint handle = CreateWaitableTimerExW(0, null, HighResolution, AllAccess);

    internal void Wait(int ms)
    {
        if (ms <= 0) return;
        // A negative due time is relative, in 100 ns units.
        if (handle == 0 || !SetWaitableTimer(handle, -ms * 10_000L, 0, 0, 0, false)) { Thread.Sleep(ms); return; }
        WaitForSingleObject(handle, Infinite);
    }

    public void Dispose()
    {
        if (handle != 0) { CloseHandle(handle); handle = 0; }
    }
}

/// <summary>
/// Decides when the viewer sends a PLI. A keyframe is wanted when the decoder or the integrity check
/// waits for a reference, when a sequence gap has not been followed by a decoded picture within
/// 100 ms, or when packets keep arriving but nothing has decoded for a second. Requests go to the
/// last media SSRC seen and are at least 500 ms apart, the host's own keyframe limit.
/// </summary>
internal sealed class VideoLossRecovery
{
    private const long GapGraceMs = 100, StallMs = 1000, RequestSpacingMs = 500;
    private readonly object gate = new();
    private uint? ssrc;
    private ushort lastSequence;
    private long gapAt = -1, lastPacketAt, lastDecodedAt = -1, requests;
    private long? lastRequestAt;

    internal long Requests { get { lock (gate) return requests; } }

    internal void Packet(uint ssrc, ushort sequence, long now)
    {
        lock (gate)
        {
            if (this.ssrc != ssrc)
            {
                // A new source starts over; nothing from it has decoded yet.
                this.ssrc = ssrc; lastSequence = sequence; gapAt = -1; lastDecodedAt = now; lastPacketAt = now;
                return;
            }
            // Modular distance, so the 65535 → 0 wrap is not a gap; late or repeated packets are ignored.
            var ahead = (short)(sequence - lastSequence);
            if (ahead > 1 && gapAt < 0) gapAt = now;
            if (ahead > 0) lastSequence = sequence;
            lastPacketAt = now;
        }
    }

    internal void Decoded(long now)
    {
        lock (gate) { lastDecodedAt = now; gapAt = -1; }
    }

    internal uint? Request(long now, bool needKeyFrame)
    {
        lock (gate)
        {
            if (ssrc is not { } target) return null;
            var wanted = needKeyFrame || gapAt >= 0 && now - gapAt >= GapGraceMs ||
                now - lastPacketAt < StallMs && now - lastDecodedAt >= StallMs;
            if (!wanted || now - lastRequestAt < RequestSpacingMs) return null;
            lastRequestAt = now; requests++;
            return target;
        }
    }
}
