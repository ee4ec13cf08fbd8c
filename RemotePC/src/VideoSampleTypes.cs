/*
 * Holds immutable statistics records; VideoFrameIntegrity.Read fills VideoIntegritySample from its
 * pending count, pending bytes, rejection and discontinuity counters, and its waiting flag.
 */
namespace RemotePC;

internal sealed record VideoReceiveSample(
    long EncodedFrames,
    long EncodedBytes,
    long DecodedFrames,
    long DecodeErrors,
    long FrameAgeMs,
    VideoTiming DecodeAndCopy,
    uint? RtpPacketsReceived,
    long? RtpPacketsLostEstimate,
    VideoQueueSample DecodeQueue,
    int ReceiveBufferBytes,
    long KeyFrameRequests = 0,
    VideoIntegritySample Integrity = null);

internal sealed record VideoIntegritySample(
    int PendingFrames,
    int PendingBytes,
    long RejectedFrames,
    long Discontinuities,
    bool WaitingForReference);
