using System.Windows.Forms;

namespace HubDesktop;

/// <summary>The notification-area icon: a click brings the window back, its menu has the few things
/// that must work with the window closed.</summary>
internal sealed class Tray : IDisposable
{
    private readonly HubApp _app;
    private readonly NotifyIcon _icon;

    public Tray(HubApp app)
    {
        _app = app;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open AC-Server Hub", null, (_, _) => app.Main.ShowFromTray());
        menu.Items.Add("Preferences", null, (_, _) => app.ShowSettings());
        menu.Items.Add("Stream", null, (_, _) => app.Streams.ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open log folder", null, (_, _) => Diagnostics.OpenLogFolder(app));
        menu.Items.Add("Copy diagnostics", null, (_, _) => Diagnostics.CopyToClipboard(app));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => app.Exit());
        _icon = new NotifyIcon { Icon = Icons.App(16), Text = "AC-Server Hub", ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) app.Main.ShowFromTray(); };
    }

    /// <summary>The tooltip says when the screen is being streamed.</summary>
    public void SetStreaming(bool streaming) => _icon.Text = streaming ? "AC-Server Hub - streaming" : "AC-Server Hub";

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
