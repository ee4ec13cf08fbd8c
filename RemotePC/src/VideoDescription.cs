/*
 * Carries SDP text plus an optional image quality and monitor.
 */
namespace RemotePC;

public sealed record VideoDescription(string Sdp, ImageQuality? Quality = null, string? Monitor = null);
