/*
 * Wraps WindowsH264Encoder, creating it lazily with the bitmap's size and bitrate, and recreating
 * it whenever the bitmap size differs from the encoder's Dimensions.
 */
using System;
using System.Drawing;
namespace RemotePC;
internal sealed class WindowsDesktopVideoEncoder:IDisposable{
    long bitrate;WindowsH264Encoder? encoder;
    public WindowsDesktopVideoEncoder(long bitrate=12_000_000){this.bitrate=bitrate;}
    internal EncodedDesktop Encode(Bitmap bitmap,bool keyFrame){
        if(encoder is not null&&encoder.Dimensions!=bitmap.Size)Dispose();
        encoder??=new WindowsH264Encoder(bitmap.Size,bitrate);
        return new EncodedDesktop(encoder.Encode(bitmap,keyFrame),bitmap.Width,bitmap.Height,"Windows Media Foundation H.264");
    }
    public void Dispose(){encoder?.Dispose();encoder=null;}
}
