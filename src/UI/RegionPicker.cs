using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using HubDesktop.Screenshots;

namespace HubDesktop.UI;

/// <summary>Shows the frozen monitors full screen and lets a rectangle be dragged out on one of them;
/// Esc gives null.</summary>
internal static class RegionPicker
{
    /// <summary>What was picked: the monitor, and the rectangle in its Image's pixels.</summary>
    internal sealed record Pick(MonitorShot Shot, Rectangle Region);

    public static Task<Pick?> PickAsync(List<MonitorShot> shots, Color accent)
    {
        // Continuations run later, not inside the overlay's mouse or key handler that ends the pick.
        var done = new TaskCompletionSource<Pick?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var overlays = shots.Select(shot => new Overlay(shot, accent)).ToList();
        foreach (Overlay overlay in overlays)
        {
            // The first overlay to finish answers for all of them, and every one closes with it.
            overlay.Finished += pick =>
            {
                if (done.TrySetResult(pick))
                {
                    overlays.ForEach(o => o.Close());
                }
            };
            overlay.Show();
        }
        // Esc reaches the overlay with the keyboard focus: the one the pointer is on.
        (overlays.FirstOrDefault(o => o.Bounds.Contains(Cursor.Position)) ?? overlays.FirstOrDefault())?.Activate();
        return done.Task;
    }

    /// <summary>One monitor's frozen picture, dimmed, with the dragged rectangle shown at full brightness.</summary>
    private sealed class Overlay : Form
    {
        private readonly MonitorShot _shot;
        private readonly Bitmap _dimmed;
        private readonly Pen _border;
        private Point? _start;
        private Rectangle _selection;

        public event Action<Pick?>? Finished;

        public Overlay(MonitorShot shot, Color accent)
        {
            _shot = shot;
            _border = new Pen(accent, 2);
            _dimmed = new Bitmap(shot.Image);
            using (Graphics g = Graphics.FromImage(_dimmed))
            using (var shade = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
            {
                g.FillRectangle(shade, 0, 0, _dimmed.Width, _dimmed.Height);
            }
            Text = "Screenshot region";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = shot.Display.Bounds;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(_dimmed, ClientRectangle);
            if (_selection.Width > 0 && _selection.Height > 0)
            {
                e.Graphics.DrawImage(_shot.Image, _selection, ToImage(_selection), GraphicsUnit.Pixel);
                e.Graphics.DrawRectangle(_border, _selection);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _start = e.Location;
                _selection = Rectangle.Empty;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_start is { } start)
            {
                _selection = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _start == null)
            {
                return;
            }
            OnMouseMove(e);
            _start = null;
            Rectangle region = ToImage(_selection);
            // A click without a drag picks nothing; the overlay stays for another try.
            if (region.Width >= 2 && region.Height >= 2)
            {
                Finished?.Invoke(new Pick(_shot, region));
            }
        }

        /// <summary>Esc on its release: closed between the press and the release, the window never gets the release,
        /// and under Mono every later overlay then gets an Esc press that nobody made and cancels at once.</summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Finished?.Invoke(null);
            }
        }

        /// <summary>Closed any other way (Alt+F4) is a cancel too.</summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Finished?.Invoke(null);
            _dimmed.Dispose();
            _border.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>The window's pixels to the picture's: they differ where Windows scales the window.</summary>
        private Rectangle ToImage(Rectangle r)
        {
            double sx = _shot.Image.Width / (double)Math.Max(1, ClientSize.Width);
            double sy = _shot.Image.Height / (double)Math.Max(1, ClientSize.Height);
            var scaled = Rectangle.FromLTRB((int)Math.Round(r.Left * sx), (int)Math.Round(r.Top * sy),
                (int)Math.Round(r.Right * sx), (int)Math.Round(r.Bottom * sy));
            return Rectangle.Intersect(scaled, new Rectangle(Point.Empty, _shot.Image.Size));
        }
    }
}
