/*
 * Holds one desktop request: an operation name with optional input, quality, key-frame flag, video
 * list or monitor, and derives which video stream keys the request asks for.
 */
namespace RemotePC;

using System.Security.Cryptography;
using System.Net.Sockets;
using SIPSorcery.Net;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

sealed record DesktopRequest(
    string Operation,InputCommand? Input=null,ImageQuality? Quality=null,
    bool KeyFrame=false,VideoCaptureRequest[]? Videos=null,string? Monitor=null)
{
    internal bool CanStartWorker=>Operation is "capture" or "video" or "monitors";
    /// <summary>
    /// A non-null Videos array wins, so an empty array yields no keys; otherwise one key is built,
    /// with Quality falling back to FullHd.
    /// </summary>
    internal VideoStreamKey[] RequestedQualities=>
        Videos is not null?Videos.Select(r=>r.Stream).ToArray():
        [new VideoStreamKey(Quality??ImageQuality.FullHd,DesktopMonitors.Normalize(Monitor))];
}
