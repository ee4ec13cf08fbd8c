using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemotePC;

internal sealed partial class DxgiDesktopCapture
{
    /// <summary>
    /// Builds the duplication of the output that shows <paramref name="monitor"/>, on that output's
    /// adapter. Capture copies rows from the start of the surface, so the requested area must be the
    /// whole monitor in desktop coordinates and the output must not be rotated; anything else throws
    /// and the caller falls back to GDI.
    /// </summary>
    private void Initialize(Rectangle requested, nint monitor)
    {
        Dispose();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1? adapter).Success; a++)
                using (adapter)
                    for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput? output).Success; o++)
                        using (output)
                        {
                            var description = output.Description;
                            if (description.Monitor != monitor) continue;
                            var area = description.DesktopCoordinates;
                            if (Rectangle.FromLTRB(area.Left, area.Top, area.Right, area.Bottom) != requested)
                                throw new ArgumentException("DXGI capture needs the whole monitor");
                            if (description.Rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                                throw new NotSupportedException("DXGI capture of a rotated monitor");
                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0],
                                out device, out context).CheckError();
                            using var output1 = output.QueryInterface<IDXGIOutput1>();
                            duplication = output1.DuplicateOutput(device);
                            staging = device!.CreateTexture2D(new Texture2DDescription
                            {
                                Width = (uint)requested.Width, Height = (uint)requested.Height, MipLevels = 1, ArraySize = 1,
                                Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0), Usage = ResourceUsage.Staging,
                                CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None
                            });
                            bitmap = new Bitmap(requested.Width, requested.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            this.monitor = monitor;
                            bounds = requested;
                            return;
                        }
            throw new ArgumentException("No DXGI output shows this monitor");
        }
        catch { Dispose(); throw; }
    }
}
