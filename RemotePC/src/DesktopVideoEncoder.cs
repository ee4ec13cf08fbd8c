/*
 * Turns desktop bitmaps into H.264 bytes using the FFmpeg libopenh264 encoder. Encode copies the
 * bitmap into a tightly packed 24-bit buffer. It creates the encoder lazily and keeps it only once
 * its first frame looks valid. A change in bitmap size makes it rebuild both the buffer and the
 * encoder. SelfTest encodes one blank 320x180 frame and checks the result with
 * WindowsH264Encoder.HasNal.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;
namespace RemotePC;
internal sealed class DesktopVideoEncoder:IDisposable {
    long bitrate;FFmpegVideoEncoder? encoder;Size dimensions;byte[] pixels;
    public DesktopVideoEncoder(long bitrate=12_000_000){this.bitrate=bitrate;pixels=Array.Empty<byte>();}
    internal EncodedDesktop Encode(Bitmap bitmap,bool keyFrame){
        VideoRuntime.Ensure();
        // Dispose drops the encoder and buffer here, so the code below rebuilds both for the new
        // dimensions.
        if(dimensions!=bitmap.Size){Dispose();dimensions=bitmap.Size;}
        var data=bitmap.LockBits(new Rectangle(Point.Empty,bitmap.Size),ImageLockMode.ReadOnly,PixelFormat.Format24bppRgb);
        // The checked product throws OverflowException rather than wrapping to a wrong size;
        // 1920x1080 needs 6,220,800 bytes.
        try{var required=checked(bitmap.Width*bitmap.Height*3);
            if(pixels.Length!=required)pixels=new byte[required];
            // GDI+ pads each row's stride to a multiple of 4 bytes, so rows are copied one at a
            // time without the padding; a 1-pixel-wide bitmap has stride 4 but only 3 bytes are
            // copied.
            for(var y=0;y<bitmap.Height;y++)Marshal.Copy(data.Scan0+y*data.Stride,pixels,y*bitmap.Width*3,bitmap.Width*3);
        }finally{bitmap.UnlockBits(data);}
        if(encoder is null){
            // If setup fails, the catch disposes the candidate and leaves encoder null, so the
            // next call tries again from scratch.
            var candidate=new FFmpegVideoEncoder();
            try{
                var options=new System.Collections.Generic.Dictionary<string,string>{
                    ["profile"]="constrained_baseline",
                    ["rc_mode"]="quality",
                    ["allow_skip_frames"]="0"};
                if(!candidate.SetCodec(AVCodecID.AV_CODEC_ID_H264,"libopenh264",options))throw new InvalidOperationException(L.T("Niciun encoder H.264 disponibil."));
                // The last argument is 1.5 times the bitrate, so the default 12,000,000 gives
                // 18,000,000.
                candidate.SetBitrate(bitrate,null,null,bitrate*3L/2);
                candidate.SetThreadCount(2);
                var firstFrame=candidate.EncodeVideo(bitmap.Width,bitmap.Height,pixels,VideoPixelFormatsEnum.Bgr,VideoCodecsEnum.H264);
                if(firstFrame is null||firstFrame.Length<=0||firstFrame.Length>2_000_000)throw new InvalidOperationException(L.T("Niciun encoder H.264 disponibil."));
                encoder=candidate;
                // The first frame is returned directly, so keyFrame is not applied to it.
                return new EncodedDesktop(firstFrame,bitmap.Width,bitmap.Height,"libopenh264");
            }catch{candidate.Dispose();throw;}
        }
        if(keyFrame)encoder.ForceKeyFrame();
        var encoded=encoder.EncodeVideo(bitmap.Width,bitmap.Height,pixels,VideoPixelFormatsEnum.Bgr,VideoCodecsEnum.H264)??Array.Empty<byte>();
        if(encoded.Length>2_000_000)throw new InvalidDataException(L.T("Cadru video prea mare."));
        return new EncodedDesktop(encoded,bitmap.Width,bitmap.Height,"libopenh264");
    }
    public void Dispose(){
        encoder?.Dispose();encoder=null;pixels=Array.Empty<byte>();
    }
    internal static void SelfTest(){
        using var bitmap=new Bitmap(320,180,PixelFormat.Format24bppRgb);
        using var encoder=new DesktopVideoEncoder();
        if(!WindowsH264Encoder.HasNal(encoder.Encode(bitmap,true).Data,5))
            throw new InvalidOperationException(L.T("Testul encoderului H.264 a eșuat."));
    }
}
