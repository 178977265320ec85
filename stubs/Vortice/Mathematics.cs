// Stand-in for Vortice.Mathematics (comes with Vortice.Windows 3.8.3), here because 3.8.3 targets net8+ only and
// isn't served for net48. Only the viewport src/ builds.
namespace Vortice.Mathematics;

/// <summary>A rectangle of the render target, in pixels.</summary>
public struct Viewport
{
    public Viewport(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public float X;
    public float Y;
    public float Width;
    public float Height;
}
