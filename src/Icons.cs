using System.Drawing;
using System.Drawing.Drawing2D;

namespace HubDesktop;

/// <summary>The program's icon. The program ships no icon file, so this is a plain placeholder: a
/// rounded square in the accent colour.</summary>
internal static class Icons
{
    public static Icon App(int size)
    {
        using var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(AppTheme.ToColor(AppTheme.Default.Colors.Accent)))
        using (var path = new GraphicsPath())
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = Math.Max(2, size / 4);
            path.AddArc(0, 0, r, r, 180, 90);
            path.AddArc(size - r - 1, 0, r, r, 270, 90);
            path.AddArc(size - r - 1, size - r - 1, r, r, 0, 90);
            path.AddArc(0, size - r - 1, r, r, 90, 90);
            g.FillPath(brush, path);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
