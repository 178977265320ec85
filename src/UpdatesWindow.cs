using System.Text.Json;
using System.Windows;

namespace HubDesktop;

/// <summary>
/// Check for updates - shows what version is running, lets you check now, and offers the install
/// when one is ready. Implemented as a React page in the HTML-built "updates" window (see
/// PageWindow and JS bridge).
/// </summary>
internal sealed class UpdatesWindow : PageWindow
{
    /// <summary>
    /// Subscribed here and unsubscribed in OnClosing, so a closed window stops receiving posts.
    /// </summary>
    public UpdatesWindow(HubApp app) : base(app, "updates")
    {
        App.Updates.Changed += PostState;
    }

    public void Open()
    {
        // A check already running, or a download in progress or ready, is left alone instead of
        // being restarted.
        Open("updates.html", "Updates - AC-Server Hub", 440, 250, resizable: false);
        // Check right away unless a check or download is already under way.
        if (App.Updates.State is UpdateManager.Phase.Idle or UpdateManager.Phase.UpToDate or UpdateManager.Phase.Failed)
            App.Updates.CheckAsync(userAsked: true);
    }

    protected override void OnClosing()
    {
        App.Updates.Changed -= PostState;
    }

    protected override void OnMessage(JsonElement msg)
    {
        // Unlike the what's-new window, only object messages with a "type" field are understood
        // here.
        var type = msg.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
        if (type == "ready") PostState();
        else if (type == "check") App.Updates.CheckAsync(userAsked: true);
        else if (type == "install") App.Updates.InstallNow();
        else if (type == "whats-new") App.ShowWhatsNew(false);
    }

    private void PostState()
    {
        var updates = App.Updates;
        Post(new
        {
            type = "state",
            current = UpdateChecker.CurrentVersionText,
            autoUpdate = App.Settings.AutoUpdate,
            update = new
            {
                state = updates.State.ToString(),
                version = updates.AvailableVersion?.ToString(3),
                progress = updates.Progress,
                error = updates.Error,
                lastChecked = updates.LastCheckedUtc?.ToLocalTime().ToString("t"),
            },
        });
    }
}
