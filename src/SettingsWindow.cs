/*
 * Runs the settings page, which is a web page hosted by the base PageWindow, and keeps it in step
 * with the app's services. The constructor subscribes to change events on those services, and each
 * event posts a complete "state" snapshot to the page through PostState. OnClosing removes the
 * same handlers again. Messages from the page arrive in OnMessage and are dispatched on their
 * "type". Settings handlers check the value, write it to App.Settings and then call ApplySetting
 * with the setting's name. Precache changes are throttled to roughly one post every two seconds,
 * and GoTo asks the page to show a section by putting a goTo marker into every state post for five
 * seconds.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using HubDesktop.Games;

namespace HubDesktop;

internal sealed class SettingsWindow : PageWindow
{
    /// <summary>
    /// Time of the most recent state post of any kind, since every PostState sets it;
    /// OnPrecacheChanged measures its two-second throttle from here.
    /// </summary>
    DateTime _precachePosted;
    /// <summary>
    /// Fires once, two seconds after Start, because its Tick stops it before posting; it delivers a
    /// precache change that the throttle held back.
    /// </summary>
    readonly System.Windows.Forms.Timer _precacheLater = new() { Interval = 2000 };
    /// <summary>
    /// Snapshot of the running programs, filled only by a "games-running" request and cleared after
    /// "game-add"; while it is null the state carries running = null.
    /// </summary>
    IReadOnlyList<GameDetector.Running>? _running;
    string? _goPage;
    /// <summary>
    /// Until this moment every state post includes goTo, so a page that loads or asks for state
    /// within five seconds still receives the request.
    /// </summary>
    DateTime _goPageUntil;
    /// <summary>
    /// Each GoTo gets a new count, so two requests for the same page differ in the posted data
    /// while the repeated posts of a single request stay identical.
    /// </summary>
    int _goN;

    public SettingsWindow(HubApp app) : base(app, "settings")
    {
        // Most events re-post the whole state; precache events go through the throttle instead.
        // Every subscription here must be matched by a removal in OnClosing.
        App.Updates.Changed += PostState;
        App.Theme.Changed += PostState;
        App.Replay.Changed += PostState;
        App.Games.Changed += PostState;
        App.Discord.StatusChanged += PostState;
        App.Games.RegistryChanged += PostState;
        App.Precache.Changed += OnPrecacheChanged;
        App.SettingChanged += PostState;
        _precacheLater.Tick += (_, _) => { _precacheLater.Stop(); PostState(); };
    }

    public void Open()
    {
        Open("settings.html", "Preferences - AC-Server Hub", 860, 700, true, 700, 520, null, new { width = 0.62, height = 0.85 });
    }

    void OnPrecacheChanged()
    {
        // Example: if the last post was at t=0 and a change arrives at t=0.5, the timer starts and
        // posts at t=2.5. Further changes while it runs are absorbed, and a change at t=3 posts at
        // once.
        if (DateTime.UtcNow - _precachePosted >= TimeSpan.FromSeconds(2)) PostState();
        else if (!_precacheLater.Enabled) _precacheLater.Start();
    }

    public void GoTo(string page)
    {
        // Incrementing the count and setting the deadline before posting means the page sees the
        // new request in this same post.
        _goPage = page; _goN++;
        _goPageUntil = DateTime.UtcNow.AddSeconds(5);
        PostState();
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so handlers can bail out
    /// instead of hitting an exception from GetString.
    /// </summary>
    static string? Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Also lifts any screenshot or replay hotkey suspension left by "hotkey-recording", so closing
    /// the window in mid-recording does not leave a hotkey disabled.
    /// </summary>
    protected override void OnClosing()
    {
        App.Precache.Changed -= OnPrecacheChanged;
        App.Discord.StatusChanged -= PostState;
        App.Games.RegistryChanged -= PostState;
        App.SettingChanged -= PostState;
        _precacheLater.Dispose();
        App.Updates.Changed -= PostState;
        App.Theme.Changed -= PostState;
        App.Replay.Changed -= PostState;
        App.Games.Changed -= PostState;
        App.Screenshots.Suspend(false);
        App.Replay.Suspend(false);
    }

    protected override void OnMessage(JsonElement msg)
    {
        var app = App;
        // A message without "type" gives null, which matches no case and is ignored.
        var type = msg.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;

        switch (type)
        {
            case "ready":
                PostState();
                return;

            case "set":
                // Here, unlike the other handlers, a missing key or a non-boolean value throws
                // from GetProperty or GetBoolean rather than being skipped.
                var key = msg.GetProperty("key").GetString();
                var value = msg.GetProperty("value").GetBoolean();
                var s = app.Settings;
                // Only the names listed are accepted. An unknown key returns before ApplySetting,
                // so nothing is applied.
                switch (key)
                {
                    case nameof(AppSettings.StartWithWindows): s.StartWithWindows = value; break;
                    case nameof(AppSettings.RunInBackground): s.RunInBackground = value; break;
                    case nameof(AppSettings.YouTubeAutoPlay): s.YouTubeAutoPlay = value; break;
                    case nameof(AppSettings.MiniPlayer): s.MiniPlayer = value; break;
                    case nameof(AppSettings.CallMini): s.CallMini = value; break;
                    case nameof(AppSettings.AutoUpdate): s.AutoUpdate = value; break;
                    case nameof(AppSettings.ExplorerSendTo): s.ExplorerSendTo = value; break;
                    case nameof(AppSettings.PzStatus): s.PzStatus = value; break;
                    case nameof(AppSettings.DashStatus): s.DashStatus = value; break;
                    case nameof(AppSettings.ShareGameActivity): s.ShareGameActivity = value; break;
                    case nameof(AppSettings.DiscordPresence): s.DiscordPresence = value; break;
                    case nameof(AppSettings.DiscordGames): s.DiscordGames = value; break;
                    case nameof(AppSettings.DiscordWatching): s.DiscordWatching = value; break;
                    case nameof(AppSettings.DiscordYouTube): s.DiscordYouTube = value; break;
                    case nameof(AppSettings.DiscordMusic): s.DiscordMusic = value; break;
                    case nameof(AppSettings.DiscordTitles): s.DiscordTitles = value; break;
                    case nameof(AppSettings.DiscordTimes): s.DiscordTimes = value; break;
                    case nameof(AppSettings.DiscordParty): s.DiscordParty = value; break;
                    case nameof(AppSettings.DiscordJoin): s.DiscordJoin = value; break;
                    case nameof(AppSettings.LichiiOwnControls): s.LichiiOwnControls = value; break;
                    case nameof(AppSettings.ShareShaders): s.ShareShaders = value; break;
                    case nameof(AppSettings.ReplayEnabled): s.ReplayEnabled = value; break;
                    case nameof(AppSettings.ReplayHubAudio): s.ReplayHubAudio = value; break;
                    case nameof(AppSettings.ReplayHdr): s.ReplayHdr = value; break;
                    default: return;
                }
                // The key equals the property name through nameof, so ApplySetting gets the same
                // name the setter used.
                app.ApplySetting(key!);
                return;

            case "set-choice":
                var setting = msg.TryGetProperty("key", out var settingEl) ? settingEl.GetString() : null;
                // A value that is missing or not a string becomes null, and every check below then
                // rejects it.
                var choice = msg.TryGetProperty("value", out var choiceEl) && choiceEl.ValueKind == JsonValueKind.String ? choiceEl.GetString() : null;
                switch (setting)
                {
                    case "ReplaySeconds":
                        // Only the fixed lengths pass. "45" parses but is rejected, while "30" is
                        // stored as 30.
                        if (!int.TryParse(choice, out var seconds) || seconds is not (15 or 30 or 60 or 120)) return;
                        app.Settings.ReplaySeconds = seconds;
                        break;
                    case "ReplayFps":
                        if (choice is not ("30" or "60")) return;
                        // int.Parse cannot fail here, because the pattern above already narrowed
                        // choice to "30" or "60".
                        app.Settings.ReplayFps = int.Parse(choice);
                        break;
                    case "ReplayResolution":
                        if (choice is not ("Native" or "2160p" or "1440p" or "1080p" or "720p")) return;
                        app.Settings.ReplayResolution = choice;
                        break;
                    case "ReplayCodec":
                        if (choice is not ("H.265" or "H.264")) return;
                        app.Settings.ReplayCodec = choice;
                        break;
                    case "PrecacheKeepHours":
                        if (choice is not ("24" or "48" or "168" or "0")) return;  // 0 = keep until deleted
                        app.Settings.PrecacheKeepHours = int.Parse(choice);
                        break;
                    default:
                        return;
                }
                app.ApplySetting(setting!);
                return;

            case "set-hotkey":
                {
                    // A missing "which", or any value other than "replay", means the screenshot
                    // hotkey.
                    var replay = msg.TryGetProperty("which", out var which) && which.GetString() == "replay";
                    // A missing or non-string value becomes "", which skips the checks below and
                    // stores an empty hotkey.
                    var txt = msg.TryGetProperty("value", out var txtEl) && txtEl.ValueKind == JsonValueKind.String ? txtEl.GetString()!.Trim() : "";
                    // Receiving the new shortcut ends recording, so both hotkeys are resumed even
                    // if the shortcut is rejected below.
                    app.Screenshots.Suspend(false);
                    app.Replay.Suspend(false);
                    if (txt.Length > 0)
                    {
                        // A null result means the combination is unusable; the error goes to the
                        // field of the hotkey being edited, and nothing is stored.
                        var hk = Screenshots.Hotkey.Parse(txt);
                        if (hk is null)
                        {
                            if (replay) PostState(replayHotkeyError: "That shortcut can't be used - add Ctrl, Alt or Win to a letter, number or F1-F12.");
                            else PostState(hotkeyError: "That shortcut can't be used - add Ctrl, Alt or Win to a letter, number or F1-F12.");
                            return;
                        }
                        // The text stored and compared from here on is the parsed hotkey's own
                        // string form, compared case-insensitively with the other shortcut.
                        txt = hk.ToString();
                        var other = replay ? app.Settings.ScreenshotHotkey : app.Settings.ReplayHotkey;
                        // The clash check only runs for a non-empty shortcut, so both hotkeys may
                        // be empty at the same time.
                        if (string.Equals(other, txt, StringComparison.OrdinalIgnoreCase))
                        {
                            if (replay) PostState(replayHotkeyError: "That's the other shortcut already.");
                            else PostState(hotkeyError: "That's the other shortcut already.");
                            return;
                        }
                    }
                    if (replay) app.Settings.ReplayHotkey = txt; else app.Settings.ScreenshotHotkey = txt;
                    app.ApplySetting(replay ? nameof(AppSettings.ReplayHotkey) : nameof(AppSettings.ScreenshotHotkey));
                    return;
                }

            case "hotkey-recording":
                {
                    // Only a JSON true suspends; false, a missing value or any other value
                    // resumes.
                    var on = msg.TryGetProperty("on", out var onEl) && onEl.ValueKind == JsonValueKind.True;
                    // Only the hotkey of the kind being recorded is suspended or resumed; the
                    // other is left as it is.
                    if (msg.TryGetProperty("which", out var which) && which.GetString() == "replay") app.Replay.Suspend(on);
                    else app.Screenshots.Suspend(on);
                    return;
                }

            case "screenshot":
                app.Screenshots.Start();
                return;

            case "open-clips":
                {
                    var folder = app.Replay.ClipsFolder;
                    // Creates the folder first so the shell has something to open; it does nothing
                    // if the folder already exists.
                    Directory.CreateDirectory(folder);
                    // With UseShellExecute the shell opens the folder. Start can return null,
                    // hence the ?., and the process is disposed at once because nothing waits on
                    // it.
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
                    return;
                }

            case "show-clips":
                app.ShowClips();
                return;

            case "precache-folder":
                ChoosePrecacheFolder();
                return;

            case "open-precache":
                Directory.CreateDirectory(app.Precache.Folder);
                Process.Start(new ProcessStartInfo(app.Precache.Folder) { UseShellExecute = true })?.Dispose();
                return;

            case "precache-remove-all":
                app.Precache.RemoveAll();
                PostState();
                return;

            case "switch-set":
                {
                    var switchKey = Str(msg, "key");
                    var val = Str(msg, "value");
                    // A missing key, a missing value or a false result from Set stores nothing and
                    // posts no state.
                    if (switchKey is null || val is null || !SwitchSettings.Set(switchKey, val)) return;
                    PostState();
                    return;
                }

            case "discord-join":
                // A missing id ignores the message; accept is true only for a JSON true.
                if (Str(msg, "id") is { } who) app.Discord.AnswerJoin(who, msg.TryGetProperty("accept", out var accept) && accept.ValueKind == JsonValueKind.True);
                return;

            case "lichii-open":
                app.Native.OpenLichii();
                return;

            case "game-set":
                {
                    var exe = Str(msg, "exe");
                    if (exe is null) return;
                    app.Games.SetOff(exe, msg.TryGetProperty("off", out var off) && off.ValueKind == JsonValueKind.True);
                    return;
                }

            case "game-rename":
                {
                    var exe = Str(msg, "exe");
                    if (exe is null) return;
                    app.Games.Rename(exe, Str(msg, "name"));
                    return;
                }

            case "game-add":
                {
                    var exe = Str(msg, "exe");
                    if (exe is null) return;
                    app.Games.Add(exe);
                    _running = null;            // pick from the current list again
                    return;
                }

            case "game-forget":
                {
                    var exe = Str(msg, "exe");
                    if (exe is null) return;
                    app.Games.Forget(exe);
                    return;
                }

            case "games-running":
                // The list of running programs is fetched only on this request, then held in
                // _running for every later post until a game is added.
                _running = app.Games.RunningPrograms();
                PostState();
                return;

            case "set-number":
                // AwayAfterMinutes is the only key accepted. The value is clamped to 0–1440, so
                // 2000 becomes 1440 and -5 becomes 0.
                if (msg.GetProperty("key").GetString() == nameof(AppSettings.AwayAfterMinutes))
                {
                    app.Settings.AwayAfterMinutes = Math.Clamp(msg.GetProperty("value").GetInt32(), 0, 1440);
                    app.ApplySetting(nameof(AppSettings.AwayAfterMinutes));
                }
                return;

            case "open-stream":
                app.Streams.ShowWindow();
                return;

            case "whats-new":
                app.ShowWhatsNew();
                return;

            case "set-theme":
                // A missing or non-string id changes nothing.
                if (msg.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    app.Main.SetTheme(id.GetString());
                return;

            case "edit-custom-theme":
                app.Main.EditCustomTheme();
                return;

            case "server":
                // On an invalid address the error travels in the state's "error" field, and the
                // stored server stays unchanged.
                if (!AppSettings.TryParseServerUrl(msg.GetProperty("value").GetString(), out var u))
                {
                    PostState(serverError: "That isn't a web address - it should look like https://media.hub.example");
                    return;
                }
                if (u != app.Settings.ServerUri)
                {
                    app.Settings.ServerUrl = u.GetLeftPart(UriPartial.Authority);
                    app.ApplySetting(nameof(AppSettings.ServerUrl));
                }
                // Posting even when nothing changed clears an earlier error and shows the page the
                // normalised address.
                PostState();
                return;

            case "call-layout":
                if (msg.TryGetProperty("reset", out var rst) && rst.ValueKind == JsonValueKind.True)
                {
                    // A reset passes an empty JsonElement together with true; otherwise the
                    // "patch" element is handed over unchanged.
                    app.ChangeCallLayout(default, true);
                    return;
                }
                if (msg.TryGetProperty("patch", out var patch)) app.ChangeCallLayout(patch);
                return;

            case "check-updates":
                // The check is not awaited; its result reaches the page through Updates.Changed,
                // which re-posts the state.
                app.Updates.CheckAsync(userAsked: true);
                return;

            case "install-update":
                app.Updates.InstallNow();
                return;
        }
    }

    void ChoosePrecacheFolder()
    {
        // The dialog opens in the current precache folder if that exists, and otherwise in the
        // user's Videos folder.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Where precached videos go",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = Directory.Exists(App.Precache.Folder) ? App.Precache.Folder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        // Cancelling, or an empty selection, leaves the setting as it was.
        if (dlg.ShowDialog(new ForegroundOwner()) != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
        var picked = Path.GetFullPath(dlg.SelectedPath);
        // the default folder is stored as no choice at all, so it keeps following the default
        App.Settings.PrecacheFolder = string.Equals(picked.TrimEnd('\\'), PrecacheFolderDefault, StringComparison.OrdinalIgnoreCase)
            ? null : picked;
        App.ApplySetting(nameof(AppSettings.PrecacheFolder));
    }

    /// <summary>
    /// Trailing backslashes are trimmed on both sides, so "D:\Cache\" and "D:\Cache" count as the
    /// default folder.
    /// </summary>
    string PrecacheFolderDefault => App.Precache.DefaultFolder.TrimEnd('\\');

    /// <summary>
    /// Builds the precache part of the state: the folder, whether it is the default (no stored
    /// choice), the bytes used and free, and one title-and-note line per item.
    /// </summary>
    object PrecacheState()
    {
        var p = App.Precache;
        return new
        {
            folder = p.Folder,
            @default = App.Settings.PrecacheFolder is null,
            usedGb = p.BytesOnDisk,
            freeGb = p.FreeBytes,
            items = p.Items.Select(i =>
            {
                var title = i.Title;
                string note;
                switch (i.State)
                {
                    case "done":
                        // Null means no removal is scheduled. With 5.7 hours left the note reads
                        // "removed in 5 h", and with 0.4 hours it reads "removed within the hour".
                        var rm = p.RemoveAtUtc(i);
                        var keep = rm is null ? "kept until you remove it"
                            : (rm.Value - DateTime.UtcNow).TotalHours < 1 ? "removed within the hour"
                            : $"removed in {Math.Floor((rm.Value - DateTime.UtcNow).TotalHours)} h";
                        note = $"{Downloads.PrecacheService.Gb(i.Size)} · {keep}";
                        break;
                    case "downloading":
                        // The percentage is floored, so 30 of 120 bytes shows 25%. Math.Max keeps
                        // a size of 0 from causing a division by zero.
                        note = $"downloading · {Math.Floor(i.Received * 100.0 / Math.Max(1L, i.Size))}% of {Downloads.PrecacheService.Gb(i.Size)}";
                        break;
                    case "queued": note = "waiting its turn"; break;
                    case "waiting": note = "carries on once AC-Server Hub is signed in"; break;
                    // Any state other than the four named is shown as unfinished, followed by the
                    // item's error text.
                    default: note = "didn't finish: " + i.Error; break;
                }
                return new { title, note };
            }).ToList(),
        };
    }

    /// <summary>
    /// Event handlers need a method with no parameters, and a method with only optional parameters
    /// does not convert to one, so this overload is the one subscribed.
    /// </summary>
    void PostState() => PostState(null, null, null);

    /// <summary>
    /// Sends the full snapshot every time. An error passed in appears only in this post; the next
    /// plain post drops serverError, and the hotkey errors fall back to the services' own errors.
    /// </summary>
    void PostState(string? serverError = null, string? hotkeyError = null, string? replayHotkeyError = null)
    {
        var app = App;
        var s = app.Settings;
        var u = app.Updates;
        // Stamped for every post, so any state post restarts the precache throttle window.
        _precachePosted = DateTime.UtcNow;
        // Times are sent as Unix milliseconds, with join-request times taken to be UTC and
        // last-played times converted to UTC first. "playing" is true only when the current game
        // is not the Hub and its path matches ignoring case. callLayout becomes an empty object
        // when it is unset, and goTo is null once its five seconds have passed.
        Post(new
        {
            type = "state",
            version = UpdateChecker.CurrentVersionText,
            settings = new
            {
                startWithWindows = s.StartWithWindows,
                runInBackground = s.RunInBackground,
                youTubeAutoPlay = s.YouTubeAutoPlay,
                miniPlayer = s.MiniPlayer,
                callMini = s.CallMini,
                autoUpdate = s.AutoUpdate,
                awayAfterMinutes = s.AwayAfterMinutes,
                explorerSendTo = s.ExplorerSendTo,
                pzStatus = s.PzStatus,
                dashStatus = s.DashStatus,
                shareGameActivity = s.ShareGameActivity,
                screenshotHotkey = s.ScreenshotHotkey,
                discordPresence = s.DiscordPresence,
                discordGames = s.DiscordGames,
                discordWatching = s.DiscordWatching,
                discordYouTube = s.DiscordYouTube,
                discordMusic = s.DiscordMusic,
                discordTitles = s.DiscordTitles,
                discordTimes = s.DiscordTimes,
                discordParty = s.DiscordParty,
                discordJoin = s.DiscordJoin,
                lichiiOwnControls = s.LichiiOwnControls,
                shareShaders = s.ShareShaders,
                replayEnabled = s.ReplayEnabled,
                replayHotkey = s.ReplayHotkey,
                replaySeconds = s.ReplaySeconds,
                replayResolution = s.ReplayResolution,
                replayFps = s.ReplayFps,
                replayHubAudio = s.ReplayHubAudio,
                replayCodec = s.ReplayCodec,
                replayHdr = s.ReplayHdr,
                precacheKeepHours = s.PrecacheKeepHours,
                server = s.ServerUri.GetLeftPart(UriPartial.Authority),
            },
            discord = new
            {
                connected = App.Discord.Connected, showing = App.Discord.Showing,
                requests = App.Discord.JoinRequests.Select(r => new
                {
                    id = r.Id, name = r.Name, avatar = r.Avatar,
                    at = new DateTimeOffset(DateTime.SpecifyKind(r.At, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                }).ToList(),
            },
            switchSettings = new
            {
                values = Games.SwitchSettings.Read(),
                choices = Games.SwitchSettings.Choices.Select(c => new
                {
                    key = c.Key, label = c.Label, hint = c.Hint,
                    options = c.Options.Select(o => new { value = o.Value, label = o.Name }),
                }),
                lichii = Games.DolphinTool.Installed(app.Options.DataDir, Games.DolphinTool.Lichii) is not null,
                isSwitch = app.Native.IsSwitch,
            },
            goTo = DateTime.UtcNow < _goPageUntil ? new { page = _goPage, n = _goN } : null,
            games = App.Games.Registered.Select(g => new
            {
                exe = g.Exe, file = Path.GetFileName(g.Exe),
                name = g.CustomName ?? g.Name, detected = g.Name,
                renamed = g.CustomName is not null, off = g.Off,
                added = g.Added,
                lastPlayed = g.LastPlayed is null ? (long?)null
                    : new DateTimeOffset(DateTime.SpecifyKind(g.LastPlayed.Value.ToUniversalTime(), DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                playing = App.Games.Current is { Hub: false } cur && string.Equals(cur.ExePath, g.Exe, StringComparison.OrdinalIgnoreCase),
            }).ToList(),
            running = _running?.Select(r => new { exe = r.Exe, file = Path.GetFileName(r.Exe), name = r.Name, title = r.Title }).ToList(),
            callLayout = (object?)s.CallLayout ?? new { },
            precache = PrecacheState(),
            writable = !app.Options.IsCustomDataDir,
            error = serverError,
            hotkeyError = hotkeyError ?? app.Screenshots.HotkeyError,
            replayHotkeyError = replayHotkeyError ?? app.Replay.HotkeyError,
            replay = new
            {
                describe = app.Replay.Describe(),
                recording = app.Replay.Recording,
                note = app.Replay.Note,
                error = app.Replay.Error,
                clips = app.Replay.ClipsFolder,
            },
            currentGame = app.Games.Current?.Name,
            theme = new
            {
                current = app.Theme.Current.Id,
                canChoose = app.Theme.CanChoose,
                themes = app.Theme.Catalog.Select(t => new { id = t.Id, name = t.Name, group = t.Group, about = t.About, colors = t.Colors }),
            },
            update = new
            {
                phase = u.State.ToString(),
                available = u.AvailableVersion?.ToString(3),
                progress = u.Progress,
                error = u.Error,
                lastChecked = u.LastCheckedUtc?.ToLocalTime().ToString("t"),
            },
        });
    }

    /// <summary>
    /// Gives the folder dialog the window that was in the foreground when this object was created,
    /// as its owner; a new instance is made for each dialog.
    /// </summary>
    sealed class ForegroundOwner : System.Windows.Forms.IWin32Window
    {
        [DllImport("user32.dll")]
        static extern nint GetForegroundWindow();

        /// <summary>
        /// Read once, when the object is constructed; GetForegroundWindow returns zero when no
        /// window is in the foreground.
        /// </summary>
        public nint Handle { get; } = GetForegroundWindow();
    }
}
