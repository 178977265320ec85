// Stand-in for Vortice.RawRect (comes with Vortice.Windows 3.8.3), here because 3.8.3 targets net8+ only and isn't
// served for net48: the rectangle a DXGI output covers on the desktop.
namespace Vortice;

/// <summary>A RECT: the edges, right and bottom outside.</summary>
public struct RawRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
