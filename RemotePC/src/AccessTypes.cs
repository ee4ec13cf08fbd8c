/*
 * Plain data types for remote access: an exception that pairs a message with a numeric status, a
 * mutable per-connection session whose lifetime is fixed when it is created, an immutable snapshot
 * of local state, and a viewer record with a short display form.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Win32;
using NAudio.Wave;
using System.Security.Authentication;
using System.Security.AccessControl;
using Microsoft.AspNetCore.Connections.Features;
using System.Windows.Forms;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;
namespace RemotePC;

public sealed class AccessException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class RemoteSession(string hash, Device device, string ip, DateTimeOffset now)
{
    public string Hash { get; } = hash;
    public Device Device { get; } = device;
    public string Ip { get; } = ip;
    /// <summary>
    /// Expires is computed once from the creation time and stays fixed, so updating Seen never
    /// extends it; a session created at 09:00 expires at 17:00.
    /// </summary>
    public DateTimeOffset Expires { get; } = now.AddHours(8);
    public DateTimeOffset Seen { get; set; } = now;
    public DateTimeOffset ControlUntil { get; set; }
    public DateTimeOffset LastFrame { get; set; }
    internal string? VideoError { get; set; }
}

public sealed record LocalSnapshot(bool Enabled, int Devices, int Sessions, string Controller, string[] DeviceNames,
    RemoteAudioSource AudioSource = RemoteAudioSource.Off, string? AudioListener = null, string? AudioDetails = null,
    bool AllowRemoteUpdates = false, AuthorizedViewer[]? Viewers = null);

public sealed record AuthorizedViewer(string Id, string Name, string Label)
{
    /// <summary>
    /// Math.Min keeps the slice within range, so an Id of five characters is shown whole, while a
    /// longer Id is cut to its first eight.
    /// </summary>
    public override string ToString() => $"{Label} [{Id[..Math.Min(8, Id.Length)]}]";
}
