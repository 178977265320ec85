using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using HubDesktop.Screenshots;
using HubDesktop.Streaming;
using Vortice.Direct3D11;

namespace HubDesktop.Native;

/// <summary>Captures the monitors and turns tone-mapped pixels back into a bitmap.</summary>
internal static class ScreenGrab
{
    /// <summary>every monitor at once, so the picker shows one frozen moment. GDI gives each monitor's
    /// SDR picture; a monitor Displays knows as HDR also gives its scRGB pixels through desktop duplication.</summary>
    public static List<MonitorShot> CaptureAll()
    {
        var shots = new List<MonitorShot>();
        List<DisplayInfo> displays = Displays.All();
        for (int index = 0; index < displays.Count; index++)
        {
            DisplayInfo display = displays[index];
            Rectangle bounds = display.Bounds;
            var image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            shots.Add(new MonitorShot(image, display.Hdr ? CaptureHdr(index, bounds.Size) : null, display));
        }
        return shots;
    }

    /// <summary>The monitor's R16G16B16A16_FLOAT desktop (DXGI's order, as Displays lists them), four halves a
    /// pixel; null when Windows gives no HDR frame of the picture's size, and the shot stays SDR.</summary>
    private static unsafe Half[]? CaptureHdr(int monitorIndex, Size size)
    {
        try
        {
            using var capture = new DesktopDuplicationCapture(monitorIndex, preferHdr: true);
            if (capture.Hdr == null || capture.Width != size.Width || capture.Height != size.Height)
            {
                return null;
            }
            // The first frame of a new duplication can take a moment to come.
            bool got = false;
            for (int i = 0; i < 10 && !got; i++)
            {
                got = capture.AcquireFrame(100);
            }
            if (!got)
            {
                return null;
            }
            // The hold texture is the GPU's own; a staging copy of it is what the CPU can read.
            Texture2DDescription description = capture.HoldTexture.Description;
            description.Usage = ResourceUsage.Staging;
            description.BindFlags = BindFlags.None;
            description.CPUAccessFlags = CpuAccessFlags.Read;
            using ID3D11Texture2D staging = capture.Device.CreateTexture2D(description);
            using ID3D11DeviceContext context = capture.Device.ImmediateContext;
            context.CopyResource(staging, capture.HoldTexture);
            MappedSubresource mapped = context.Map(staging, 0, MapMode.Read, MapFlags.None);
            try
            {
                var pixels = new Half[size.Width * size.Height * 4];
                long row = size.Width * 4L * sizeof(Half);
                fixed (Half* to = pixels)
                {
                    // The mapped rows may be padded past a row's pixels, so they are copied one by one.
                    for (int y = 0; y < size.Height; y++)
                    {
                        Buffer.MemoryCopy((byte*)mapped.DataPointer + (long)y * mapped.RowPitch, (byte*)to + y * row, row, row);
                    }
                }
                return pixels;
            }
            finally
            {
                context.Unmap(staging, 0);
            }
        }
        catch (Exception e)
        {
            Log.Error("the HDR picture of a monitor", e);
            return null;
        }
    }

    /// <summary>BGRA32 pixels, rows exactly width long, as a bitmap.</summary>
    public static Bitmap ToBitmap(byte[] bgra, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The bitmap's rows may be padded past width * 4, so they are copied one by one.
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }
}
