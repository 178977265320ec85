using System.Text.Json;
using System.Windows;

namespace HubDesktop;

/// <summary>
/// Small About window - the running version, the embedded browser's versions and the server,
/// plus the link to what's new. Implemented as a React page in the HTML-built "about" window
/// (see PageWindow and JS bridge).
/// </summary>
internal sealed class AboutWindow : PageWindow
{
    public AboutWindow(HubApp app) : base(app, "about") { }

    public void Open() => Open("about.html", "About AC-Server Hub", 400, 330, resizable: false);

    protected override void OnMessage(JsonElement msg)
    {
        var type = msg.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
        // The page only gets its state once it reports "ready"; this window posts nothing on its
        // own.
        if (type == "ready")
            Post(new
            {
                type = "state",
                current = UpdateChecker.CurrentVersionText,
                electron = App.Main.ElectronVersion,
                chrome = App.Main.ChromeVersion,
                server = App.Settings.ServerUri.GetLeftPart(UriPartial.Authority),
            });
        else if (type == "whats-new") App.ShowWhatsNew();
    }
}
