using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HubDesktop.Screenshots;

/// <summary>A monitor as the diagnostics and the screenshot's tone mapping need to know it.</summary>
internal sealed record DisplayInfo(string DeviceName, Rectangle Bounds, int Dpi, bool Primary, bool Hdr,
    float SdrWhiteNits, float MaxNits, string Adapter);

/// <summary>The monitors attached, for the copied diagnostics.</summary>
internal static class Displays
{
    // scRGB's 1.0: what Windows takes as SDR white when it knows nothing better.
    private const float SdrWhite = 80;

    /// <summary>Every monitor from Windows Forms' list. It knows neither scale nor HDR nor the GPU
    /// behind it, so those read 100%, SDR and unknown.</summary>
    public static List<DisplayInfo> All() =>
        Screen.AllScreens
            .Select(s => new DisplayInfo(s.DeviceName, s.Bounds, 96, s.Primary, false, SdrWhite, SdrWhite, "adapter unknown"))
            .ToList();

    /// <summary>The graphics adapters; none are listed, as nothing at hand names them.</summary>
    public static List<string> Adapters() => [];
}
