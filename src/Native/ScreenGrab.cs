using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using HubDesktop.Screenshots;

namespace HubDesktop.Native;

/// <summary>Captures the monitors and turns tone-mapped pixels back into a bitmap.</summary>
internal static class ScreenGrab
{
    /// <summary>every monitor at once, so the picker shows one frozen moment. GDI gives each monitor's
    /// SDR picture; Displays knows no monitor as HDR, so no scRGB pixels are taken.</summary>
    public static List<MonitorShot> CaptureAll()
    {
        var shots = new List<MonitorShot>();
        foreach (DisplayInfo display in Displays.All())
        {
            Rectangle bounds = display.Bounds;
            var image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            shots.Add(new MonitorShot(image, null, display));
        }
        return shots;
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
