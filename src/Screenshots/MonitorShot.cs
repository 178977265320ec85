using System.Drawing;

namespace HubDesktop.Screenshots;

/// <summary>One monitor as it was when the shortcut was pressed: the picture the region is picked on,
/// and on an HDR monitor its scRGB pixels too.</summary>
internal sealed class MonitorShot(Bitmap image, Half[]? hdr, DisplayInfo display) : IDisposable
{
    public Bitmap Image { get; } = image;

    /// <summary>scRGB RGBA halves, four per pixel, rows exactly Image.Width long; null on an SDR monitor.</summary>
    public Half[]? Hdr { get; } = hdr;

    public DisplayInfo Display { get; } = display;

    public void Dispose() => Image.Dispose();
}
