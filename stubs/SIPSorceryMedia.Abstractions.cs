// Stand-in for SIPSorceryMedia.Abstractions (the media types of the SIPSorcery WebRTC library), which
// is not served here. It holds only the members ValnoZa calls: the H.264 video format of the track,
// the pixel layouts it reads and the decoded image handed over by ViewerH264Decoder.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { H264 }

public enum VideoPixelFormatsEnum { Rgb, Bgr }

public readonly struct VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string parameters)
{
    public VideoCodecsEnum Codec { get; } = codec;
    public int FormatID { get; } = formatID;
    public int ClockRate { get; } = clockRate;
    public string Parameters { get; } = parameters;
}

/// <summary>A decoded picture; Sample points at Height rows of Stride bytes.</summary>
public sealed class RawImage
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Stride { get; set; }
    public System.IntPtr Sample { get; set; }
    public VideoPixelFormatsEnum PixelFormat { get; set; }
}
