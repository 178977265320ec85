/*
 * Shows the download rows as a small borderless, always-on-top form at the bottom right of the
 * primary screen's working area. The caller pushes rows through SetRows. Each row's controls are
 * rebuilt only when the row set or a row's buttons change, and are otherwise just refilled. The
 * static _shown, ReservedHeight and LayoutChanged let notification pop-ups stack above whichever
 * popup is visible. A button click is passed back to DownloadsService.Act on a later message. An
 * automatically shown list closes itself 8 s after nothing in it is running.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HubDesktop.Downloads;

/// <summary>
/// The bottom-right downloads list shown when the page can't show it: <see cref="DownloadsService.Rows"/> with
/// their buttons. It reserves its height so notification pop-ups stack above it.
/// </summary>
internal sealed class DownloadsPopup : Form
{
    /// <summary>
    /// Pixel layout. The form's height is HeadHigh + max(1, rows) * RowHigh + 6, so 3 rows give 34
    /// + 180 + 6 = 220 and an empty list still gives 100.
    /// </summary>
    private const int Wide = 380, Pad = 12, HeadHigh = 34, RowHigh = 60, Gap = 12;
    /// <summary>How long an auto-shown list stays once nothing in it is running.</summary>
    private const int AutoCloseMs = 8000;

    /// <summary>
    /// The popup that ReservedHeight reports. Place sets it while the form is visible, and Place or
    /// FormClosed clear it, but only when it still points at that same form.
    /// </summary>
    private static DownloadsPopup? _shown;
    private readonly DownloadsService _service;
    /// <summary>
    /// One view per row, in the order of the last rows given to SetRows; Fill pairs them by index.
    /// </summary>
    private readonly List<RowView> _views = [];
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its Tick can close the form directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoClose = new() { Interval = AutoCloseMs };
    private readonly Color _text = AppTheme.ToColor(AppTheme.Colors.Text), _dim = AppTheme.ToColor(AppTheme.Colors.TextDim),
        _accent = AppTheme.ToColor(AppTheme.Colors.Accent), _line = AppTheme.ToColor(AppTheme.Colors.Border);
    private bool _autoShown;

    public DownloadsPopup(DownloadsService service)
    {
        _service = service;
        Text = "Downloads";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        BackColor = AppTheme.ToColor(AppTheme.Colors.BgElev);
        ForeColor = _text;
        Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f);
        Width = Wide;
        var title = new Label { Text = "Downloads", Location = new Point(Pad, 9), AutoSize = true, ForeColor = _text,
            Font = new Font(Font, FontStyle.Bold) };
        var close = new Label { Text = "✕", Size = new Size(28, 26), Location = new Point(Wide - 34, 4), ForeColor = _dim,
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        close.Click += (_, _) => Close();
        Controls.Add(title);
        Controls.Add(close);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        _autoClose.Tick += (_, _) => Close();
        // The form has no frame, so a 1-pixel border in the theme's border colour is drawn around
        // its edge.
        Paint += (_, e) => { using var pen = new Pen(_line); e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };
        // Both showing and hiding go through Place, so ReservedHeight and the listeners follow
        // visibility.
        VisibleChanged += (_, _) => Place();
        FormClosed += (_, _) =>
        {
            // Closing frees the timer and releases the reservation. It then tells the listeners,
            // so the notifications move back down.
            _autoClose.Dispose();
            if (_shown == this) _shown = null;
            LayoutChanged?.Invoke();
        };
    }

    /// <summary>An automatic show doesn't take the focus from what the user is doing.</summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>True while every show since it appeared was automatic rather than asked for.</summary>
    public bool AutoShown
    {
        get => _autoShown;
        // Setting it restarts or stops the countdown at once.
        set { _autoShown = value; UpdateAutoClose(); }
    }

    public void SetRows(IReadOnlyList<DownloadsService.Row> rows)
    {
        // Rows keep their controls while their key and buttons stay, so progress updates don't flicker.
        if (!rows.Select(Shape).SequenceEqual(_views.Select(v => Shape(v.Row))))
        {
            // Suspending layout while the old panels are disposed and new ones added avoids a
            // relayout per control.
            SuspendLayout();
            foreach (var view in _views) view.Panel.Dispose();
            _views.Clear();
            // Row i sits at HeadHigh + i * RowHigh, so the third row (i = 2) starts at 34 + 120 =
            // 154.
            for (var i = 0; i < rows.Count; i++) _views.Add(NewRow(rows[i], HeadHigh + i * RowHigh));
            ResumeLayout();
        }
        // Every row is refilled, even when its controls are kept, so names, status and progress
        // follow each update.
        for (var i = 0; i < rows.Count; i++) Fill(_views[i], rows[i]);
        Height = HeadHigh + Math.Max(1, rows.Count) * RowHigh + 6;
        // Re-anchoring keeps the bottom edge fixed as the height changes and raises LayoutChanged
        // for the new height.
        if (Visible) Place();
        // A row that stopped running can start the countdown, and a new running row stops it.
        UpdateAutoClose();
    }

    /// <summary>Raised when the popup's height changes, so the notification pop-ups restack above it.</summary>
    public static event Action? LayoutChanged;

    /// <summary>The screen height the popup takes at the bottom right, 0 when none is shown.</summary>
    public static int ReservedHeight => _shown is { Visible: true, IsDisposed: false } popup ? popup.Height + Gap : 0;

    /// <summary>
    /// A row's key followed by its actions, for example "a|Open,Remove". Two lists match only when
    /// they have the same keys in the same order with the same buttons.
    /// </summary>
    private static string Shape(DownloadsService.Row row) => row.Key + "|" + string.Join(",", row.Actions.Select(a => a.Action));

    private void UpdateAutoClose()
    {
        _autoClose.Stop();
        // Stop and then Start, so each call restarts the full 8 s. The countdown runs only while
        // the list was shown automatically and no row is active.
        if (_autoShown && !_views.Any(v => v.Row.Active)) _autoClose.Start();
    }

    private void Place()
    {
        // A hidden form gives up its reservation and tells the listeners.
        if (!Visible) { if (_shown == this) _shown = null; LayoutChanged?.Invoke(); return; }
        _shown = this;
        // When there is no primary screen, a fixed 1280×800 area is assumed.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        Location = new Point(area.Right - Width - Gap, area.Bottom - Height - Gap);
        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Row is replaced by Fill on every update while the controls stay, and the bar's Paint reads
    /// it, so it draws the latest fraction.
    /// </summary>
    private sealed class RowView(DownloadsService.Row row, Panel panel, Label name, Label status, Panel bar)
    {
        public DownloadsService.Row Row = row;
        public readonly Panel Panel = panel, Bar = bar;
        public readonly Label Name = name, Status = status;
    }

    private RowView NewRow(DownloadsService.Row row, int top)
    {
        var panel = new Panel { Location = new Point(0, top), Size = new Size(Wide, RowHigh) };
        var right = Wide - Pad;
        // Links are placed right to left from the right padding. The list is reversed so they
        // still read left to right in the order given. Each link moves `right` left by its width
        // plus 10, and the name label gets what remains.
        foreach (var (action, label) in row.Actions.Reverse())
        {
            var link = new LinkLabel { Text = label, AutoSize = true, LinkColor = _accent, ActiveLinkColor = _text,
                LinkBehavior = LinkBehavior.HoverUnderline };
            link.Location = new Point(right - link.PreferredWidth, 6);
            right -= link.PreferredWidth + 10;
            // After the click has returned: acting can drop this very row and its controls.
            link.LinkClicked += (_, _) => BeginInvoke(new Action(() => _service.Act(row.Key, action)));
            panel.Controls.Add(link);
        }
        // The name's width stops at Pad before the leftmost link, and longer names end in an
        // ellipsis.
        var name = new Label { Location = new Point(Pad, 6), Size = new Size(right - Pad, 18), AutoEllipsis = true,
            Font = new Font(Font, FontStyle.Bold) };
        var status = new Label { Location = new Point(Pad, 26), Size = new Size(Wide - 2 * Pad, 18), AutoEllipsis = true,
            ForeColor = _dim };
        var bar = new Panel { Location = new Point(Pad, 48), Size = new Size(Wide - 2 * Pad, 4), BackColor = _line };
        var view = new RowView(row, panel, name, status, bar);
        bar.Paint += (_, e) =>
        {
            // A row without a fraction paints nothing; Fill also hides the bar then.
            if (view.Row.Fraction is not { } fraction) return;
            using var fill = new SolidBrush(view.Row.Failed ? Color.IndianRed : _accent);
            // The fraction is clamped to 0..1. On the 356-pixel bar (380 − 2 × 12), 0.25 fills 89
            // pixels.
            e.Graphics.FillRectangle(fill, 0, 0, (int)(bar.Width * Math.Max(0, Math.Min(1, fraction))), bar.Height);
        };
        panel.Controls.AddRange([name, status, bar]);
        Controls.Add(panel);
        return view;
    }

    private void Fill(RowView view, DownloadsService.Row row)
    {
        // Row is updated before the Invalidate below, so the repaint uses the new fraction.
        view.Row = row;
        view.Name.Text = row.Name;
        view.Status.Text = row.Status;
        view.Status.ForeColor = row.Failed ? Color.IndianRed : _dim;
        view.Bar.Visible = row.Fraction is not null;
        view.Bar.Invalidate();
    }
}
