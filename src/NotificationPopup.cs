using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HubDesktop;

/// <summary>
/// One on-screen notification: title, body, a round picture, an optional button and, for a chat, a reply
/// box. <see cref="PopupNotifier"/> stacks and closes these.
/// </summary>
internal sealed class NotificationPopup : Form
{
    /// <summary>What a pop-up shows, as <see cref="Notifier"/> builds it: the tag it replaces by, the click it
    /// raises, and whether it offers a reply to <paramref name="FromName"/>.</summary>
    public sealed record Content(string Tag, string Title, string Body, Image? Picture, bool Call, string? Button,
        NotificationClick Click, bool CanReply = false, string? FromName = null);

    /// <summary>How long a pop-up stays when nobody points at it or replies, about as long as a Windows
    /// toast; a call stays until it is answered, declined or withdrawn by the page.</summary>
    private const int ShowMs = 8000;

    private static readonly Color Failed = Color.FromArgb(0xff, 0x6b, 0x6b), Sent = Color.FromArgb(0x4c, 0xc3, 0x6b);

    private readonly Content _content;
    private readonly float _scale;
    private readonly Font _titleFont = new("Segoe UI", 10f, FontStyle.Bold);
    private readonly Font _bodyFont = new("Segoe UI", 9.5f);
    private readonly TextBox? _reply;
    private readonly Button? _send;
    private readonly List<Button> _buttons = [];
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = ShowMs };
    private string _title, _body;
    /// <summary>The line over the reply box: "Reply to …", or how the last reply went.</summary>
    private string? _status;
    private Color _statusColor;
    private bool _sending;
    private Rectangle _closeBox, _picture, _text;
    private int _statusTop;

    public NotificationPopup(Content content)
    {
        _content = content;
        _title = content.Title ?? "";
        _body = content.Body ?? "";
        // The handle is made here (for the DPI), so Close always raises FormClosed, even before Show.
        using (var g = CreateGraphics()) _scale = g.DpiX / 96f;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Text = _title;
        var colors = AppTheme.Colors;
        BackColor = AppTheme.ToColor(colors.BgElev);
        ForeColor = AppTheme.ToColor(colors.Text);

        if (content.Call)
        {
            AddButton("Answer", "answer", true);
            AddButton("Decline", "decline", false);
        }
        else if (content.Button is { } button) AddButton(button, "button", true);
        if (content.CanReply && content.Click.From != null)
        {
            _reply = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle, Font = _bodyFont, MaxLength = 2000,
                BackColor = AppTheme.ToColor(colors.Bg), ForeColor = ForeColor,
            };
            _reply.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                SendReply();
            };
            _send = MakeButton("Send", true);
            _send.Click += (_, _) => SendReply();
            Controls.Add(_reply);
            Controls.Add(_send);
        }
        MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (!_closeBox.Contains(e.Location)) Clicked?.Invoke(_content.Click);
            Close();
        };
        _timer.Tick += (_, _) =>
        {
            // Kept while pointed at or in a reply, so it doesn't go from under the user.
            if (!Replying && !Bounds.Contains(Cursor.Position)) Close();
        };
        if (!content.Call) _timer.Start();
        Relayout();
    }

    /// <summary>The pop-up or its button was clicked.</summary>
    public event Action<NotificationClick>? Clicked;

    /// <summary>A reply was sent from the pop-up: recipient and text.</summary>
    public event Action<string, string>? ReplyRequested;

    public string? NotificationTag => _content.Tag;

    /// <summary>True while a reply is being typed or sent, so the pop-up is kept and updated in place.</summary>
    public bool Replying => _sending || _reply is { } r && (r.TextLength > 0 || r.Focused);

    public string? ReplyTo => _reply is null ? null : _content.Click.From;

    /// <summary>Not activated when shown, so a notification doesn't take the keyboard from what the user is doing.</summary>
    protected override bool ShowWithoutActivation => true;

    public void UpdateMessage(string title, string body)
    {
        Text = _title = title ?? "";
        _body = body ?? "";
        Relayout();
        RestartTimer();
    }

    public void ShowReplyResult(bool ok)
    {
        if (_reply is null || _send is null) return;
        _sending = false;
        _reply.ReadOnly = false;
        _send.Enabled = true;
        // A reply that went clears the box, so the pop-up is no longer in a reply and goes in its own time;
        // one that didn't keeps its text to try again.
        if (ok) _reply.Clear();
        SetStatus(ok ? "Sent" : "Couldn't send - try again", ok ? Sent : Failed);
        RestartTimer();
    }

    /// <summary>Pixels scaled to this pop-up's display.</summary>
    public int Px(int pixels) => (int)Math.Round(pixels * _scale);

    private void SendReply()
    {
        var text = _reply!.Text.Trim();
        if (text.Length == 0 || _sending) return;
        _sending = true;
        _reply.ReadOnly = true;
        _send!.Enabled = false;
        SetStatus("Sending…", AppTheme.ToColor(AppTheme.Colors.TextDim));
        ReplyRequested?.Invoke(_content.Click.From!, text);
    }

    private void SetStatus(string text, Color color)
    {
        _status = text;
        _statusColor = color;
        Invalidate();
    }

    private void RestartTimer()
    {
        if (_content.Call) return;
        _timer.Stop();
        _timer.Start();
    }

    private void AddButton(string text, string action, bool primary)
    {
        var button = MakeButton(text, primary);
        button.Click += (_, _) =>
        {
            Clicked?.Invoke(_content.Click with { Action = action });
            Close();
        };
        _buttons.Add(button);
        Controls.Add(button);
    }

    private Button MakeButton(string text, bool primary)
    {
        var colors = AppTheme.Colors;
        var button = new Button
        {
            Text = text, Font = _bodyFont, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = AppTheme.ToColor(primary ? colors.Accent : colors.Bg),
            ForeColor = AppTheme.ToColor(primary ? colors.OnAccent : colors.Text),
        };
        button.FlatAppearance.BorderColor = AppTheme.ToColor(primary ? colors.Accent : colors.Border);
        return button;
    }

    /// <summary>Places the picture, text, buttons and reply box, and sizes the pop-up to them.</summary>
    private void Relayout()
    {
        int width = Px(360), pad = Px(12), gap = Px(8), buttonHeight = Px(30);
        _closeBox = new Rectangle(width - Px(28), Px(4), Px(24), Px(24));
        _picture = _content.Picture is null ? Rectangle.Empty : new Rectangle(pad, pad, Px(48), Px(48));
        var left = _content.Picture is null ? pad : _picture.Right + pad;
        var textWidth = _closeBox.Left - left;
        var titleHeight = _titleFont.Height;
        // The body wraps, up to five lines; more is cut with an ellipsis.
        var bodyHeight = _body.Length == 0 ? 0 : Math.Min(_bodyFont.Height * 5,
            TextRenderer.MeasureText(_body, _bodyFont, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height);
        _text = new Rectangle(left, pad, textWidth, titleHeight + Px(2) + bodyHeight);
        var y = Math.Max(_text.Bottom, _picture.Bottom) + pad;
        if (_buttons.Count > 0)
        {
            var each = (width - 2 * pad - gap * (_buttons.Count - 1)) / _buttons.Count;
            for (var i = 0; i < _buttons.Count; i++) _buttons[i].Bounds = new Rectangle(pad + i * (each + gap), y, each, buttonHeight);
            y += buttonHeight + pad;
        }
        if (_reply != null && _send != null)
        {
            _statusTop = y;
            y += _bodyFont.Height + Px(4);
            var sendWidth = Px(64);
            _reply.Bounds = new Rectangle(pad, y, width - 2 * pad - gap - sendWidth, buttonHeight);
            // A one-line box keeps its font's height; Send matches it.
            _send.Bounds = new Rectangle(_reply.Right + gap, y, sendWidth, _reply.Height);
            y += _reply.Height + pad;
        }
        ClientSize = new Size(width, y);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var colors = AppTheme.Colors;
        var dim = AppTheme.ToColor(colors.TextDim);
        using (var border = new Pen(AppTheme.ToColor(colors.Border))) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        if (_content.Picture is { } picture)
        {
            // Round, filled and centred: the picture is scaled to cover the circle.
            var s = Math.Max(_picture.Width / (float)picture.Width, _picture.Height / (float)picture.Height);
            using var brush = new TextureBrush(picture, WrapMode.Clamp);
            brush.TranslateTransform(_picture.X + (_picture.Width - picture.Width * s) / 2, _picture.Y + (_picture.Height - picture.Height * s) / 2);
            brush.ScaleTransform(s, s);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, _picture);
        }
        TextRenderer.DrawText(g, _title, _titleFont, new Rectangle(_text.X, _text.Y, _text.Width, _titleFont.Height), ForeColor,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        var body = Rectangle.FromLTRB(_text.X, _text.Y + _titleFont.Height + Px(2), _text.Right, _text.Bottom);
        TextRenderer.DrawText(g, _body, _bodyFont, body, dim,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "×", _titleFont, _closeBox, dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (_reply != null)
            TextRenderer.DrawText(g, _status ?? "Reply to " + (_content.FromName ?? _content.Click.From), _bodyFont,
                new Rectangle(_reply.Left, _statusTop, Width - 2 * _reply.Left, _bodyFont.Height), _status is null ? dim : _statusColor,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _titleFont.Dispose();
            _bodyFont.Dispose();
            _content.Picture?.Dispose();
        }
        base.Dispose(disposing);
    }
}
