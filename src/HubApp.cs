using System.Net;
using System.Text.Json;
using System.Windows.Forms;
using HubDesktop.Streaming;

namespace HubDesktop;

/// <summary>
/// The running program: loads the settings, builds every service, starts the browser, routes what the
/// browser, a second launch and the notifications ask for, and tears it all down on exit.
/// </summary>
internal sealed class HubApp : ApplicationContext
{
    private readonly SingleInstance _single;
    /// <summary>A control made on the UI thread only so that other threads can queue work onto it.</summary>
    private readonly Control _ui = new();
    /// <summary>One open window per window id: asking again focuses it.</summary>
    private readonly Dictionary<string, PageWindow> _windows = [];
    private readonly PowerThrottling? _power;
    /// <summary>Asks the Hub for its PCs now and then: the menu's "Remote PCs" shows while the Hub lets this user
    /// see them, and the other PCs are listened to.</summary>
    private readonly System.Threading.Timer _remotePoll;
    private bool _disposed;

    public LaunchOptions Options { get; }
    public AppSettings Settings { get; }
    public BrowserHost Browser { get; }
    public HubMainWindow Main { get; }
    public ThemeState Theme { get; }
    public Notifier Notifier { get; }
    public Tray Tray { get; }
    public MenuBar? MenuBar { get; private set; }
    public UpdateManager Updates { get; }
    public ServerNews? News { get; }
    public ServerNews? AndroidNews { get; }
    public StreamService Streams { get; }
    public HubDesktop.Screenshots.ScreenshotService Screenshots { get; }
    public HubDesktop.Replay.ReplayService Replay { get; }
    public HubDesktop.Games.GameDetector Games { get; }
    public HubDesktop.Games.GameLauncher Native { get; }
    public DiscordPresence Discord { get; }
    public HubDesktop.Downloads.PrecacheService Precache { get; }
    public HubDesktop.Downloads.DownloadsService Downloads { get; }
    public HubDesktop.Downloads.EncodeDownloadService? Encodes { get; }
    public HubDesktop.Player.PlayerService Player { get; }
    public SendFiles SendFiles { get; }
    public HubDesktop.Remote.RemoteViewer RemoteViewer { get; }
    public HubDesktop.Remote.RemoteTransfers RemoteTransfers { get; }
    public HubDesktop.Remote.RemoteHostAgent RemoteHost { get; }
    public HubDesktop.RemoteDesktop.RemoteDesktopService RemoteDesktop { get; }

    /// <summary>True once shutdown has begun, so late callbacks stop starting work.</summary>
    public bool Exiting { get; private set; }

    /// <summary>Raised after <see cref="ApplySetting"/> has saved and applied a change.</summary>
    public event Action? SettingChanged;

    public HubApp(LaunchOptions options, SingleInstance single)
    {
        Options = options;
        _single = single;
        _ui.CreateControl();
        _ = _ui.Handle;
        AppIdentity.Apply(options);
        Settings = AppSettings.Load(options.DataDir);
        // Load's migrations go by the release this profile last ran; after an upgrade, What's new is due.
        if (Settings.LastRunVersion != UpdateChecker.CurrentVersionText)
        {
            Settings.WhatsNewPending |= Settings.LastRunVersion != null;
            Settings.LastRunVersion = UpdateChecker.CurrentVersionText;
            Settings.Save();
        }

        // The browser first: almost every service posts to it. Program already checked that it exists.
        Browser = BrowserHost.Create(this)!;
        Main = new HubMainWindow(this);
        Theme = new ThemeState();
        Notifier = new Notifier(options.DataDir);
        Updates = new UpdateManager(this);
        News = new ServerNews(this);
        AndroidNews = new ServerNews(this, "ACServerHubAndroidNews.json", android: true);
        Streams = new StreamService(this);
        Screenshots = new HubDesktop.Screenshots.ScreenshotService(this);
        Replay = new HubDesktop.Replay.ReplayService(this);
        Games = new HubDesktop.Games.GameDetector(this);
        Native = new HubDesktop.Games.GameLauncher(this);
        Discord = new DiscordPresence(this);
        Games.Changed += Discord.Update;
        Games.Changed += PostPlaying;
        Precache = new HubDesktop.Downloads.PrecacheService(this);
        Encodes = new HubDesktop.Downloads.EncodeDownloadService(this);
        Downloads = new HubDesktop.Downloads.DownloadsService(this);
        Player = new HubDesktop.Player.PlayerService(this);
        SendFiles = new SendFiles(this);
        RemoteViewer = new HubDesktop.Remote.RemoteViewer(this);
        RemoteTransfers = new HubDesktop.Remote.RemoteTransfers(this);
        RemoteHost = new HubDesktop.Remote.RemoteHostAgent(this);
        RemoteDesktop = new HubDesktop.RemoteDesktop.RemoteDesktopService(this);
        MenuBar = new MenuBar(this);
        Tray = new Tray(this);

        Browser.EventReceived += OnBrowserEvent;
        Browser.Connected += Main.OnConnected;
        Notifier.Clicked += OnNotificationClick;
        Notifier.Replied += (to, text) => Browser.Send(new { type = "notify-reply", to, text });
        // The news poll from their own timers; the menu's news button follows what they find.
        News.Changed += MenuBar.Update;
        AndroidNews.Changed += MenuBar.Update;
        _single.CommandReceived += command => RunOnUi(() => OnCommand(command));
        _power = new PowerThrottling();

        if (!Settings.BrowserMigrated) _ = BrowserMigration.RunAsync(this, Browser);
        else BrowserMigration.TidyUp(this);
        NativeMessaging.Register(options);
        ApplyAutostart();
        if (options.SendFiles is { Count: > 0 } files) SendFiles.Add(files);

        if (!options.Background) Main.Show();
        if (!options.Background && Settings.WhatsNewPending)
        {
            ShowWhatsNew(userInitiated: false);
            Settings.WhatsNewPending = false;
            Settings.Save();
        }
        Browser.Start();
        Updates.Start();
        RemoteHost.Apply();
        _remotePoll = new System.Threading.Timer(_ => _ = RemoteViewer.HostsAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(15));
        // The same flags as a second launch forwards; what is for the page waits until it is ready.
        if (options.InstanceCommand() is { } first and not "show" && !first.StartsWith("send ", StringComparison.Ordinal))
            OnCommand(first);
    }

    /// <summary>Queues the action onto the UI thread, always after the current message, from any thread.
    /// Its failure is logged (Mono doesn't raise ThreadException for a queued action).</summary>
    public void RunOnUi(Action action)
    {
        try
        {
            _ui.BeginInvoke(() =>
            {
                try { action(); }
                catch (Exception ex) { HubDesktop.Log.Error("UI thread", ex); }
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            // the UI is gone: shutting down
        }
    }

    public void Log(string text) => HubDesktop.Log.Info(text);

    /// <summary>A command from a second launch (LaunchOptions.InstanceCommand) or the Chrome extension.</summary>
    private void OnCommand(string command)
    {
        Log("command: " + (command.Length > 80 ? command[..80] + "…" : command));
        var space = command.IndexOf(' ');
        var verb = space < 0 ? command : command[..space];
        var arg = space < 0 ? "" : command[(space + 1)..];
        switch (verb)
        {
            case "show": Main.ShowFromTray(); break;
            case "youtube" when arg.Length > 0: Main.ShowFromTray(); Main.PostToPage("open-youtube", new() { ["value"] = arg }); break;
            case "send":
                try
                {
                    if (JsonSerializer.Deserialize<string[]>(arg) is { } files) SendFiles.Add(files);
                }
                catch (JsonException) { }
                break;
            // Any local program can write to the pipe, so the ids are checked again here.
            case "game" when LaunchOptions.IsGameId(arg): Main.ShowFromTray(); Main.PostToPage("open-game", new() { ["id"] = arg }); break;
            case "room" when LaunchOptions.IsGameId(arg): Main.ShowFromTray(); Main.PostToPage("open-room", new() { ["id"] = arg }); break;
            case "go" when LaunchOptions.IsTabId(arg): Main.GoToTab(arg); break;
            case "stream": Streams.ShowWindow(); break;
            case "preferences": ShowSettings(LaunchOptions.IsTabId(arg) ? arg : null); break;
            case "clips": ShowClips(); break;
            case "couch": Main.GoToTab("couch"); break;
            case "remote": ShowRemote(); break;
        }
    }

    /// <summary>The browser's events (DESIGN's table): each goes to its handler.</summary>
    private void OnBrowserEvent(string name, JsonElement msg)
    {
        try
        {
            if (Main.OnEvent(name, msg)) return;
            switch (name)
            {
                case "page-ready":
                    Screenshots.OnPageReady();
                    PostPlaying();
                    break;
                case "page-gone": MenuBar?.OnPageGone(); break;
                case "page-tabs": MenuBar?.OnPageTabs(msg); break;
                case "menu-click" when Str(msg, "id") is { } id: MenuBar?.OnClick(id); break;
                case "theme": Theme.OnPage(msg); break;
                case "call-layout":
                    if (msg.TryGetProperty("reset", out var reset) && reset.ValueKind == JsonValueKind.True) ChangeCallLayout(default, true);
                    else if (msg.TryGetProperty("patch", out var patch)) ChangeCallLayout(patch);
                    break;
                case "notify": Notifier.Show(msg.Deserialize<HubNotification>(Json)!); break;
                case "notify-remove" when Str(msg, "tag") is { } tag: Notifier.Remove(tag); break;
                case "notify-clear": Notifier.ClearAll(); break;
                case "reply-result" when Str(msg, "to") is { } to:
                    Notifier.OnReplyResult(to, msg.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True);
                    break;
                case "now-playing": Discord.OnNowPlaying(msg); break;
                case "party-state": Discord.OnPartyState(msg); break;
                case "send-targets" when msg.TryGetProperty("users", out var users): SendFiles.OnPageTargets(users); break;
                case "download-progress": Downloads.OnBrowserProgress(msg); break;
                case "downloads-shown": Downloads.PageCanShow = true; Downloads.PostState(); break;
                case "downloads-action" when Str(msg, "key") is { } key && Str(msg, "action") is { } action: Downloads.Act(key, action); break;
                case "precache-add": Precache.Add(msg); break;
                case "precache-pass": Precache.SetPass(msg); break;
                case "encode-start": Encodes?.Start(msg); break;
                case "player-open": Player.Open(msg); break;
                case "player-command": Player.Command(msg); break;
                case "rdp-open": RemoteDesktop.Open(msg.TryGetProperty("fullScreen", out var fs) && fs.ValueKind == JsonValueKind.True); break;
                case "rdp-fullscreen": RemoteDesktop.FullScreen(); break;
                case "rdp-close": RemoteDesktop.Close(); break;
                case "game-play": Native.Play(msg); break;
            }
        }
        catch (Exception ex) { HubDesktop.Log.Error("browser event " + name, ex); }
    }

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static string? Str(JsonElement msg, string name) =>
        msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A click on one of our notices or notifications, by the kind that raised it.</summary>
    private void OnNotificationClick(NotificationClick click)
    {
        switch (click.Kind)
        {
            case "chat":
                Main.ShowFromTray();
                if (click.From != null) Main.PostToPage("open-chat", new() { ["from"] = click.From, ["call"] = click.Call, ["action"] = click.Action });
                break;
            case "update": Updates.InstallNow(); break;
            case "stream": Streams.ShowWindow(); break;
            case "download": Downloads.ShowLast(); break;
            case "download-failed": Downloads.Show(); break;
            case var k when k.StartsWith("discord-join:", StringComparison.Ordinal) && click.Action == "button": Discord.AcceptJoin(k["discord-join:".Length..]); break;
            default: Main.ShowFromTray(); break;
        }
    }

    /// <summary>Saves the settings, applies the one that changed, and tells whoever shows them.</summary>
    public void ApplySetting(string name)
    {
        Settings.Save();
        switch (name)
        {
            case nameof(AppSettings.StartWithWindows) or nameof(AppSettings.ExplorerSendTo): ApplyAutostart(); break;
            case nameof(AppSettings.AutoUpdate): Updates.OnAutoUpdateChanged(); break;
            case nameof(AppSettings.ScreenshotHotkey): Screenshots.ApplyHotkey(); break;
            case nameof(AppSettings.PrecacheKeepHours) or nameof(AppSettings.PrecacheFolder): Precache.OnSettingsChanged(); break;
            // The server is one of the browser's launch arguments: it is asked to quit, and comes
            // back with the new one when BrowserHost starts it again.
            case nameof(AppSettings.ServerUrl): Browser.Send(new { cmd = "quit" }); break;
            case nameof(AppSettings.ShareGameActivity): Discord.Update(); PostPlaying(); break;
            case var d when d.StartsWith("Discord", StringComparison.Ordinal): Discord.Update(); break;
            case var r when r.StartsWith("Replay", StringComparison.Ordinal) || r == nameof(AppSettings.AwayAfterMinutes): Replay.Apply(); break;
        }
        // The page keeps its own copy of the settings it uses (tab order, players, status bars...).
        Main.Post("setting", new() { ["name"] = name, ["value"] = typeof(AppSettings).GetProperty(name)?.GetValue(Settings) });
        SettingChanged?.Invoke();
        MenuBar?.Update();
    }

    /// <summary>The autostart and Send To entries follow the settings. A custom data dir (a test
    /// profile) registers nothing, as NativeMessaging.Register does.</summary>
    private void ApplyAutostart()
    {
        if (Options.IsCustomDataDir) return;
        Autostart.Apply(Settings.StartWithWindows);
        Autostart.ApplySendTo(Settings.ExplorerSendTo);
    }

    /// <summary>The page shows contacts the game being played: its name, or null when none is or the switch is off.</summary>
    private void PostPlaying() => Main.Post("playing", new() { ["name"] = Settings.ShareGameActivity ? Games.Current?.Name : null });

    /// <summary>Merges a patch into the call-stage layout, or puts it back to its defaults.</summary>
    public void ChangeCallLayout(JsonElement patch, bool reset = false)
    {
        // A reset replaces the layout: merged, the reset patch would keep every other setting.
        Settings.CallLayout = reset ? CallLayout.Reset() : CallLayout.Merge(Settings.CallLayout, patch);
        Settings.Save();
        Main.Post("call-layout", new() { ["layout"] = Settings.CallLayout });
        SettingChanged?.Invoke();
    }

    /// <summary>Opens a window, or focuses it when it is already open.</summary>
    private void Open<T>(string id, Func<T> create, Action<T> open) where T : PageWindow
    {
        if (_windows.TryGetValue(id, out var existing)) { existing.Focus(); return; }
        var window = create();
        _windows[id] = window;
        window.Closed += () => _windows.Remove(id);
        open(window);
    }

    /// <summary>Opens Preferences, or focuses it, on the given page when one is named.</summary>
    public void ShowSettings(string? page = null)
    {
        Open("settings", () => new SettingsWindow(this), w => w.Open());
        if (page != null) ((SettingsWindow)_windows["settings"]).GoTo(page);
    }
    public void ShowAbout() => Open("about", () => new AboutWindow(this), w => w.Open());
    public void ShowUpdates() => Open("updates", () => new UpdatesWindow(this), w => w.Open());
    public void ShowClips() => Open("clips", () => new HubDesktop.Replay.ClipsWindow(this), w => w.Open());
    public void ShowRemote() => Open("remote", () => new HubDesktop.Remote.RemoteWindow(this), w => w.Open());

    /// <summary>What's new on the app tab (the update's notes and the server news). <paramref name="showNews"/>:
    /// the caller takes the user to the server news too, so they count as seen. <paramref name="userInitiated"/>
    /// false (the About window's link) brings an open window forward on whichever tab it shows.</summary>
    public void ShowWhatsNew(bool showNews = false, bool userInitiated = true)
    {
        if (showNews) News?.MarkSeen();
        ShowWhatsNewOn(userInitiated ? "app" : null);
    }

    /// <summary>The news button: What's new on the tab of the newest unseen news, which then counts as seen.
    /// The other feed keeps its own marker, so its news stay new.</summary>
    public void ShowNewsWhatsNew()
    {
        var android = AndroidNews?.NewestUnseen is { } a && !(News?.NewestUnseen >= a);
        (android ? AndroidNews : News)?.MarkSeen();
        ShowWhatsNewOn(android ? "android" : "app");
    }

    /// <summary>Opens What's new on the tab, or switches the open one to it (null keeps its tab).</summary>
    private void ShowWhatsNewOn(string? tab)
    {
        if (_windows.TryGetValue("whatsnew", out var open)) ((WhatsNewWindow)open).ShowTab(tab!);
        Open("whatsnew", () => new WhatsNewWindow(this, tab ?? "app"), w => w.Open());
    }

    /// <summary>Ends the program. <paramref name="askFirst"/> asks before cutting a stream or a
    /// download short; <paramref name="persistAutostart"/> keeps the autostart entry as set.</summary>
    public void Exit(bool askFirst = true, bool persistAutostart = true)
    {
        if (Exiting) return;
        if (askFirst && (Streams.IsActive || Downloads.Busy)
            && MessageBox.Show("A stream or a download is still running. Quit AC-Server Hub anyway?", "AC-Server Hub",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Exiting = true;
        Log("exiting");
        if (persistAutostart) ApplyAutostart();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            Exiting = true;
            // A downloaded update installs as the program closes (with Automatic updates on).
            Try(Updates.InstallOnExit);
            foreach (var window in _windows.Values.ToList()) Try(window.Close);
            Try(RemoteDesktop.Close);
            Try(_remotePoll.Dispose);
            foreach (var service in new IDisposable?[]
            {
                Tray, RemoteHost, RemoteTransfers, RemoteViewer, Player, Encodes, Precache,
                Discord, Native, Games, Replay, Screenshots, Streams, News, AndroidNews, Updates, _power, Browser,
            })
                if (service != null) Try(service.Dispose);
            Try(_ui.Dispose);
            HubDesktop.Log.Info("exited");
        }
        base.Dispose(disposing);
    }

    private static void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { HubDesktop.Log.Error("shutting down", ex); }
    }
}
