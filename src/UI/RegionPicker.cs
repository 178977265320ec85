using System.Collections.Generic;
using System.Drawing;
using HubDesktop.Screenshots;

namespace HubDesktop.UI;

/// <summary>Shows the frozen monitors full screen and lets a rectangle be dragged out on one of them;
/// Esc gives null. Filled in by the [screenshot] issue.</summary>
internal static class RegionPicker
{
    /// <summary>What was picked: the monitor, and the rectangle in its Image's pixels.</summary>
    internal sealed class Pick
    {
        public MonitorShot Shot => throw new NotImplementedException("[screenshot]");
        public Rectangle Region => throw new NotImplementedException("[screenshot]");
    }

    public static Task<Pick?> PickAsync(List<MonitorShot> shots, Color accent) => throw new NotImplementedException("[screenshot]");
}
