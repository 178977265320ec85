using System.Text.Json;

namespace HubDesktop;

/// <summary>The app's own main menu, which lives at the top of the window above the page.</summary>
/// <remarks>
///   <para>
///     Two things need it to be ours: the keyboard shortcuts have to work when the focus is
///     inside the content (a native accelerator does that, a page key handler doesn't always),
///     and the <c>check</c>/<c>radio</c> marks in it are the app's own state.
///   </para>
/// </remarks>
internal sealed class MenuBar
{
    private readonly HubApp _app;
    /// <summary>The page tells us its open tabs, which one is active and whether the sidebar is collapsed.</summary>
    public void OnPageTabs(JsonElement msg)
    {
        // The list is rebuilt from scratch on every message. It keeps at most the first 20
        // entries, so a page that sends 30 tabs shows 20.
        _tabs = [];
        if (msg.TryGetProperty("tabs", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var t in arr.EnumerateArray().Take(20))
            {
                var id = t.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
                var label = t.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
                // A tab with a missing, blank or over-40-character id is dropped. A blank label
                // falls back to the id, and any other label is trimmed and cut to 40 characters.
                if (string.IsNullOrWhiteSpace(id) || id!.Length > 40) continue;
                _tabs.Add((id, string.IsNullOrWhiteSpace(label) ? id : label!.Trim()[..Math.Min(40, label!.Trim().Length)]));
            }
        // Nothing checks this against the list. If it matches no tab, no Go item is checked.
        _activeTab = msg.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
        // Only a JSON true counts as collapsed. A missing or non-boolean value reads as expanded.
        _sidebarCollapsed = msg.TryGetProperty("sidebarCollapsed", out var c) && c.ValueKind == JsonValueKind.True;
        Update();
    }

    /// <summary>We left the page (signed out, asked to log in) - the Go menu has nothing to list.</summary>
    public void OnPageGone()
    {
        // Already empty, so there's nothing to redraw. The sidebar flag is left as it was.
        if (_tabs.Count == 0) return;
        _tabs = [];
        _activeTab = null;
        Update();
    }

    private string? _activeTab;
    private bool _sidebarCollapsed;
    private string? _sent;
    private bool _queued;
    private List<(string Id, string Label)> _tabs = [];

    public MenuBar(HubApp app)
    {
        _app = app;
        app.Theme.Changed += Update;
        app.Updates.Changed += Update;
        app.Streams.Changed += Update;
        // A fresh page (navigation or reload) forgets everything we've said,
        // so send it the state again whether or not anything changed.
        app.Browser.Connected += () => { _sent = null; Update(); };
    }

    /// <summary>Redraws the page's bar, but only if something we show has changed and the page
    /// is there to listen. Several events often fire together; they're coalesced so that this
    /// only posts once per turn of the UI queue.</summary>
    public void Update()
    {
        // Calls made while a redraw is queued are dropped. The queued callback reads the state
        // when it runs, so it still picks up their changes.
        if (_queued) return;
        _queued = true;
        _app.RunOnUi(() =>
        {
            // This is cleared before the work, so an Update raised while building or sending
            // queues another pass instead of being lost.
            _queued = false;
            // Nothing is sent and _sent stays as it was. Browser.Connected clears it later, which
            // forces a full send.
            if (_app.Exiting || !_app.Browser.IsStarted) return;

            var items = Build();
            var account = UpdateButton();
            var server = _app.News?.ShowButton ?? false;
            var android = _app.AndroidNews?.ShowButton ?? false;
            var news = server || android
                ? new
                {
                    title = server && android
                        ? "What's new on the server and in the Android app"
                        : server ? "What's new on the server" : "What's new in the Android app",
                }
                : null;

            // The whole state, not a diff - it's a few hundred bytes.
            var key = JsonSerializer.Serialize(new { items, account, news });
            // Equal JSON means equal menus, because Build is a pure function of the current state.
            if (key == _sent) return;     // nothing the user would see has changed
            _sent = key;
            _app.Browser.Send(new { type = "menu", items, account, news });
        });
    }

    /// <summary>The update-check button at the right of the bar, if there's something to show.</summary>
    private object? UpdateButton()
    {
        var upd = _app.Updates;
        var version = upd.AvailableVersion?.ToString(3);
        if (version is null) return null;
        // Checking and any other phase show no button. P0 shows a 0.374 progress as a whole
        // percentage, "37%" in an English culture.
        return upd.State switch
        {
            UpdateManager.Phase.Available => new { label = "Update to " + version, progress = false, title = "Download AC-Server Hub " + version + " and install it now - the app restarts and comes back where it was" },
            UpdateManager.Phase.Downloading => new { label = $"Updating… {upd.Progress:P0}", progress = true, title = upd.InstallingWhenReady ? "It installs as soon as " + version + " has downloaded" : "Downloading " + version + " - click to install it as soon as it's in" },
            UpdateManager.Phase.Ready => new { label = "Restart to update", progress = false, title = "Install AC-Server Hub " + version + " now - the app restarts and comes back where it was" },
            _ => null,
        };
    }

    /// <summary>A click on an item comes back here, by id.</summary>
    public void OnClick(string id)
    {
        // Clicks are logged only in debug runs.
        if (_app.Options.DebugPort.HasValue) Log.Info("menu: " + id);
        switch (id)
        {
            case "preferences": _app.ShowSettings(); break;
            case "stream": _app.Streams.ShowWindow(); break;
            case "close": _app.Main.CloseWindow(); break;
            case "quit": _app.Exit(); break;
            case "toggle-sidebar": _app.Main.ToggleSidebar(); break;
            case "whats-new": _app.ShowWhatsNew(); break;
            case "check-updates":
                // Once the update is Ready, this item's label reads "Restart to update", so a
                // click installs instead of opening the dialog.
                if (_app.Updates.State == UpdateManager.Phase.Ready) _app.Updates.InstallNow();
                else _app.ShowUpdates();
                break;
            case "update-now": _app.Updates.InstallNow(); break;
            case "update-whats-new": _app.ShowWhatsNew(showNews: true); break;
            case "news-whats-new": _app.ShowNewsWhatsNew(); break;
            case "about": _app.ShowAbout(); break;
            case "open-log": Diagnostics.OpenLogFolder(_app); break;
            case "copy-diagnostics": Diagnostics.CopyToClipboard(_app); break;
            case "screenshot": _app.Screenshots.Start(); break;
            case "replay-save": _app.Replay.SaveClip(); break;
            case "clips": _app.ShowClips(); break;
            case "remote": _app.ShowRemote(); break;
            case "downloads": _app.Downloads.Show(); break;
            // These flip the stored setting and apply it by name. The tick follows on the next
            // Build, which reads the setting again.
            case "pz-status":  _app.Settings.PzStatus  = !_app.Settings.PzStatus;  _app.ApplySetting(nameof(AppSettings.PzStatus));  break;
            case "dash-status": _app.Settings.DashStatus = !_app.Settings.DashStatus; _app.ApplySetting(nameof(AppSettings.DashStatus)); break;
            case "reset-tab-order":
                // Both are cleared because the item's enabled state looks at both lists.
                _app.Settings.TabOrder = null;   // no order at all
                _app.Settings.PinnedTabs = null; // the old key
                _app.ApplySetting(nameof(AppSettings.TabOrder));
                break;
            default:
                // The prefix is stripped, e.g. "theme:dark" passes "dark" and "go:home" passes
                // "home". Any id that matches nothing, including every "role:" id, does nothing
                // here.
                if (id.StartsWith("theme:", StringComparison.Ordinal)) _app.Main.SetTheme(id[6..]);
                else if (id.StartsWith("go:", StringComparison.Ordinal)) _app.Main.GoToTab(id[3..]);
                break;
        }
    }

    // --- the menus ------------------------------------------------------------------------
    //
    // Built from the app's current state each time the bar is redrawn, so the page always
    // shows the right ticks, labels and progress.

    private List<object> FileItems()
    {
        // The Remote item is placed by finding "downloads" below, so renaming or moving that id
        // moves Remote too.
        var items = new List<object>
        {
            Item("stream", _app.Streams.IsActive ? "&Stream settings…" : "&Stream your screen…"),
            Item("screenshot", "Screens&hot to chat…", _app.Screenshots.HotkeyText, native: true),
            Item("replay-save", "Save instant &replay", _app.Replay.HotkeyText,
                enabled: _app.Replay.Recording is not null, native: true),
            Separator,
            Item("clips", "C&lips…"),
            Item("downloads", "&Downloads…"),
            Separator,
            Item("close", _app.Settings.RunInBackground ? "&Close to tray" : "&Close window", "Ctrl+W"),
            Item("quit", "&Quit AC-Server Hub", "Ctrl+Q"),
        };
        // Only Item results are dictionaries, so Separator entries never match. If "downloads" is
        // missing, FindIndex gives -1 and Remote goes first.
        if (_app.RemoteViewer.Available)
            items.Insert(items.FindIndex(i => i is Dictionary<string, object> d && (string)d["id"] == "downloads") + 1,
                         Item("remote", "Remote &PCs…"));
        return items;
    }

    /// <summary>An item the page draws: its id, the label, and (for an accelerator) the text
    /// shown beside it - the real shortcut is the <i>native</i> accelerator on the right one
    /// (<see cref="Build"/>), since a page key handler doesn't always run.</summary>
    private static object Item(string id, string label, string? accel = null, bool enabled = true, bool native = false)
        => new Dictionary<string, object?>
        {
            ["id"] = id, ["label"] = label,
            ["accel"] = accel,
            ["enabled"] = enabled ? null : false,
            ["native"] = native ? true : null,
        }.Where(kv => kv.Value is not null)
         .ToDictionary(kv => kv.Key, kv => kv.Value!);

    private static object Separator => new { type = "separator" };
    private static object Header(string label) => new { type = "header", label };
    private static object Note(string label) => new { type = "note", label };

    private List<object> Build()
    {
        // Tabs arrive only while a signed-in page is up, so this gates the items that need the
        // page.
        var pageUp = _tabs.Count > 0;
        return
        [
            new { menu = "&File", items = FileItems() },
            new { menu = "&Edit", items = new List<object>
                {
                    Item("role:undo", "&Undo", "Ctrl+Z", native: true),
                    Item("role:redo", "&Redo", "Ctrl+Y", native: true),
                    Separator,
                    Item("role:cut", "Cu&t", "Ctrl+X", native: true),
                    Item("role:copy", "&Copy", "Ctrl+C", native: true),
                    Item("role:paste", "&Paste", "Ctrl+V", native: true),
                    Separator,
                    Item("role:selectAll", "Select &all", "Ctrl+A", native: true),
                    Separator,
                    Item("preferences", "Pr&eferences…", "Ctrl+,"),
                } },
            new { menu = "&View", items = ViewItems(pageUp) },
            new { menu = "&Go", items = GoItems() },
            new { menu = "&Help", items = new List<object>
                {
                    Item("whats-new", "&What's new"),
                    UpdateItem(),
                    Separator,
                    Item("open-log", "Open &log folder"),
                    Item("copy-diagnostics", "Copy &diagnostics"),
                    Separator,
                    Item("about", "&About AC-Server Hub"),
                } },
        ];
    }

    private List<object> ViewItems(bool pageUp)
    {
        var items = new List<object> { new { menu = "&Theme", items = ThemeItems() } };
        // Check items are built by hand because they carry "type" and "checked". Here "enabled" is
        // always present, true or false.
        items.Add(new Dictionary<string, object>
            { ["id"] = "toggle-sidebar", ["label"] = "Show s&idebar", ["accel"] = "Ctrl+B", ["type"] = "check", ["checked"] = !_sidebarCollapsed, ["enabled"] = pageUp });
        items.Add(new Dictionary<string, object> { ["id"] = "pz-status", ["label"] = "Project &Zomboid server status", ["type"] = "check", ["checked"] = _app.Settings.PzStatus });
        items.Add(new Dictionary<string, object> { ["id"] = "dash-status", ["label"] = "AC-Server &Remote Dashboard status", ["type"] = "check", ["checked"] = _app.Settings.DashStatus });
        // Enabled only when there is an order to reset, in either the current or the old setting.
        items.Add(Item("reset-tab-order", "Reset tab &order", enabled: pageUp
            && ((_app.Settings.TabOrder?.Count ?? 0) > 0 || (_app.Settings.PinnedTabs?.Count ?? 0) > 0)));
        items.Add(Separator);
        items.Add(Item("role:reload", "&Reload", "Ctrl+R"));
        items.Add(Separator);
        items.Add(Item("role:zoomIn", "Zoom &in", "Ctrl+Plus"));
        items.Add(Item("role:zoomOut", "Zoom &out", "Ctrl+Minus"));
        items.Add(Item("role:resetZoom", "&Actual size", "Ctrl+0"));
        items.Add(Separator);
        items.Add(Item("role:fullScreen", "&Full screen", "F11"));
        // Developer tools are listed only in debug runs.
        if (_app.Options.DebugPort.HasValue)
            items.Add(Item("role:devTools", "&Developer tools"));
        return items;
    }

    private List<object> ThemeItems()
    {
        var theme = _app.Theme;
        var items = new List<object>();
        if (!theme.CanChoose) items.Add(Note("Sign in to choose a theme - each account has its own."));
        // GroupBy keeps groups in the order they first appear in the catalog, and themes in
        // catalog order within each group.
        foreach (var group in theme.Catalog.GroupBy(t => t.Group))
        {
            items.Add(Header(group.Key));
            foreach (var t in group)
                items.Add(new Dictionary<string, object>
                {
                    ["id"] = "theme:" + t.Id,
                    ["label"] = t.Name,
                    ["type"] = "radio",
                    ["checked"] = t.Id == theme.Current.Id,
                    ["enabled"] = theme.CanChoose,
                    ["swatch"] = new[] { t.Colors.BgElev, t.Colors.Accent, t.Colors.Accent2 },
                });
        }
        items.Add(Separator);
        items.Add(Item("preferences", "More in &Preferences…"));
        return items;
    }

    private List<object> GoItems()
    {
        if (_tabs.Count == 0) return [Note("Sign in to AC-Server Hub to see its pages here.")];
        // Each tab gets as its mnemonic the first letter or digit not taken by an earlier tab,
        // ignoring case. "Servers" then "Status" gives "&Servers" and "S&tatus". When every
        // character is taken, the tab gets none.
        var used = new HashSet<char>();
        var items = new List<object>();
        for (var i = 0; i < _tabs.Count; i++)
        {
            var (id, label) = _tabs[i];
            var at = -1;
            for (var j = 0; j < label.Length && at < 0; j++)
                if (char.IsLetterOrDigit(label[j]) && used.Add(char.ToLowerInvariant(label[j]))) at = j;
            // & underlines the next letter; doubled, it's a literal &, so the label's own are doubled
            var caption = at >= 0 ? label[..at].Replace("&", "&&") + "&" + label[at..].Replace("&", "&&") : label.Replace("&", "&&");
            items.Add(new Dictionary<string, object?>
            {
                ["id"] = "go:" + id,
                ["label"] = caption,
                ["type"] = "radio",
                ["checked"] = id == _activeTab,
                ["accel"] = i < 9 ? "Ctrl+" + (i + 1) : null,
            }.Where(kv => kv.Value is not null)
             .ToDictionary(kv => kv.Key, kv => kv.Value!));
        }
        return items;
    }

    private object UpdateItem()
    {
        var upd = _app.Updates;
        var version = upd.AvailableVersion?.ToString(3);
        // Idle and any unlisted phase fall to "Check for updates…".
        var label = upd.State switch
        {
            UpdateManager.Phase.Ready => "&Restart to update (" + version + ")",
            UpdateManager.Phase.Available => "&Update to " + version + "…",
            UpdateManager.Phase.Downloading => $"Downloading &update… {upd.Progress:P0}",
            UpdateManager.Phase.Checking => "&Checking for updates…",
            _ => "&Check for updates…",
        };
        return Item("check-updates", label);
    }
}
