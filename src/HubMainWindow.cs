using System.Net;
using System.Text.Json;

namespace HubDesktop;

/// <summary>
/// The C# side of the browser's main window: what the window shows and does is the browser's, this
/// side asks it to show, hide and post to the page, and keeps the state the browser reports.
/// </summary>
internal sealed class HubMainWindow
{
    private readonly HubApp _app;

    public HubMainWindow(HubApp app) => _app = app;

    public string? ElectronVersion { get; private set; }
    public string? ChromeVersion { get; private set; }
    /// <summary>The page has loaded and can take messages.</summary>
    public bool PageReady { get; private set; }
    /// <summary>The window is on screen (not hidden to the tray).</summary>
    public bool Visible { get; private set; }
    /// <summary>The window is on screen and has the focus.</summary>
    public bool IsShowing { get; private set; }
    /// <summary>The user has touched the window lately, so an update shouldn't restart it now.</summary>
    public bool IsInUse { get; private set; }
    public bool InCall { get; private set; }
    public string CallWith { get; private set; } = "";
    public int? BrowserProcessId => _app.Browser.ProcessId;

    /// <summary>Handles the events that are about the main window; false for the others.</summary>
    public bool OnEvent(string name, JsonElement msg)
    {
        switch (name)
        {
            case "versions":
                ElectronVersion = HubApp.Str(msg, "electron");
                ChromeVersion = HubApp.Str(msg, "chrome");
                return true;
            case "main-state":
                Visible = Flag(msg, "visible");
                IsShowing = Visible && Flag(msg, "focused");
                IsInUse = Flag(msg, "inUse");
                return true;
            case "page-ready":
                PageReady = true;
                foreach (var (type, fields) in _waiting) Post(type, fields);
                _waiting.Clear();
                return false;
            case "page-gone":
                PageReady = false;
                return false;
            case "page-failed":
                PageReady = false;
                _app.Browser.Send(new { cmd = "main-html", html = OfflinePage.Html(_app.Settings.ServerUri) });
                return true;
            case "call-state":
                InCall = Flag(msg, "inCall");
                CallWith = HubApp.Str(msg, "with") ?? "";
                _app.Streams.OnCallChanged(InCall);
                return true;
        }
        return false;
    }

    private static bool Flag(JsonElement msg, string name) => msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>A new browser process starts with a fresh page.</summary>
    public void OnConnected()
    {
        PageReady = false;
        if (_shown) _app.Browser.Send(new { cmd = "main-show" });
    }

    private bool _shown;

    /// <summary>Shows the window at start (unless started in the background).</summary>
    public void Show()
    {
        _shown = true;
        _app.Browser.Send(new { cmd = "main-show" });
    }

    /// <summary>Brings the window forward from the tray or from behind other windows.</summary>
    public void ShowFromTray()
    {
        _shown = true;
        _app.Browser.AllowForeground();
        _app.Browser.Send(new { cmd = "main-show" });
    }

    /// <summary>"Close": to the tray when the app runs in the background, otherwise it quits.</summary>
    public void CloseWindow()
    {
        if (!_app.Settings.RunInBackground) { _app.Exit(); return; }
        _shown = false;
        _app.Browser.Send(new { cmd = "main-close" });
        if (!_app.Settings.TrayHintShown)
        {
            _app.Settings.TrayHintShown = true;
            _app.Settings.Save();
            _app.Notifier.ShowInfo("AC-Server Hub is still running", "It's in the tray - right-click its icon to quit.");
        }
    }

    private readonly List<(string Type, Dictionary<string, object?> Fields)> _waiting = [];

    /// <summary>Posts what the page itself must act on (open a tab, a game, a link) once it is ready:
    /// a fresh page would miss it before then.</summary>
    public void PostToPage(string type, Dictionary<string, object?> fields)
    {
        if (PageReady) Post(type, fields);
        else _waiting.Add((type, fields));
    }

    /// <summary>Posts a message to the main page.</summary>
    public void Post(string type, Dictionary<string, object?> fields)
    {
        fields["type"] = type;
        _app.Browser.Send(fields);
    }

    public void PostPlayer(string type, Dictionary<string, object?> fields) => Post(type, fields);

    public void ShowNotice(string title, string text) => Post("notice", new() { ["title"] = title, ["text"] = text });
    public void ToggleSidebar() => Post("toggle-sidebar", []);
    public void SetTheme(string? id) => Post("set-theme", new() { ["id"] = id });
    public void EditCustomTheme() { ShowFromTray(); PostToPage("edit-custom-theme", []); }
    public void ShowDownloads() { ShowFromTray(); PostToPage("go", new() { ["tab"] = "downloads" }); }
    public void JoinParty(string room) { ShowFromTray(); PostToPage("join-party", new() { ["room"] = room }); }
    public void PostSendTargetsRequest() => Post("send-targets-request", []);

    public void GoToTab(string tab)
    {
        ShowFromTray();
        PostToPage("go", new() { ["tab"] = tab });
    }

    public void PostStreamState() => Post("stream-state", new()
    {
        ["state"] = _app.Streams.StateName,
        ["active"] = _app.Streams.IsActive,
    });

    /// <summary>Hands files to the page (a chat, the shared files, music); null when it took them,
    /// else the reason it couldn't.</summary>
    public async Task<string?> SendFilesToPageAsync(IReadOnlyList<string> files, Dictionary<string, object?> target, bool requireVisible)
    {
        try
        {
            await _app.Browser.RequestAsync(new()
            {
                ["cmd"] = "send-files",
                ["files"] = files,
                ["target"] = target,
                ["requireVisible"] = requireVisible,
            }, TimeSpan.FromSeconds(30));
            return null;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            return ex.Message;
        }
    }

    /// <summary>The browser's cookies for the server, where the signed-in session lives.</summary>
    public async Task<CookieContainer> GetServerCookiesAsync()
    {
        var server = _app.Settings.ServerUri;
        var reply = await _app.Browser.RequestAsync(new() { ["cmd"] = "get-cookies", ["url"] = server.ToString() }, TimeSpan.FromSeconds(15));
        var jar = new CookieContainer();
        if (reply.TryGetProperty("cookies", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var c in list.EnumerateArray())
            {
                if (HubApp.Str(c, "name") is not { } name) continue;
                try
                {
                    var domain = HubApp.Str(c, "domain") is { Length: > 0 } d ? d.TrimStart('.') : server.Host;
                    jar.Add(new Cookie(name, HubApp.Str(c, "value") ?? "", HubApp.Str(c, "path") ?? "/", domain));
                }
                catch (CookieException) { }
            }
        return jar;
    }

    /// <summary>Puts cookies that a call changed back into the browser.</summary>
    public void SetServerCookies(CookieContainer cookies)
    {
        var server = _app.Settings.ServerUri;
        var list = cookies.GetCookies(server).Cast<Cookie>()
            .Select(c => new { name = c.Name, value = c.Value, domain = c.Domain, path = c.Path, secure = c.Secure, httpOnly = c.HttpOnly })
            .ToList();
        _ = SendCookiesAsync(server, list);
    }

    private async Task SendCookiesAsync(Uri server, object cookies)
    {
        try { await _app.Browser.RequestAsync(new() { ["cmd"] = "set-cookies", ["url"] = server.ToString(), ["cookies"] = cookies }, TimeSpan.FromSeconds(15)); }
        catch (Exception ex) { Log.Error("setting cookies", ex); }
    }

    public string DescribeState() =>
        $"page {(PageReady ? "ready" : "not ready")}, {(Visible ? IsShowing ? "focused" : "visible" : "hidden")}"
        + (InCall ? ", in a call" : "") + (_app.Browser.IsConnected ? "" : ", browser not connected");
}
