using System.Collections.Generic;
using System.Drawing;
using HubDesktop.Screenshots;

namespace HubDesktop.Native;

/// <summary>Captures the monitors and turns tone-mapped pixels back into a bitmap. Filled in by the
/// [screenshot] issue.</summary>
internal static class ScreenGrab
{
    /// <summary>every monitor at once, so the picker shows one frozen moment.</summary>
    public static List<MonitorShot> CaptureAll() => throw new NotImplementedException("[screenshot]");

    /// <summary>BGRA32 pixels, rows exactly width long, as a bitmap.</summary>
    public static Bitmap ToBitmap(byte[] bgra, int width, int height) => throw new NotImplementedException("[screenshot]");
}
