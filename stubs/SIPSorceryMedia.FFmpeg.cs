// Stand-in for SIPSorceryMedia.FFmpeg's FFmpegVideoEncoder, which is not served here. It has only
// the members DesktopVideoEncoder calls and offers no encoder: SetCodec answers false, so the host
// reports "no H.264 encoder" and the viewer keeps the JPEG path.
using System.Collections.Generic;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

public sealed class FFmpegVideoEncoder : System.IDisposable
{
    public bool SetCodec(AVCodecID codec, string name, Dictionary<string, string> options) => false;
    public void SetBitrate(long? bitrate, int? tolerance, long? minimum, long? maximum) { }
    public void SetThreadCount(int? threads) { }
    public byte[]? EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum format, VideoCodecsEnum codec) => null;
    public void ForceKeyFrame() { }
    public void Dispose() { }
}
