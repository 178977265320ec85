using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Vortice.DXGI;

namespace HubDesktop.Screenshots;

/// <summary>A monitor as the diagnostics and the screenshot's tone mapping need to know it.</summary>
internal sealed record DisplayInfo(string DeviceName, Rectangle Bounds, int Dpi, bool Primary, bool Hdr,
    float SdrWhiteNits, float MaxNits, string Adapter);

/// <summary>The monitors attached, for the copied diagnostics.</summary>
internal static class Displays
{
    // scRGB's 1.0: what Windows takes as SDR white when it knows nothing better.
    private const float SdrWhite = 80;

    /// <summary>Every monitor, in DXGI's order (the monitor index DesktopDuplicationCapture takes): where it is,
    /// its scale, whether Windows shows it in HDR and how bright, and the GPU behind it. Where DXGI lists no
    /// monitor, Windows Forms' list, which knows neither scale nor HDR nor the GPU: 100%, SDR and unknown.</summary>
    public static List<DisplayInfo> All()
    {
        var list = new List<DisplayInfo>();
        ForEachAdapter(adapter =>
        {
            for (uint i = 0; adapter.EnumOutputs(i, out var output).Success; i++)
                using (output)
                using (var output6 = output!.QueryInterfaceOrNull<IDXGIOutput6>())
                {
                    var d = output.Description;
                    var bounds = Rectangle.FromLTRB(d.DesktopCoordinates.Left, d.DesktopCoordinates.Top, d.DesktopCoordinates.Right, d.DesktopCoordinates.Bottom);
                    // The same test as the stream's: HDR is on when the output is in the ST 2084 / BT.2020 colour space.
                    var hdr = output6?.Description1 is { ColorSpace: ColorSpaceType.RgbFullG2084NoneP2020 } d1 ? d1 : (OutputDescription1?)null;
                    var dpi = GetDpiForMonitor(d.Monitor, 0, out var dpiX, out _) == 0 ? (int)dpiX : 96;
                    // Windows' primary monitor is the one at the desktop's origin.
                    list.Add(new DisplayInfo(d.DeviceName, bounds, dpi, bounds.Location == Point.Empty, hdr != null,
                        hdr != null ? SdrWhiteLevel(d.DeviceName) ?? SdrWhite : SdrWhite, hdr?.MaxLuminance ?? SdrWhite,
                        adapter.Description1.Description));
                }
        });
        return list.Count > 0 ? list : Screen.AllScreens
            .Select(s => new DisplayInfo(s.DeviceName, s.Bounds, 96, s.Primary, false, SdrWhite, SdrWhite, "adapter unknown"))
            .ToList();
    }

    /// <summary>The graphics adapters, as DXGI names them.</summary>
    public static List<string> Adapters()
    {
        var names = new List<string>();
        ForEachAdapter(adapter => names.Add(adapter.Description1.Description));
        return names;
    }

    private static void ForEachAdapter(Action<IDXGIAdapter1> use)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
                using (adapter) use(adapter!);
        }
        catch (Exception ex) { Log.Error("asking DXGI for the displays", ex); }
    }

    /// <summary>The "SDR content brightness" Windows gives an HDR monitor, in nits; null where it doesn't say.
    /// The display paths are read as bytes: a path is 72 (its source's adapter LUID and id at 0, its target's at
    /// 20), a mode 64, and a request a 20-byte header (type, size, LUID, id) before its answer.</summary>
    private static float? SdrWhiteLevel(string deviceName)
    {
        const int OnlyActivePaths = 2, GetSourceName = 1, GetSdrWhiteLevel = 11, PathSize = 72, ModeSize = 64;
        if (GetDisplayConfigBufferSizes(OnlyActivePaths, out var pathCount, out var modeCount) != 0) return null;
        var paths = new byte[pathCount * PathSize];
        if (QueryDisplayConfig(OnlyActivePaths, ref pathCount, paths, ref modeCount, new byte[modeCount * ModeSize], IntPtr.Zero) != 0) return null;
        for (var i = 0; i < pathCount; i++)
        {
            var source = Request(GetSourceName, 20 + 64, paths, i * PathSize);
            if (DisplayConfigGetDeviceInfo(source) != 0 || Encoding.Unicode.GetString(source, 20, 64).Split('\0')[0] != deviceName) continue;
            var white = Request(GetSdrWhiteLevel, 20 + 4, paths, i * PathSize + 20);
            // Windows counts it in thousandths of 80 nits.
            return DisplayConfigGetDeviceInfo(white) == 0 ? BitConverter.ToUInt32(white, 20) / 1000f * SdrWhite : null;
        }
        return null;
    }

    private static byte[] Request(int type, int size, byte[] paths, int at)
    {
        var packet = new byte[size];
        BitConverter.GetBytes(type).CopyTo(packet, 0);
        BitConverter.GetBytes(size).CopyTo(packet, 4);
        Array.Copy(paths, at, packet, 8, 12);
        return packet;
    }

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(int flags, out int pathCount, out int modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(int flags, ref int pathCount, byte[] paths, ref int modeCount, byte[] modes, IntPtr topologyId);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(byte[] packet);
}
