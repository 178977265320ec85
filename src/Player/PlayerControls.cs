/*
 * Draws and drives the player's transport controls on two surfaces: in a window, a DockedBar child
 * control painted from its OnPaint; on full screen, this overlay plus a title strip, each rendered
 * to a bitmap. Every paint rebuilds _items, a map from control id to hit rectangle, and the mouse
 * handlers on both surfaces resolve hits against that map, so a control can only be hit once it
 * has been painted. A 100 ms timer runs OnTick, which refreshes the stats panel and the skip
 * button, then decides from pointer movement, pressed state, open menus, pause and status whether
 * the full-screen overlay stays up. Menus and the custom-bitrate box are built fresh each time
 * they open, and they act through the player's User methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace HubDesktop.Player;

/// <summary>
/// The player's own buttons, drawn by the player. Two shapes: in a window this is a strip docked
/// under the picture; on full screen it's an overlay over the picture's lower edge, with a title
/// strip across the top.
///
/// The overlay is event-driven: a 100 ms timer shows it while the pointer moves over the player
/// and hides it once the pointer has been still for three seconds.
/// </summary>
internal sealed class PlayerControls : OverlayWindow
{
    /// <summary>
    /// The Win32 GA_ROOT flag for GetAncestor, which yields the top-level window owning a child
    /// window; OnTick uses it to tell whose window is under the pointer.
    /// </summary>
    private const uint GaRoot = 2;

    private readonly PlayerWindow _player;
    private readonly TitleOverlay _top;     // the title strip over the picture's top, close in its left corner
    /// <summary>
    /// Runs OnTick ten times a second; it is started at the end of the constructor and disposed
    /// first in Dispose.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 100 };
    private readonly ToolTip _tip = new() { ShowAlways = true };
    /// <summary>
    /// Keys are control ids such as "seek", "volume" and "play". DrawBar clears the map on each
    /// paint and the draw helpers refill it, so an id missing from the last paint can't be hit or
    /// anchored to.
    /// </summary>
    private readonly Dictionary<string, RectangleF> _items = new();   // hit areas from the last paint
    private Point _lastCursor = Point.Empty;   // the pointer last tick: only movement counts
    /// <summary>
    /// MinValue makes the three-second window in OnTick count as already elapsed until Poke, a
    /// mouse move or a pointer move over the player sets it.
    /// </summary>
    private DateTime _movedAt = DateTime.MinValue;
    /// <summary>
    /// The id of the control under the pointer, and of the one held with the left button; null when
    /// there is none. _pressed survives the pointer leaving the surface, because capture keeps its
    /// events coming.
    /// </summary>
    private string? _hover, _pressed;
    /// <summary>
    /// Also set while merely hovering the seek row, so the time label and the preview follow the
    /// pointer; it is null off the row.
    /// </summary>
    private double? _seekAt;                   // where the slider is being dragged to - the player
                                               // seeks only on release
    private ContextMenuStrip? _menu;
    private CustomQualityBox? _custom;         // the custom-bitrate box
    /// <summary>
    /// The id ShowTip last handled, so repeated moves over the same control don't re-show its tip.
    /// </summary>
    private string? _tipFor;

    // --- the picture's own: the seek thumbnail, and Stats for Nerds ---

    /// <summary>The preview panel - above the seek bar, over the picture's lower edge.</summary>
    private readonly PreviewOverlay _preview;
    /// <summary>
    /// Whether the preview panel is up. DrawSeek leaves out its own time label while it is, and
    /// UpdatePreview redraws the bar when this changes.
    /// </summary>
    private bool _previewShown;

    /// <summary>Stats for Nerds - at the picture's top-left, below the title strip when it's up.</summary>
    private readonly StatsOverlay _statsPanel;
    /// <summary>
    /// Flipped by the stats pill through ToggleStats; UpdateStats reads it on every tick.
    /// </summary>
    private bool _statsOn;
    private int _statsTicks;    // the panel refreshes every fifth tick, 500ms

    /// <summary>The strip under the picture in a window.</summary>
    private readonly DockedBar _dock;
    /// <summary>
    /// The full-screen overlay's height, 114 multiplied by S, like every size in the drawing code.
    /// Place and UpdateSkip both rely on it.
    /// </summary>
    private int BarHeight => (int)Math.Round(114 * S);

    /// <summary>The skip button at the picture's bottom-right corner.</summary>
    private readonly SkipOverlay _skip;

    /// <summary>
    /// Builds the four side overlays against the player, adds the dock to the player's controls,
    /// and hooks the player's move, resize, visibility and dpi events before starting the timer.
    /// </summary>
    public PlayerControls(PlayerWindow player) : base(player)
    {
        _player = player;
        _top = new TitleOverlay(this, player);
        _statsPanel = new StatsOverlay(player);
        _preview = new PreviewOverlay(player);
        _skip = new SkipOverlay(this, player);
        // A child of the player, docked at its bottom.
        _dock = new DockedBar(this) { Dock = DockStyle.Bottom, Height = DockHeight };
        player.Controls.Add(_dock);
        _tick.Tick += (_, _) => OnTick();
        // Move and Resize only re-place the overlays over the picture; VisibleChanged runs a whole
        // tick at once instead of waiting up to 100 ms.
        player.Move += (_, _) => Place();
        player.Resize += (_, _) => Place();
        player.VisibleChanged += (_, _) => OnTick();
        // A move to a monitor at another zoom changes the form's dpi, so the bar gets its height back.
        player.DpiChanged += (_, _) => _dock.Height = DockHeight;
        _tick.Start();
    }

    /// <summary>
    /// For example, at 144 dpi this gives 82 × 144 / 96 = 123 pixels. It reads the form's DeviceDpi
    /// directly and does not use S.
    /// </summary>
    private int DockHeight => (int)Math.Round(82 * _player.DeviceDpi / 96f);   // logical 82

    /// <summary>The control that receives the bar's mouse: the overlay on full screen, the dock
    /// otherwise.</summary>
    private Control Surface => _player.Fullscreen ? this : (Control)_dock;

    /// <summary>
    /// Repaints whichever surface is active. The overlay renders now, but only if it is showing;
    /// the dock is invalidated and paints on its next paint message.
    /// </summary>
    private void Redraw()
    {
        if (_player.Fullscreen)
        {
            if (Shown) Render();
        }
        else _dock.Invalidate();
    }

    /// <summary>Called when full screen toggles: the dock shows in a window only.</summary>
    public void FullscreenChanged(bool fullscreen)
    {
        // Drops hover, press, tip and preview, because their coordinates belong to the surface
        // being left.
        _hover = _pressed = null; ShowTip(null); _preview.Conceal();
        _previewShown = false;
        _dock.Visible = !fullscreen;
        // Leaving full screen hides both overlays at once rather than on the next tick.
        if (!fullscreen) { Conceal(); _top.Conceal(); }
        _player.HidePointer(false);
        // Counts as movement, so a freshly entered full screen shows the overlay for three
        // seconds.
        Poke();
    }

    /// <summary>Counts as movement, so the overlay stays up.</summary>
    public void Poke() => _movedAt = DateTime.UtcNow;

    /// <summary>A preview sheet arrived: show it if the pointer is still on the seek bar.</summary>
    public void PreviewReady() => UpdatePreview();

    /// <summary>
    /// Shows the thumbnail only when the pointer is on or dragging the seek row, a time is under
    /// it, the duration is positive, the row has been painted and the player has a sheet for that
    /// time. Otherwise it hides the panel, redrawing the bar only if the panel had been up, so that
    /// the inline time label comes back.
    /// </summary>
    private void UpdatePreview()
    {
        var seek = _hover == "seek" || _pressed == "seek";
        if (!seek || _seekAt is not double t || _player.Duration <= 0 ||
            !_items.TryGetValue("seek", out var slot) ||
            !_player.TryGetPreview(t, out var sheet, out var tile) || sheet == null)
        {
            if (_previewShown) { _preview.Conceal(); _previewShown = false; Redraw(); }
            return;
        }
        var s = S;
        // For example, a 160 × 90 tile with S at 1 gives w 208 and h 208 × 90 / 160 = 117.
        var w = (int)Math.Round(208 * s);
        var h = (int)Math.Round((double)w * tile.Height / tile.Width);   // the tile's proportions
        var panelH = h + (int)Math.Round(30 * s);                        // image + the timestamp under it
        // The time's x on the seek row, in surface coordinates. For example, 30 s of a 120 s video
        // on a row starting at 18 and 800 wide gives 18 + 0.25 × 800 = 218.
        var x = slot.Left + (float)(Math.Clamp(t / _player.Duration, 0.0, 1.0) * slot.Width);
        var p = Surface.PointToScreen(new Point((int)x, (int)slot.Top));
        var v = _player.PictureBounds;
        // Centres the panel on that x and keeps it 4 pixels inside the picture. The Math.Max keeps
        // the upper bound at or above the lower one, so Clamp doesn't throw when the picture is
        // narrower than the panel.
        var left = Math.Clamp(p.X - w / 2, v.Left + 4, Math.Max(v.Left + 4, v.Right - w - 4));
        // Places the panel above the row, with a gap of 10 units on full screen or 6 in a window.
        var top = p.Y - panelH - (int)Math.Round((_player.Fullscreen ? 10 : 6) * s);
        _preview.MoveTo(new Rectangle(left, top, w, panelH));
        _preview.Render(sheet, tile, Clock(t), h);
        _preview.Reveal();
        // The bar redraws only on the first show, which drops DrawSeek's own time label.
        if (!_previewShown) { _previewShown = true; Redraw(); }
    }

    /// <summary>The skip button, as the player asks for it: above the bar on full screen, inset
    /// from the picture's corner in a window.</summary>
    private void UpdateSkip()
    {
        // Hides the button when the player is hidden or minimised, has no file, or offers no skip;
        // the pattern also captures the offer into skip.
        if (!_player.Visible || _player.WindowState == FormWindowState.Minimized || !_player.HasFile ||
            _player.SkipButton is not { } skip)
        { _skip.Conceal(); return; }
        var s = S;
        var v = _player.PictureBounds;
        // On full screen the button sits 4 units above the overlay bar's top edge. In a window it
        // sits 28 units up from the picture's bottom, because the dock lies below the picture.
        var y = _player.Fullscreen ? v.Bottom - BarHeight - (int)Math.Round(4 * s) : v.Bottom - (int)Math.Round(28 * s);
        // Present takes the button's bottom-right corner, here 32 units in from the picture's
        // right edge.
        _skip.Present(skip.Label, new Point(v.Right - (int)Math.Round(32 * s), y));
    }

    /// <summary>
    /// Resetting the counter makes the panel render on this call rather than after up to five
    /// ticks; the redraw updates the stats pill's lit state.
    /// </summary>
    public void ToggleStats()
    {
        _statsOn = !_statsOn;
        _statsTicks = 0;
        UpdateStats();
        Redraw();
    }

    private void UpdateStats()
    {
        if (!_statsOn || !_player.Visible || _player.WindowState == FormWindowState.Minimized || !_player.HasFile)
        { _statsPanel.Conceal(); return; }
        // While the panel is shown, it re-renders only on ticks where the counter is 0, 5, 10 and
        // so on. A hidden panel renders at once, and because of the short-circuit the counter only
        // advances while the panel is shown.
        if (_statsPanel.Shown && _statsTicks++ % 5 != 0) return;   // ~500ms, not 100
        var v = _player.PictureBounds;
        var s = _player.DeviceDpi / 96f;
        // The panel goes below the title strip when that is up, else 16 dpi-scaled pixels down
        // from the picture's top; this uses DeviceDpi rather than S.
        var top = _top.Shown ? v.Top + _top.BarHeight : v.Top + (int)(16 * s);
        _statsPanel.Render(_player.StatsLines, _player.Peers, new Point(v.Left + (int)(16 * s), top));
        _statsPanel.Reveal();
    }

    /// <summary>
    /// Lays the overlay along the picture's bottom edge and the title strip along its top, in
    /// screen coordinates from PictureBounds, with widths kept at least 1. It does nothing before
    /// the handle exists or while minimised, and re-renders only the overlays already shown,
    /// because Render draws at the current size.
    /// </summary>
    private void Place()
    {
        if (!_player.IsHandleCreated || _player.WindowState == FormWindowState.Minimized) return;
        var v = _player.PictureBounds;
        MoveTo(new Rectangle(v.Left, v.Bottom - BarHeight, Math.Max(1, v.Width), BarHeight));
        _top.MoveTo(new Rectangle(v.Left, v.Top, Math.Max(1, v.Width), _top.BarHeight));
        if (Shown) Render();
        if (_top.Shown) _top.Render();
    }

    /// <summary>
    /// Stats and skip update first, whatever the mode. With no file, or with a hidden or minimised
    /// player, everything hides. In a window the dock stays visible and is repainted every tick so
    /// the time and buffer move. Only on full screen does the pointer decide whether the overlay
    /// shows.
    /// </summary>
    private void OnTick()
    {
        // Nothing to do once disposed; the player's VisibleChanged hook can still call in.
        if (IsDisposed) return;
        UpdateStats();
        UpdateSkip();

        var inPlayer = _player.Visible && _player.WindowState != FormWindowState.Minimized && _player.HasFile;
        // No file, or a hidden or minimised player: all three overlays hide.
        if (!inPlayer) { Conceal(); _top.Conceal(); _preview.Conceal(); return; }

        if (!_player.Fullscreen)   // in a window the dock is the bar
        { Conceal(); _top.Conceal(); if (!_dock.Visible) _dock.Visible = true; _dock.Invalidate(); return; }

        var cursor = Cursor.Position;
        // The player's client area on screen; the pointer must be inside it before the window
        // under it is checked.
        var picture = _player.RectangleToScreen(_player.ClientRectangle);
        // The pointer is on us when the top-level window under it is the player, this bar or the
        // title strip.
        var onUs = false;
        if (picture.Contains(cursor))
        {
            // If another window covers the player at that point, its root matches none of ours, so
            // no movement counts.
            var hit = WindowFromPoint(cursor);
            if (hit != IntPtr.Zero)
            {
                var root = GetAncestor(hit, GaRoot);
                onUs = root == _player.Handle || root == Handle || root == _top.Handle;
            }
        }
        // Only a changed position counts, so a pointer held still over the picture lets the three
        // seconds run out.
        if (onUs && cursor != _lastCursor) _movedAt = DateTime.UtcNow;
        _lastCursor = cursor;

        // Held up while a button is pressed, a menu or the custom box is open, or the pointer
        // rests on the bar or the title strip.
        var held = _pressed != null || _menu is { Visible: true } || _custom?.Visible == true
                   || (onUs && (Bounds.Contains(cursor) || (_top.Shown && _top.Bounds.Contains(cursor))));

        // The overlay stays up while held, while paused, while the player has a status to show, or
        // within three seconds of the last move. For example, if the pointer stops at 10.0 s,
        // ticks up to 12.9 keep it and the first tick at or after 13.0 hides it.
        if (held || _player.Paused || _player.Status != null
            || DateTime.UtcNow - _movedAt < TimeSpan.FromSeconds(3))
        {
            _player.HidePointer(false);
            // On the first show, Place sizes the overlay before Render, since Render draws at the
            // current Width and Height.
            if (!Shown) { Place(); Render(); Reveal(); }
            else Render();

            if (_player.Fullscreen)
            {
                // The strip also needs a Render before its first Reveal.
                if (!_top.Shown) { _top.Render(); _top.Reveal(); }
                else _top.Render();
            }
            else _top.Conceal();
        }
        else
        {
            // Hover and tip are cleared only when the overlay was up, so no stale tip comes back
            // with it.
            if (Shown) { _hover = null; ShowTip(null); }
            Conceal();

            _top.Conceal();
            _preview.Conceal(); _previewShown = false;
            _player.HidePointer(onUs);   // the pointer hides with the controls while it's over the picture
        }
    }

    /// <summary>
    /// Disposes the timer first, then the tip, any open menu or custom box, and the four side
    /// overlays.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tick.Dispose(); _tip.Dispose();
            _menu?.Dispose(); _custom?.Dispose(); _top.Dispose(); _statsPanel.Dispose();
            _preview.Dispose(); _skip.Dispose();
        }
        base.Dispose(disposing);
    }

    // --- painting ---

    private void Render()
    {
        // Without a handle, or with a size under 2 pixels either way, there is nothing to draw;
        // Place gives the overlay its size.
        if (!IsHandleCreated || Width < 2 || Height < 2) return;
        // An alpha format, so the fade's transparency is carried in the bitmap handed to Present.
        using var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) DrawBar(g, Width, Height, overlay: true);
        Present(bmp);
    }

    /// <summary>Drawn by the dock's own OnPaint.</summary>
    private void PaintDocked(Graphics g, int w, int h) => DrawBar(g, w, h, overlay: false);

    /// <param name="overlay">The overlay fades a gradient over the picture; the dock clears to
    /// <see cref="DockedBar.Back"/> and draws a thin top edge.</param>
    private void DrawBar(Graphics g, int w, int h, bool overlay)
    {
        var s = S;
        Prepare(g);

        // The fade runs from transparent at the top to black at alpha 204 at the bottom, so the
        // picture shows through the upper part of the bar.
        if (overlay)
            using (var fade = new LinearGradientBrush(new Rectangle(0, 0, w, h + 1),
                       Color.FromArgb(0, 0, 0, 0), Color.FromArgb(204, 0, 0, 0),
                       LinearGradientMode.Vertical))
                g.FillRectangle(fade, 0, 0, w, h);
        else
        {
            g.Clear(DockedBar.Back);
            // The bar's top edge, so it reads as separate from the picture above.
            using var edge = new Pen(Color.FromArgb(18, 255, 255, 255));
            g.DrawLine(edge, 0, 0, w, 0);
        }
        // Cleared before the helpers draw, so the hit map holds only what this paint placed.
        _items.Clear();

        // The seek row and the button row share the 18-unit side margins.
        var x0 = 18 * s;
        var x1 = w - 18 * s;
        // The seek is the top row, the buttons the row under it.
        var rowTop = overlay ? 40 * s : 10 * s;
        DrawSeek(g, s, x0, x1, rowTop, w, overlay);
        // The button row's centre line sits 43 units below the seek row's top.
        DrawRow(g, s, x0, x1, rowTop + 43 * s);
    }

    private void DrawSeek(Graphics g, float s, float x0, float x1, float top, int w, bool overlay)
    {
        // The row thickens and shows its thumb while hovered or dragged.
        var seek = _hover == "seek" || _pressed == "seek";
        var playhead = _pressed == "seek" ? _seekAt ?? _player.Time : _player.Time;  // dragging shows where
                                                                            // it will go, not where it was
        var thick = (seek ? 6 : 4) * s;
        var cy = top + (seek ? 6 : 7) * s;

        // The hit area is 18 units tall from the row's top, taller than the drawn track.
        _items["seek"] = new RectangleF(x0, top, x1 - x0, 18 * s);
        // Maps a time to an x on the row, clamped to the row's ends; with no duration every time
        // maps to x0. For example, 45 s of 90 s on a row from 18 to 418 gives 18 + 0.5 × 400 =
        // 218.
        float X(double t) =>
            _player.Duration > 0
                ? x0 + (float)(Math.Clamp(t / _player.Duration, 0, 1) * (x1 - x0))
                : x0;

        using (var track = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
            Bar(g, track, x0, x1, cy, thick);
        if (_player.Duration > 0)
        {
            // The buffered span runs from the playing time, not from the drag position, to
            // CacheAhead beyond it.
            using (var buffer = new SolidBrush(Color.FromArgb(115, 255, 255, 255)))
                Bar(g, buffer, X(_player.Time), X(_player.Time + _player.CacheAhead), cy, thick);
            using (var fill = new SolidBrush(Accent))
                Bar(g, fill, x0, X(playhead), cy, thick);
            if (seek)
            {
                var d = 6 * s;
                using var thumb = new SolidBrush(Color.White);
                g.FillEllipse(thumb, X(playhead) - d, cy + thick / 2 - d, d * 2, d * 2);
            }

            // The time under the pointer, in a dark rounded box, when there's no preview to carry it
            if (_seekAt is double at && seek && !_previewShown)
            {
                using var f = UiFont(12 * s);
                var label = Clock(at);
                // The box is the text width plus 5 units each side, kept 2 units inside the
                // surface's width.
                var labelW = g.MeasureString(label, f).Width + 10 * s;
                var cx = X(at);
                var left = Math.Clamp(cx - labelW / 2, 2 * s, w - labelW - 2 * s);
                // The label goes above the row on the overlay, whose row starts 40 units down, and
                // below it in the dock, whose row starts only 10 units down.
                var rect = new RectangleF(left, overlay ? top - 26 * s : top + 19 * s, labelW, f.Height + 4 * s);
                using var back = new SolidBrush(Color.FromArgb(217, 0, 0, 0));
                Round(g, back, rect, 5 * s);
                using var ink = new SolidBrush(Color.White);
                g.DrawString(label, f, ink, rect.X + 5 * s, rect.Y + 2 * s);
            }
        }
    }

    /// <summary>
    /// Draws a rounded bar between two x positions, with ends of radius half its thickness; spans
    /// under half a pixel, including reversed ones, draw nothing.
    /// </summary>
    private static void Bar(Graphics g, Brush brush, float from, float to, float y, float thick)
    {
        if (to - from < .5f) return;
        Round(g, brush, new RectangleF(from, y, to - from, thick), thick / 2);
    }

    /// <summary>
    /// Lays out the button row. Play, back, forward and the clock go on the left, left to right.
    /// Full screen, next, the volume slider and the invite button go on the right, right to left,
    /// and the pills continue leftward from there. The title, HDR badge and banner then share
    /// whatever is left between. Each Button and Pill call records its hit area in _items.
    /// </summary>
    private void DrawRow(Graphics g, float s, float x0, float x1, float cy)
    {
        var dim = 38 * s;   // a button's size
        var gap = 6 * s;
        var x = x0;
        // Shows the play glyph when paused or ended and pause otherwise; ShowTip changes the tip
        // text to match.
        Button(g, "play", _player.Paused || _player.Ended ? "▶" : "⏸", x, cy, dim);
        x += dim + gap;
        Button(g, "back", "↺", x, cy, dim);
        x += dim + gap;
        Button(g, "forward", "↻", x, cy, dim);
        // An extra 6 units of space before the clock.
        x += dim + gap + 6 * s;

        using var clockFont = UiFont(13 * s);
        var txt = Clock(_player.Time) + " / " + Clock(_player.Duration);
        var size = g.MeasureString(txt, clockFont);
        using (var ink = new SolidBrush(Color.White))
            g.DrawString(txt, clockFont, ink, x, cy - size.Height / 2);
        // x is now the left edge of the free middle, the bound that every later item on the left
        // checks against.
        x += size.Width + gap;

        // The right side reads inward: full screen, next, then the volume.
        float right = x1 - dim;
        Button(g, "fullscreen", "⛶", right, cy, dim);
        right -= dim + gap;
        if (_player.HasNext)
        {
            Button(g, "next", "⏭", right, cy, dim);
            right -= dim + gap;
        }

        var volW = 90 * s;
        // The slider is right-aligned in the next button slot: it ends at that slot's right edge,
        // right + dim, and extends 90 units left.
        var volLeft = right + dim - volW;
        // The hit area is 4 units wider on each side and 22 units tall; VolumeAt takes the inset
        // back off.
        _items["volume"] = new RectangleF(volLeft - 4 * s, cy - 11 * s, volW + 8 * s, 22 * s);
        // Volume is on a 0 to 100 scale, and muted draws as 0. For example, 65 gives a fill 0.65 ×
        // 90 = 58.5 units long.
        var level = _player.Muted ? 0 : Math.Clamp(_player.Volume / 100, 0, 1);
        using (var track = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
            Bar(g, track, volLeft, volLeft + volW, cy - 2 * s, 4 * s);
        using (var fill = new SolidBrush(Accent))
            Bar(g, fill, volLeft, volLeft + (float)(level * volW), cy - 2 * s, 4 * s);
        using (var fill = new SolidBrush(Accent))
        {
            var knob = (float)(volLeft + level * volW);
            // The knob grows from 6 to 7 units while hovered or dragged.
            var d = ((_hover == "volume" || _pressed == "volume") ? 7 : 6) * s;
            g.FillEllipse(fill, knob - d, cy - d, d * 2, d * 2);
        }
        // right now holds the left edge of the button slot to the slider's left.
        right = volLeft - gap - dim;
        if (!_player.InRoom)
        {
            // Shown only outside a room, and drawn with icon set rather than as text.
            Button(g, "with", "\uE716", right, cy, dim, icon: true);
            right -= dim + gap;
        }

        // Turns the slot position back into a right edge, because each pill takes a right edge and
        // returns its left one.
        right += dim;

        // --- the pills, reading inward from the volume; the title and the HDR badge on the left ---
        using var f = UiFont(12.5f * s);
        using var labelFont = UiFont(14 * s, FontStyle.Bold);
        using var metaFont = UiFont(12 * s, FontStyle.Bold);

        var media = _player.MediaText;
        var hdr = _player.Hdr;
        // Each width is the measured text plus its padding; items that are absent measure 0.
        var mediaW = media.Length > 0 ? g.MeasureString(media, labelFont).Width + 8 * s : 0;
        var hdrW = hdr is { } shownHdr ? g.MeasureString(shownHdr.Text, metaFont).Width + 18 * s : 0;
        var statsW = g.MeasureString("Stats for Nerds", f).Width + 2 * s;
        var decodeW = g.MeasureString("Audio Decode Options", f).Width + 2 * s;
        // The subtitle pill shows when there are tracks or online search. A SubTrack that matches
        // no track reads as Subtitles off.
        string? subsLabel = _player.SubTracks.Count > 0 || _player.SubsOnline
            ? _player.SubTracks.FirstOrDefault(t => t.Sid == _player.SubTrack)?.Label ?? "Subtitles off" : null;
        var subsW = subsLabel == null ? 0 : Math.Min(g.MeasureString(subsLabel, f).Width + 2 * s, 200 * s);
        // The selected track's label, else the first track's.
        var audioLabel = _player.AudioTracks.Count > 0
            ? _player.AudioTracks.FirstOrDefault(t => t.Id == _player.AudioTrack).Label ?? _player.AudioTracks[0].Label
            : null;
        var audioW = audioLabel == null ? 0 : Math.Min(g.MeasureString(audioLabel, f).Width + 2 * s, 226 * s);
        // The quality pill shows only when the player has quality options; with no current choice
        // it reads Original.
        var qualityLabel = _player.Quality == null ? null : (_player.CurrentQuality?.Label ?? "Original");
        var qualityW = qualityLabel == null ? 0 : g.MeasureString(qualityLabel, f).Width + 2 * s;
        // The suggestion pill appears, lit, only while the player has a suggestion.
        var suggestLabel = _player.Suggestion is { } good
            ? "Watch at " + good.Label + " instead" : null;
        var suggestW = suggestLabel == null ? 0 : g.MeasureString(suggestLabel, f).Width + 2 * s;
        // The total width all the pills need, each being its text plus padding plus a gap. It is a
        // local function because it is re-evaluated after each shrink below.
        float Pills() => statsW + 24 * s + gap + decodeW + 34 * s + gap
            + (subsLabel == null ? 0 : subsW + 34 * s + gap)
            + (audioLabel == null ? 0 : audioW + 34 * s + gap)
            + (qualityLabel == null ? 0 : qualityW + 34 * s + gap)
            + (suggestLabel == null ? 0 : suggestW + 24 * s + gap);
        // The space between the clock and the right-side controls, less the title and the HDR
        // badge.
        var room = right - x - gap - mediaW - hdrW;
        var minAudio = 80 * s;
        // When room is short, the audio label shrinks first and then the subtitle label, neither
        // below 80 units; any width still missing is taken from the title's room. For example,
        // with S at 1, being 60 over with audio at 200 cuts audio to 140 and leaves subtitles
        // alone.
        if (Pills() > room && audioW > minAudio) audioW = Math.Max(minAudio, audioW - (Pills() - room));
        if (Pills() > room && subsW > minAudio) subsW = Math.Max(minAudio, subsW - (Pills() - room));

        // Pills are placed right to left in this order, stats nearest the volume, and each pill's
        // returned left edge becomes the next one's right edge.
        right = Pill(g, "stats", "Stats for Nerds", f, right - gap, cy, statsW, arrow: false, on: _statsOn);
        if (qualityLabel != null) right = Pill(g, "quality", qualityLabel, f, right - gap, cy, qualityW, arrow: true, on: false);
        if (subsLabel != null) right = Pill(g, "subtitles", subsLabel, f, right - gap, cy, subsW, arrow: true, on: false);
        right = Pill(g, "decode", "Audio Decode Options", f, right - gap, cy, decodeW, arrow: true, on: false);
        if (audioLabel != null) right = Pill(g, "audio", audioLabel, f, right - gap, cy, audioW, arrow: true, on: false);
        if (suggestLabel != null)
            right = Pill(g, "suggest", suggestLabel, f, right - gap, cy, suggestW, arrow: false, on: true);
        else _items.Remove("suggest");   // no hit area behind a pill that isn't drawn
        if (qualityLabel == null) _items.Remove("quality");

        // The room left for the title after the pills.
        var mediaRoom = right - gap - x;

        // The title is drawn only when more than 20 units are left, trimmed with an ellipsis to
        // fit.
        if (media.Length > 0 && mediaRoom > 20 * s)
            using (var mediaInk = new SolidBrush(Color.White))
            using (var mf = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center })
            {
                var w = Math.Min(g.MeasureString(media, labelFont).Width + 2 * s, mediaRoom);
                g.DrawString(media, labelFont, mediaInk, new RectangleF(x, cy - 12 * s, w, 24 * s), mf);
                x += w + 8 * s;
                mediaRoom = right - gap - x;
            }

        // The badge needs more than 40 units and takes what is left as its maximum width.
        if (hdr is { } badge && mediaRoom > 40 * s)
            x += Badge(g, badge.Text, badge.Lit, metaFont, x, cy, mediaRoom) + 10 * s;

        // What's left: the status, or the room's name in a window.
        var bannerRoom = right - gap - x;
        // A status wins. Otherwise the room name shows, but only in a window, because on full
        // screen the title strip shows the room.
        var banner = _player.Status ?? (_player.Fullscreen ? null : _player.Room);
        if (banner == null || bannerRoom < 40 * s) return;

        using var roomFont = UiFont(12.5f * s);
        using var roomInk = new SolidBrush(Color.FromArgb(217, 255, 255, 255));
        using var fmtRoom = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        g.DrawString(banner, roomFont, roomInk, new RectangleF(x, cy - 10 * s, bannerRoom, 20 * s), fmtRoom);
    }

    /// <returns>The pill's left edge, for the next pill to its left.</returns>
    private float Pill(Graphics g, string id, string label, Font font, float right, float cy,
        float textW, bool arrow, bool on)
    {
        var s = S;

        // Padding is 12 units left of the text plus 12 on the right, or 22 with the arrow: the
        // same 24 or 34 that Pills adds.
        var w = textW + (arrow ? 34 : 24) * s;
        // The pill is 30 units tall and centred on the row.
        var r = new RectangleF(right - w, cy - 15 * s, w, 30 * s);
        _items[id] = r;
        // A lit pill fills with the accent and others with a faint white; both get brighter on
        // hover.
        using (var fill = new SolidBrush(on
            ? Color.FromArgb(_hover == id ? 235 : 210, Accent)
            : Color.FromArgb(_hover == id ? 46 : 26, 255, 255, 255)))
            Round(g, fill, r, 8 * s);
        using (var line = new Pen(on ? Color.FromArgb(255, Accent) : Color.FromArgb(51, 255, 255, 255)))
            RoundLine(g, line, r, 8 * s);
        using var ink = new SolidBrush(Color.White);
        using var tf = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        // The text gets exactly textW, so a shrunken audio or subtitle width ends in an ellipsis.
        g.DrawString(label, font, ink, new RectangleF(r.X + 12 * s, r.Y, textW, r.Height), tf);
        if (arrow)
        {
            // A small chevron, 8 units wide, centred 15 units in from the right edge.
            var ax = r.Right - 15 * s;
            using var arr = new Pen(Color.FromArgb(179, 255, 255, 255), 1.6f * s);
            g.DrawLines(arr, new[] { new PointF(ax - 4 * s, cy - 2 * s),
                                     new PointF(ax, cy + 2 * s),
                                     new PointF(ax + 4 * s, cy - 2 * s) });
        }

        return r.Left;
    }

    /// <summary>
    /// The HDR / Dolby Vision badge after the title: violet for Dolby Vision, amber for HDR when
    /// lit, an outlined grey otherwise.
    /// </summary>
    /// <returns>The badge's width.</returns>
    private float Badge(Graphics g, string text, bool lit, Font font, float x, float cy, float room)
    {
        var s = S;
        var color = !lit ? Color.FromArgb(200, 255, 255, 255)
            : text.StartsWith("Dolby Vision", StringComparison.Ordinal) ? Color.FromArgb(185, 163, 255)
            : Color.FromArgb(255, 215, 106);
        // Text plus 18 units of padding, capped at the room given; the text is centred and trimmed
        // within that.
        var w = Math.Min(g.MeasureString(text, font).Width + 18 * s, room);
        var rect = new RectangleF(x, cy - 12 * s, w, 24 * s);
        using (var fill = new SolidBrush(lit ? Color.FromArgb(38, color) : Color.FromArgb(20, 255, 255, 255)))
            Round(g, fill, rect, 6 * s);
        using (var line = new Pen(lit ? Color.FromArgb(200, color) : Color.FromArgb(70, 255, 255, 255), 1.2f * s))
            RoundLine(g, line, rect, 6 * s);
        using var ink = new SolidBrush(color);
        using var tf = new StringFormat(StringFormatFlags.NoWrap)
            { Trimming = StringTrimming.EllipsisCharacter, Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, font, ink, rect, tf);
        return w;
    }

    /// <summary>
    /// Records the button's square hit area, centred on the row, then draws it in its hover and
    /// pressed state.
    /// </summary>
    private void Button(Graphics g, string id, string glyph, float x, float cy, float size, bool icon = false)
    {
        var r = new RectangleF(x, cy - size / 2, size, size);
        _items[id] = r;
        DrawButton(g, r, glyph, icon, _hover == id, _pressed == id);
    }


    // --- events ---

    /// <summary>The id of the control under a point - from the map last painted, so it can't
    /// disagree with what's on screen.</summary>
    private string? ItemAt(Point pt)
    {
        // The seek area ends 18 units below the row top, and the button row's tallest items start
        // 24 units below it, so the seek area and the row never overlap.
        foreach (var (id, r) in _items)
            if (r.Contains(pt)) return id;
        return null;
    }

    /// <summary>The seek slider's travel - its own item rect.</summary>
    private double SeekTimeAt(int x)
    {
        var r = _items.TryGetValue("seek", out var v) ? v : RectangleF.Empty;
        // The time is clamped to the row's ends, and with no seek row yet it is 0. For example, x
        // 318 on a row from 18 that is 400 wide, in a 120 s video, gives 0.75 × 120 = 90.
        return r.Width <= 0 ? 0 : Math.Clamp((x - r.Left) / r.Width, 0, 1) * _player.Duration;
    }

    /// <summary>The volume slider's travel - its own item rect, less the inset it was drawn with.</summary>
    private double VolumeAt(int x)
    {
        var r = _items.TryGetValue("volume", out var v) ? v : RectangleF.Empty;
        // Undoes DrawRow's 4-unit inset. For example, with S at 1, a hit area from 496 to 594
        // gives a track from 500 to 590, so x 545 maps to 50.
        var from = r.Left + 4 * S; var to = r.Right - 4 * S;
        return to > from ? Math.Clamp((x - from) / (to - from), 0, 1) * 100 : 0;
    }


    /// <summary>
    /// Any move keeps the overlay up. While a slider is held, the pointer only drives that slider:
    /// a seek drag updates _seekAt and the preview without seeking, and a volume drag sets the
    /// volume live. Otherwise the move updates hover and the hover time.
    /// </summary>
    private void MouseMoved(MouseEventArgs e)
    {
        _movedAt = DateTime.UtcNow;
        if (_pressed == "seek") { _seekAt = SeekTimeAt(e.X); UpdatePreview(); Redraw(); return; }
        if (_pressed == "volume") { _player.UserVolume(VolumeAt(e.X)); Redraw(); return; }

        var id = ItemAt(e.Location);
        // A hover time is kept only over the seek row of a video with a known length.
        _seekAt = id == "seek" && _player.Duration > 0 ? SeekTimeAt(e.X) : null;
        if (id != _hover) { _hover = id; ShowTip(id); }
        UpdatePreview(); Redraw();
    }

    private void MouseLeft()
    {
        if (_pressed != null) return;   // capture keeps the events
        _hover = null; _seekAt = null;
        ShowTip(null);
        UpdatePreview();
        Redraw();
    }

    /// <summary>
    /// Only the left button presses. The pressed id is whatever the last paint put under the
    /// pointer, or null on empty space.
    /// </summary>
    private void MousePressed(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _pressed = ItemAt(e.Location);
        // Capture while a control is held, so a drag keeps its events outside the bar.
        Surface.Capture = _pressed != null;
        // A seek press records the time but doesn't seek until release; a volume press acts at
        // once.
        if (_pressed == "seek") _seekAt = SeekTimeAt(e.X);
        else if (_pressed == "volume") _player.UserVolume(VolumeAt(e.X));
        ShowTip(null);
        UpdatePreview();
        Redraw();
    }

    /// <summary>
    /// Buttons act only on a release over the same control, so sliding off cancels. A seek applies
    /// wherever the release lands, and volume has already been applied.
    /// </summary>
    private void MouseReleased(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _pressed == null) return;
        var id = _pressed; _pressed = null;
        Surface.Capture = false;
        var over = ItemAt(e.Location);

        if (id == "seek" && _seekAt is double t) _player.UserSeek(t);
        else if (id != "volume" && id == over) Act(id);
        // The hover time comes back if the release is still over the row.
        _seekAt = over == "seek" ? SeekTimeAt(e.X) : null;
        UpdatePreview();
        Redraw();
    }

    /// <summary>
    /// Steps of 5 per wheel event whatever the size of Delta, kept within 0 to 100, and only over
    /// the volume slider.
    /// </summary>
    private void MouseWheeled(MouseEventArgs e)
    {
        if (ItemAt(e.Location) == "volume")
            _player.UserVolume(Math.Clamp(_player.Volume + Math.Sign(e.Delta) * 5, 0, 100));
    }


    // The handlers, whichever surface the events come in on.
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); MouseMoved(e); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); MouseLeft(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); MousePressed(e); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); MouseReleased(e); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); MouseWheeled(e); }

    /// <summary>
    /// Runs a control's action after a completed click.
    /// </summary>
    private void Act(string id)
    {
        var p = _player;
        switch (id)
        {
            case "play": p.UserTogglePause(); break;
            // Back 10 seconds, not before 0.
            case "back": p.UserSeek(Math.Max(0, p.Time - 10)); break;
            // Forward 10 seconds, stopping 1 second short of the end when the length is known. For
            // example, at 115 of 120 it seeks to 119.
            case "forward": p.UserSeek(p.Duration > 0 ? Math.Min(p.Duration - 1, p.Time + 10) : p.Time + 10); break;
            case "fullscreen": p.UserToggleFullscreen(); break;
            case "next": p.UserNext(); break;
            case "with": p.UserInvite(); break;
            // Each menu is anchored to its pill's rectangle from the last paint.
            case "audio": ShowMenu(AudioMenu(), _items["audio"]); break;
            case "subtitles": ShowMenu(SubtitlesMenu(), _items["subtitles"]); break;
            case "decode": ShowMenu(DecodeMenu(), _items["decode"]); break;
            case "stats": ToggleStats(); break;
            case "quality": ShowMenu(QualityMenu(), _items["quality"]); break;
            case "suggest":
                // Re-reads the suggestion, so a click after it has gone does nothing.
                if (p.Suggestion is { } suggestion) p.UserQuality(suggestion.Id);
                break;
        }
    }

    /// <summary>
    /// Hides any tip on both surfaces, then shows the one for id 30 units above its control for
    /// three seconds. Ids with no tip text or no painted area show nothing.
    /// </summary>
    private void ShowTip(string? id)
    {
        if (id == _tipFor) return;
        _tipFor = id;
        _tip.Hide(this);
        _tip.Hide(_dock);
        if (id == null || !Tips.TryGetValue(id, out var text) || !_items.TryGetValue(id, out var r)) return;
        // The play button's tip follows the state and reads Pause while playing.
        if (id == "play" && !_player.Paused) text = "Pause (Space)";
        _tip.Show(text, Surface, (int)r.Left, (int)(r.Top - 30 * S), 3000);
    }

    // --- menus ---

    /// <summary>Opens a menu above the pill it belongs to, right-aligned with it.</summary>
    private void ShowMenu(ContextMenuStrip menu, RectangleF under)
    {
        var at = Surface.PointToScreen(new Point((int)under.Left, (int)under.Top));
        menu.CreateControl();
        var size = menu.GetPreferredSize(Size.Empty);
        // The menu's right edge lines up with the pill's when the menu is wider; a narrower menu
        // starts at the pill's left edge. It sits 4 pixels above the pill.
        OpenMenu(menu, new Point(at.X - Math.Max(0, size.Width - (int)under.Width), at.Y - size.Height - 4));
    }

    private void OpenMenu(ContextMenuStrip menu, Point at)
    {
        // Only one menu at a time: the previous one is disposed when the next opens.
        _menu?.Dispose();
        _menu = menu;
        menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
        var text = AppTheme.ToColor(AppTheme.Colors.Text);
        foreach (ToolStripItem item in menu.Items)
            item.ForeColor = item.Enabled ? text : AppTheme.ToColor(AppTheme.Colors.TextDim);
        menu.Show(at);
    }

    private ContextMenuStrip AudioMenu()
    {
        var p = _player;
        var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        if (p.AudioTracks.Count > 0)
        {
            menu.Items.Add(Heading("Sound track"));
            foreach (var (aid, label) in p.AudioTracks)
                menu.Items.Add(Item(label, p.AudioTrack == aid, () => p.UserAudio(aid)));
        }
        return menu;
    }

    private ContextMenuStrip SubtitlesMenu()
    {
        var p = _player;
        var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        menu.Items.Add(Heading("Subtitles"));
        // Off is checked when no subtitle track is selected.
        menu.Items.Add(Item("Off", p.SubTrack == null, () => p.UserSubtitles(null)));
        foreach (var t in p.SubTracks)
            menu.Items.Add(Item(t.Label, p.SubTrack == t.Sid, () => p.UserSubtitles(t.Sid)));
        if (p.SubsOnline)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Find online…", false, p.UserFindSubtitles));
        }
        return menu;
    }

    private ContextMenuStrip DecodeMenu()
    {
        var p = _player;
        var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        menu.Items.Add(Heading("Audio decode options"));
        // Checked for anything but receiver, so a Sound not yet set reads as this PC.
        menu.Items.Add(Item("This PC - decoded, up to 7.1", p.Sound != "receiver", () => p.UserSetting("sound", "pc"),
            "Decoded here, to as many channels as your speakers have. With headphones, Windows Sonic or Dolby Atmos for Headphones can make 7.1 from it."));
        menu.Items.Add(Item("Receiver - Atmos, TrueHD, DTS-HD as they are", p.Sound == "receiver", () => p.UserSetting("sound", "receiver"),
            "The sound goes out as it is, over HDMI or optical - your receiver or soundbar decodes it. Other programs can't play sound on that output while it plays."));
        return menu;
    }

    /// <summary>Sizes first, then the qualities of the current size, then a custom bitrate.</summary>
    private ContextMenuStrip QualityMenu()
    {
        var p = _player;
        var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        // With no quality options the menu comes back empty.
        if (p.Quality is not { } quality) return menu;
        // With no current choice, the original option counts as current.
        var current = p.CurrentQuality ?? quality.Options.FirstOrDefault(o => o.Original);

        menu.Items.Add(Heading("Size"));
        foreach (var size in quality.Options.Select(o => o.Size).Distinct())
        {
            var ofSize = quality.Options.Where(o => o.Size == size).ToList();
            // The same quality at the other size, else the middle one
            var pick = ofSize.FirstOrDefault(o => o.Tier == current?.Tier)
                       ?? ofSize.FirstOrDefault(o => o.Tier == "Medium") ?? ofSize[0];
            menu.Items.Add(Item(size, current?.Size == size, () => p.UserQuality(pick.Id),
                pick.Original ? "The file as it is, nothing made smaller" : "Made on the server's graphics card as you watch"));
        }

        // Tiers are the options of the current size that are neither original nor custom.
        var tiers = quality.Options.Where(o => !o.Original && !o.Custom && o.Size == current?.Size).ToList();

        // Joins the parts that are present with middle dots: the name, then either the video rate
        // or an overall Mbps, then the audio rate and the codec. For example, an overall 12.4
        // shows as 12 Mbps and 4.26 as 4.3 Mbps.
        string Line(string name, PlayerWindow.QualityOption o) => string.Join(" · ", new[]
        {
            name,
            o.VideoKbps is int video ? "video " + PlayerWindow.Mbps(video * 1000.0)
                : o.Mbps is double mbps ? mbps.ToString(mbps >= 10 ? "0" : "0.0", CultureInfo.InvariantCulture) + " Mbps"
                : null,
            o.AudioKbps is int audio ? "audio " + PlayerWindow.Kbps(audio * 1000.0) : null,
            o.Codec,
        }.Where(t => t != null));

        if (tiers.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Heading("Quality"));
            foreach (var o in tiers)
                menu.Items.Add(Item(Line(o.Tier ?? o.Size, o), o.Id == current?.Id, () => p.UserQuality(o.Id)));
            if (quality.Custom != null)
                menu.Items.Add(Item(current is { Custom: true } ? Line("Custom", current) : "Custom…",
                    current?.Custom ?? false,
                    () => BeginInvoke(new Action(() => OpenCustom(current!.Size))),
                    "A bitrate of your own"));
        }
        else if (quality.Custom != null && quality.Options.Any(o => !o.Original && !o.Custom))
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Custom bitrate…", false,
                () => BeginInvoke(new Action(() => OpenCustom(null))),
                "A size and a bitrate of your own"));
        }

        // A problem text shows as a disabled line at the bottom of the menu.
        if (quality.Problem is { } problem)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(problem) { Enabled = false });
        }
        return menu;
    }

    /// <summary>The custom-bitrate box, above the quality pill.</summary>
    private void OpenCustom(string? size)
    {
        var p = _player;
        // The box needs a custom range and a painted quality pill to anchor to.
        if (p.Quality is not { } quality || quality.Custom is not { } range ||
            !_items.TryGetValue("quality", out var pill)) return;
        var current = p.CurrentQuality;
        // One choice per size among the options that can be made smaller, each with its codec and
        // a starting bitrate in kbps.
        var sizes = quality.Options
            .Where(o => !o.Original && !o.Custom)
            .GroupBy(o => o.Size)
            .Select(group =>
            {
                // The current bitrate for the current size, else the size's first
                var mbps = current is { Original: false, Mbps: double mine } && current.Size == group.Key
                    ? mine
                    : group.First().Mbps ?? range.MaxKbps / 1000.0;
                // For example, 8.5 Mbps gives 8500 kbps. A size with no Mbps starts at the range's
                // maximum.
                return new CustomQualityBox.SizeChoice(group.Key, group.First().Codec, (int)Math.Round(mbps * 1000));
            })
            .ToList();
        if (sizes.Count == 0) return;

        // Any earlier box closes first.
        _custom?.Close();
        var box = new CustomQualityBox(sizes, size ?? sizes[0].Size, range.MinKbps, range.MaxKbps, S, id => p.UserQuality(id));
        _custom = box;
        var at = Surface.PointToScreen(new Point((int)pill.Right, (int)pill.Top));
        // On full screen the whole screen is usable; in a window only the working area, which
        // leaves out the taskbar.
        var area = p.Fullscreen ? Screen.FromControl(_player).Bounds : Screen.FromControl(_player).WorkingArea;
        // The box is right-aligned with the pill and sits 6 pixels above it, kept within that
        // area.
        box.Location = new Point(
            Math.Clamp(at.X - box.Width, area.Left, Math.Max(area.Left, area.Right - box.Width)),
            Math.Clamp(at.Y - box.Height - 6, area.Top, Math.Max(area.Top, area.Bottom - box.Height)));
        // Clears _custom only if it still refers to this box, so a later box isn't forgotten when
        // an earlier one closes.
        box.FormClosed += (_, _) => { if (_custom == box) _custom = null; };
        // Matches the player's TopMost, so a topmost player doesn't cover the box.
        box.TopMost = _player.TopMost;
        box.Show(_player);
        box.Activate();
    }

    private static ToolStripLabel Heading(string text) => new(text)
    {
        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
        Padding = new Padding(4, 4, 0, 0),
    };

    /// <summary>
    /// A checkable menu item that runs act on click, with an optional tooltip.
    /// </summary>
    private static ToolStripMenuItem Item(string text, bool check, Action act, string? tip = null)
    {
        var item = new ToolStripMenuItem(text) { Checked = check, ToolTipText = tip };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>The hover tips, by control id.</summary>
    private static readonly Dictionary<string, string> Tips = new()
    {
        ["play"] = "Play (Space)", ["back"] = "Back 10 seconds (←)", ["forward"] = "Forward 10 seconds (→)",
        ["fullscreen"] = "Full screen (F)", ["next"] = "Next episode",
        ["with"] = "Watch with a contact", ["audio"] = "Sound track", ["subtitles"] = "Subtitles",
        ["decode"] = "Decoded on this PC, or sent to your receiver as it is (Stats for Nerds says what it's doing)",
        ["stats"] = "The bitrates, the download, what's buffered, the sound and the picture - yours and, watching together, the others'",
        ["quality"] = "The original, or a smaller copy made on the server as you watch - a size, then how good",
        ["suggest"] = "It keeps stopping to load: a smaller copy that your connection keeps up with",
    };

    /// <summary>The strip under the picture in a window. <see cref="PlayerControls"/> owns it and
    /// paints into it from its own <see cref="DrawBar"/>.</summary>
    private sealed class DockedBar : Control
    {
        /// <summary>
        /// The docked bar's clear colour, also used as the control's BackColor.
        /// </summary>
        public static readonly Color Back = Color.FromArgb(16, 16, 20);
        private readonly PlayerControls _bar;
        public DockedBar(PlayerControls bar)
        {
            _bar = bar;
            // Custom painting, double-buffered and redrawn on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Neither selectable nor a tab stop, so it can't take keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Back;
        }

        /// <summary>
        /// Paints through the owner, so both surfaces share one drawing path.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) => _bar.PaintDocked(e.Graphics, Width, Height);

        /// <summary>
        /// Forwards every mouse event to the same handlers the overlay uses.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); _bar.MouseMoved(e); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _bar.MouseLeft(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _bar.MousePressed(e); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _bar.MouseReleased(e); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); _bar.MouseWheeled(e); }
    }

    /// <summary>The menus' colours, from the app's theme.</summary>
    private sealed class MenuColors : ProfessionalColorTable
    {
        private readonly Color Back = AppTheme.ToColor(AppTheme.Colors.BgElev);
        /// <summary>
        /// Hover is the elevated background mixed with the accent.
        /// </summary>
        private readonly Color Hover = AppTheme.Mix(AppTheme.ToColor(AppTheme.Colors.BgElev), AppTheme.ToColor(AppTheme.Colors.Accent), 0.22);
        private readonly Color Line = AppTheme.ToColor(AppTheme.Colors.Border);

        /// <summary>
        /// Selection, item borders and check backgrounds share the hover colour; the image margins
        /// share the background colour.
        /// </summary>
        public override Color ToolStripDropDownBackground => Back;
        public override Color MenuBorder => Line;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Line;
        public override Color SeparatorLight => Back;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color CheckBackground => Hover;
        public override Color CheckSelectedBackground => Hover;
        public override Color CheckPressedBackground => Hover;
    }

    // --- thumbnail + stats painting ---

    /// <summary>The scrub thumbnail: a tile of the preview sheet with the time under it.</summary>
    private sealed class PreviewOverlay : OverlayWindow
    {
        public PreviewOverlay(Form player) : base(player) { }

        protected override bool ClickThrough => true;

        /// <param name="tile">The tile's rect in the sheet.</param>
        /// <param name="imageH">The image's height; the time goes under it.</param>
        public void Render(Bitmap sheet, Rectangle tile, string time, int imageH)
        {
            // Needs a handle, and a size from MoveTo, before it can draw.
            if (!IsHandleCreated || Width < 2 || Height < 2) return;
            var s = S;
            var w = Width;
            var h = Height;
            // Premultiplied ARGB, unlike the other surfaces here.
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                Prepare(g);
                g.InterpolationMode = InterpolationMode.High;
                // The image fills the top imageH pixels inset by 1 pixel; the rest of the panel
                // holds the time chip.
                var img = new RectangleF(1, 1, w - 2, imageH - 2);
                using (var path = RoundPath(img, 8 * s))
                {
                    // The rounded clip is set only when RoundPath returns a path.
                    if (path != null) g.SetClip(path);
                    g.DrawImage(sheet, img, tile, GraphicsUnit.Pixel);
                    g.ResetClip();
                }
                using (var border = new Pen(Color.FromArgb(217, 255, 255, 255), 2f * s))
                    RoundLine(g, border, img, 8 * s);

                using (var font = UiFont(13 * s, FontStyle.Bold))
                {
                    var size = g.MeasureString(time, font);
                    // The chip is centred horizontally, 4 units below the image.
                    var chip = new RectangleF((w - size.Width - 14 * s) / 2, imageH + 4 * s, size.Width + 14 * s, size.Height + 4 * s);
                    using (var back = new SolidBrush(Color.FromArgb(217, 0, 0, 0)))
                        Round(g, back, chip, 6 * s);
                    using var ink = new SolidBrush(Color.White);
                    g.DrawString(time, font, ink, chip.X + 7 * s, chip.Y + 2 * s);
                }
            }

            Present(bmp);
        }
    }

    /// <summary>Stats for Nerds: a dark panel at the picture's top-left, labels then values, one
    /// section per player when watching together. Click-transparent.</summary>
    private sealed class StatsOverlay : OverlayWindow
    {
        public StatsOverlay(Form player) : base(player) { }

        protected override bool ClickThrough => true;

        /// <param name="mine">This player's lines; the peers' follow, each under its name.</param>
        public void Render(IReadOnlyList<(string Key, string Value)> mine, IReadOnlyList<PlayerWindow.PeerStats> peers, Point at)
        {
            // With no lines of its own the panel hides, whatever the peers have.
            if (mine.Count == 0) { Conceal(); return; }
            var s = S;

            // The own section is headed You only when there are peers.
            var sections = new List<(string? Head, IReadOnlyList<(string Key, string Value)> Lines)> { (peers.Count > 0 ? "You" : null, mine) };
            foreach (var p in peers) sections.Add((p.Name + " · " + p.Player, p.Lines));

            using var headFont = UiFont(14 * s, FontStyle.Bold);
            using var labelFont = UiFont(13 * s, FontStyle.Bold);
            using var valueFont = UiFont(14 * s, FontStyle.Bold);
            // Measures against the screen, since the window is sized only after measuring.
            using var measure = Graphics.FromHwnd(IntPtr.Zero);
            // One table across all sections: the widest label, a gap, then the widest value.
            var all = sections.SelectMany(x => x.Lines).ToList();
            // all is never empty here, because it holds this player's lines and that count was
            // checked above.
            var wide = all.Max(l => measure.MeasureString(l.Key, labelFont).Width);
            var valW = all.Max(l => measure.MeasureString(l.Value, valueFont).Width);
            var headW = sections.Where(x => x.Head != null).Select(x => measure.MeasureString(x.Head!, headFont).Width).DefaultIfEmpty(0f).Max();
            var pad = 12 * s;
            var gap = 14 * s;
            var rowH = 24 * s;
            var sectionH = 26 * s;
            var sepH = 10 * s;
            // The width is the padding on both sides around either the widest header or the label
            // column, gap and value column together, whichever is wider.
            var w = (int)Math.Ceiling(pad * 2 + Math.Max(headW, wide + gap + valW));
            // For example, with S at 1, five own lines and one peer with four: 24 − 4 + 9 × 24 + 2
            // × 26 + 1 × 10 = 298.
            var h = (int)Math.Ceiling(pad * 2 - 4 * s
                + all.Count * rowH + sections.Count(x => x.Head != null) * sectionH
                + (sections.Count - 1) * sepH);
            // Sizes the window to the table before drawing it.
            MoveTo(new Rectangle(at, new Size(w, h)));
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                Prepare(g);
                using (var plate = new SolidBrush(Color.FromArgb(166, 0, 0, 0)))
                    Round(g, plate, new RectangleF(0, 0, w, h), 10 * s);
                using var key = new SolidBrush(Color.FromArgb(190, 255, 255, 255));
                using var ink = new SolidBrush(Color.White);
                using var headInk = new SolidBrush(AppTheme.Mix(Color.White, Accent, .35));   // a section's name in the accent
                using var line = new Pen(Color.FromArgb(50, 255, 255, 255), 1);
                // Rows start 2 units above the padding and are 24 units each, with the label
                // nudged 1 unit down.
                var y = pad - 2 * s;
                for (var i = 0; i < sections.Count; i++)
                {
                    var (head, lines) = sections[i];
                    // A rule between sections, sitting in the separator's height.
                    if (i > 0) { g.DrawLine(line, pad, y + sepH / 2 - 2 * s, w - pad, y + sepH / 2 - 2 * s); y += sepH; }
                    if (head != null) { g.DrawString(head, headFont, headInk, pad, y); y += sectionH; }
                    foreach (var (k, v) in lines)
                    {
                        g.DrawString(k, labelFont, key, pad, y + 1 * s);
                        g.DrawString(v, valueFont, ink, pad + wide + gap, y);
                        y += rowH;
                    }
                }
            }
            Present(bmp);
        }
    }

    /// <summary>The skip button over the picture's bottom-right corner.</summary>
    private sealed class SkipOverlay : OverlayWindow
    {
        private readonly PlayerControls _bar;
        private readonly PlayerWindow _player;
        /// <summary>
        /// _hot is set while the pointer is over the button, _down while the left button is held on
        /// it.
        /// </summary>
        private bool _hot, _down;
        private string _label = "";

        public SkipOverlay(PlayerControls bar, PlayerWindow player) : base(player) { _bar = bar; _player = player; }

        /// <param name="corner">The button's bottom-right corner, on screen.</param>
        public void Present(string label, Point corner)
        {
            var s = S;
            using var font = UiFont(15 * s, FontStyle.Bold);
            using var measure = Graphics.FromHwnd(IntPtr.Zero);
            var w = (int)Math.Ceiling(measure.MeasureString(label, font).Width + 40 * s);
            var h = (int)Math.Round(44 * s);
            var bounds = new Rectangle(corner.X - w, corner.Y - h, w, h);
            // Re-renders only when the label, bounds or visibility change, because UpdateSkip
            // calls this on every tick.
            var changed = label != _label || bounds != Bounds || !Shown;
            _label = label;
            MoveTo(bounds);
            if (changed) Render();
            Reveal();
        }

        private void Render()
        {
            if (!IsHandleCreated || Width < 2 || Height < 2) return;
            var s = S;
            var w = Width;
            var h = Height;
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                Prepare(g);
                var r = new RectangleF(1, 1, w - 2, h - 2);
                // When hovered, a near-white fill with black text, dimmer while pressed; otherwise
                // translucent black with white text.
                using (var fill = new SolidBrush(_hot ? Color.FromArgb(_down ? 210 : 240, 255, 255, 255) : Color.FromArgb(178, 0, 0, 0)))
                    Round(g, fill, r, 8 * s);
                using (var border = new Pen(Color.FromArgb(_hot ? 255 : 200, 255, 255, 255), 1.5f * s))
                    RoundLine(g, border, r, 8 * s);
                using var font = UiFont(15 * s, FontStyle.Bold);
                using var ink = new SolidBrush(_hot ? Color.Black : Color.White);
                using var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(_label, font, ink, r, sf);
            }
            Present(bmp);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _bar.Poke();   // being on the button keeps the controls up
            if (!_hot) { _hot = true; Render(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hot || _down) { _hot = _down = false; Render(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button arms it.
            _down = e.Button == MouseButtons.Left;
            if (_down) Render();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Skips only when a left press is released inside the button.
            var hit = _down && ClientRectangle.Contains(e.Location);
            _down = false;
            Render();
            if (hit) _player.UserSkip();   // a release outside undoes it.
        }
    }

    /// <summary>The title strip on full screen - a dim gradient with the close button, the title,
    /// the episode under it and the room's name on the right.</summary>
    private sealed class TitleOverlay : OverlayWindow
    {
        private readonly PlayerControls _bar;
        private readonly PlayerWindow _player;
        /// <summary>
        /// The close button's rectangle from the last render, read by the mouse handlers.
        /// </summary>
        private RectangleF _close;
        private bool _hot, _down;

        public TitleOverlay(PlayerControls bar, PlayerWindow player) : base(player) { _bar = bar; _player = player; }

        public int BarHeight => (int)Math.Round(92 * S);   // logical 92

        public void Render()
        {
            if (!IsHandleCreated || Width < 2 || Height < 2) return;
            var s = S;
            var w = Width;
            var h = Height;
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                Prepare(g);
                // Dark at the top, fading to clear at the bottom: the reverse of the bar's fade.
                using (var mask = new LinearGradientBrush(new Rectangle(0, -1, w, h + 1),
                           Color.FromArgb(191, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), LinearGradientMode.Vertical))
                    g.FillRectangle(mask, 0, 0, w, h);

                var d = 38 * s;
                _close = new RectangleF(18 * s, 14 * s, d, d);
                DrawButton(g, _close, "✕", false, _hot, _down);
                var left = 18 * s + d + 12 * s;

                var right = w - 18 * s;
                if (_player.Room is { } room)
                {
                    using var font = UiFont(12.5f * s);
                    // The room tag takes at most half the space right of the close button and is
                    // trimmed with an ellipsis.
                    var len = Math.Min(g.MeasureString(room, font).Width, (right - left) * 0.5f);
                    var tag = new RectangleF(right - len - 24 * s, 14 * s, len + 24 * s, 28 * s);
                    using (var fill = new SolidBrush(Color.FromArgb(31, 255, 255, 255)))
                        Round(g, fill, tag, 14 * s);
                    using var ink = new SolidBrush(Color.White);
                    using var tf = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
                    g.DrawString(room, font, ink, new RectangleF(tag.X + 12 * s, tag.Y, len + 2, tag.Height), tf);
                    // The title's right bound moves to the left of the tag.
                    right = tag.Left - 12 * s;
                }
                using var titleFont = UiFont(16 * s, FontStyle.Bold);
                using var subFont = UiFont(12.5f * s);
                using var titleInk = new SolidBrush(Color.White);
                using var sub = new SolidBrush(Color.FromArgb(204, 255, 255, 255));
                using var f = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };
                // Title and episode share the left column; Math.Max keeps its width at least 10
                // pixels.
                g.DrawString(_player.Title, titleFont, titleInk, new RectangleF(left, 16 * s, Math.Max(10, right - left), 24 * s), f);
                var episode = _player.Episode;
                if (episode != null && episode.Length > 0)
                    g.DrawString(episode, subFont, sub, new RectangleF(left, 40 * s, Math.Max(10, right - left), 20 * s), f);
            }
            Present(bmp);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _bar.Poke();   // being on the strip keeps the controls up
            // Redraws only when the close button's hover state changes.
            var hot = _close.Contains(e.Location);
            if (hot != _hot) { _hot = hot; Render(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hot) { _hot = false; Render(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Counts as pressed only for the left button on the close button.
            _down = e.Button == MouseButtons.Left && _close.Contains(e.Location);
            if (_down) Render();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var hit = _down && _close.Contains(e.Location); _down = false;
            // A release on the close button closes the player; any other release redraws to drop
            // the pressed look.
            if (hit) _player.UserClose();
            else Render();
        }
    }
}
