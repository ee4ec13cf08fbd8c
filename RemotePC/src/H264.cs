using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;

namespace RemotePC;

/// <summary>Loads the FFmpeg libraries shipped beside the program, once.</summary>
internal static class VideoRuntime
{
    private static readonly object gate = new();
    private static bool ready;

    internal static void Ensure()
    {
        lock (gate)
        {
            if (ready) return;
            // Only the folder is set here: the libraries bind at their first call, so a Viewer
            // without them still starts and keeps JPEG when a decoder cannot be made.
            ffmpeg.RootPath = AppContext.BaseDirectory;
            ready = true;
        }
    }
}

/// <summary>H.264 stream checks.</summary>
internal static class WindowsH264Encoder
{
    /// <summary>
    /// Whether an Annex-B stream holds a NAL unit of the given type (5 IDR, 7 SPS, 8 PPS). A start
    /// code is 00 00 01 (the four-byte form ends the same way); the type is the low five bits of
    /// the byte after it.
    /// </summary>
    internal static bool HasNal(byte[] data, int nalType)
    {
        for (int i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
            if ((data[i + 3] & 0x1F) == nalType) return true;
            i += 2;
        }
        return false;
    }
}

/// <summary>
/// Decodes complete H.264 access units with FFmpeg and hands each picture over as packed BGR.
/// Used from the decode thread only. Pictures larger than the profile allows are not converted.
/// </summary>
internal sealed unsafe class ViewerH264Decoder : IDisposable
{
    private readonly VideoProfile profile;
    private AVCodecContext* context;
    private AVPacket* packet;
    private AVFrame* frame;
    private SwsContext* converter;
    private nint pixels;
    private int pixelBytes;

    internal ViewerH264Decoder(VideoProfile profile)
    {
        this.profile = profile;
        VideoRuntime.Ensure();
        try
        {
            var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
            if (codec is null) throw new InvalidOperationException(L.T("Decodorul H.264 lipsește din FFmpeg."));
            context = ffmpeg.avcodec_alloc_context3(codec);
            // Output each picture as soon as it is complete; the stream has no B-frames.
            context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
            Check(ffmpeg.avcodec_open2(context, codec, null));
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
        }
        catch { Dispose(); throw; }
    }

    internal void Decode(byte[] data, Action<RawImage> output)
    {
        fixed (byte* bytes = data)
        {
            // The packet does not own the array; FFmpeg copies it when it keeps the data.
            packet->data = bytes; packet->size = data.Length;
            try { Check(ffmpeg.avcodec_send_packet(context, packet)); }
            finally { packet->data = null; packet->size = 0; }
        }
        while (true)
        {
            var result = ffmpeg.avcodec_receive_frame(context, frame);
            if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN) || result == ffmpeg.AVERROR_EOF) return;
            Check(result);
            try
            {
                int width = frame->width, height = frame->height, stride = checked(width * 3);
                if (!profile.Accepts(width, height)) continue;
                converter = ffmpeg.sws_getCachedContext(converter, width, height, (AVPixelFormat)frame->format,
                    width, height, AVPixelFormat.AV_PIX_FMT_BGR24, ffmpeg.SWS_POINT, null, null, null);
                if (converter is null) throw new InvalidDataException("Unsupported decoded pixel format");
                var required = checked(stride * height);
                if (pixelBytes != required)
                {
                    if (pixels != 0) Marshal.FreeHGlobal(pixels);
                    pixels = 0; pixelBytes = 0;
                    pixels = Marshal.AllocHGlobal(required); pixelBytes = required;
                }
                ffmpeg.sws_scale(converter, frame->data.ToArray(), frame->linesize.ToArray(), 0, height, [(byte*)pixels], [stride]);
                output(new RawImage { Width = width, Height = height, Stride = stride, Sample = pixels, PixelFormat = VideoPixelFormatsEnum.Bgr });
            }
            finally { ffmpeg.av_frame_unref(frame); }
        }
    }

    private static void Check(int result)
    {
        if (result < 0) throw new InvalidDataException($"FFmpeg H.264 error {result}");
    }

    public void Dispose()
    {
        if (converter is not null) { ffmpeg.sws_freeContext(converter); converter = null; }
        if (frame is not null) { var f = frame; ffmpeg.av_frame_free(&f); frame = null; }
        if (packet is not null) { var p = packet; ffmpeg.av_packet_free(&p); packet = null; }
        if (context is not null) { var c = context; ffmpeg.avcodec_free_context(&c); context = null; }
        if (pixels != 0) { Marshal.FreeHGlobal(pixels); pixels = 0; pixelBytes = 0; }
    }
}
