/*
 * Feeds the release-notes window: it posts one snapshot of the app's news, the Android news and
 * any pending update, and reposts it whenever the update manager or either news source raises
 * Changed. The constructor subscribes to those three events and OnClosing removes the same three,
 * so the two lists must stay matched. _tab travels in every snapshot, so a tab chosen through
 * ShowTab survives later reposts.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HubDesktop;

/// <summary>
/// What's new in the app - the release notes shown in the HTML-built "whatsnew" window
/// (PageWindow + JS bridge). A second tab lists the Android app's release notes.
/// </summary>
internal sealed class WhatsNewWindow : PageWindow
{
    /// <summary>
    /// "app" or "android" - which tab the window opens on.
    /// </summary>
    private string _tab;

    public WhatsNewWindow(HubApp app, string tab = "app") : base(app, "whatsnew")
    {
        _tab = tab;
        App.Updates.Changed += PostState;
        App.News.Changed += PostState;
        App.AndroidNews.Changed += PostState;
    }

    public void Open() => Open("whatsnew.html", "What's new in AC-Server Hub", 560, 660, resizable: false);

    /// <summary>
    /// Switch the open window's active tab - the page is told which tab to show.
    /// </summary>
    public void ShowTab(string tab)
    {
        // A null tab leaves both the page and _tab as they were.
        if (tab == null) return;
        _tab = tab;
        Post(new { type = "tab", tab });
    }

    protected override void OnClosing()
    {
        App.Updates.Changed -= PostState;
        App.News.Changed -= PostState;
        App.AndroidNews.Changed -= PostState;
    }

    protected override void OnMessage(JsonElement msg)
    {
        // Accepts either a bare JSON string or an object carrying "type", so "ready" and
        // {"type":"ready"} both work.
        var type = msg.ValueKind == JsonValueKind.String
            ? msg.GetString()
            : msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
        if (type == "ready") PostState();
        else if (type == "install") App.Updates.InstallNow();
    }

    private void PostState()
    {
        var updates = App.Updates;
        var update = updates.AvailableVersion is { } v && updates.State is UpdateManager.Phase.Available or UpdateManager.Phase.Downloading or UpdateManager.Phase.Ready
            ? v.ToString(3)
            : null;
        // While downloading, P0 turns a Progress of 0.42 into about 42 percent, and the label
        // depends on whether the install is queued for when the download finishes.
        Post(new
        {
            type = "state",
            current = UpdateChecker.CurrentVersionText,
            tab = _tab,
            news = new
            {
                loaded = App.News.Loaded,
                entries = App.News.Entries.Select(e => new { id = e.Id, date = e.Date, title = e.Title, items = e.Items }),
            },
            android = new
            {
                loaded = App.AndroidNews.Loaded,
                entries = App.AndroidNews.Entries.Select(e => new { id = e.Id, date = e.Date, title = e.Title, items = e.Items }),
            },
            update = update is null ? null : new
            {
                version = update,
                loaded = updates.NotesLoaded,
                upcoming = updates.UpcomingNotes.Select(n => new { version = n.Version, date = n.Date, items = n.Items }),
                actionLabel = updates.State switch
                {
                    UpdateManager.Phase.Downloading => updates.InstallingWhenReady
                        ? $"Installs once it's downloaded ({updates.Progress:P0})"
                        : $"Downloading… {updates.Progress:P0} - install when it's in",
                    UpdateManager.Phase.Ready => "Restart to update",
                    _ => $"Update to {update}",
                },
            },
        });
    }
}
