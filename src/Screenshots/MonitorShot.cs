using System.Drawing;

namespace HubDesktop.Screenshots;

/// <summary>One monitor as it was when the shortcut was pressed: the picture the region is picked on,
/// and on an HDR monitor its scRGB pixels too. Filled in by the [screenshot] issue.</summary>
internal sealed class MonitorShot : IDisposable
{
    public Bitmap Image => throw new NotImplementedException("[screenshot]");

    /// <summary>scRGB RGBA halves, four per pixel, rows exactly Image.Width long; null on an SDR monitor.</summary>
    public Half[]? Hdr => throw new NotImplementedException("[screenshot]");

    public DisplayInfo Display => throw new NotImplementedException("[screenshot]");

    public void Dispose() => throw new NotImplementedException("[screenshot]");
}
