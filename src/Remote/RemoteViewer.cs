using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace HubDesktop.Remote;

/// <summary>
/// The Hub's registry of other PCs, and the signal that wakes them. Everything here asks the Hub with this
/// app's signed-in session; when the Hub refuses, the caller gets the Hub's own words for it.
/// </summary>
internal sealed partial class RemoteViewer : IDisposable
{
    /// <summary>
    /// Owned by the app, which outlives this viewer; nothing here disposes it.
    /// </summary>
    private readonly HubApp _app;
    /// <summary>
    /// Host id to the token that stops its listening loop. Guarded by a lock on the dictionary
    /// itself, because HostsAsync can be awaited from more than one place and Listen runs on
    /// whatever thread resumes it.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _listening = [];

    public RemoteViewer(HubApp app) => _app = app;

    /// <summary>False until the Hub has answered the hosts list successfully; the menu is told whenever this
    /// changes.</summary>
    public bool Available { get; private set; }
    /// <summary>
    /// Raised on the UI thread, after the menu bar has been updated, and only when Available
    /// actually flips.
    /// </summary>
    public event Action? Changed;

    // ---- building pages ----

    private async Task<HttpClient> HttpAsync()
    {
        // The cookies too: they carry the signed-in session, so without them every /api/remote/ call is
        // anonymous and the Hub refuses it.
        var cookies = await _app.Main.GetServerCookiesAsync();
        // A fresh client per call, so each request carries the cookies as they are right now
        // rather than as they were when an earlier client was built.
        return new HttpClient(new HttpClientHandler { CookieContainer = cookies })
        {
            // Paths below are relative with no leading slash, so they resolve under any path
            // ServerUri already carries, as long as that ends in a slash.
            BaseAddress = _app.Settings.ServerUri,
            Timeout = TimeSpan.FromSeconds(25),
        };
    }

    /// <summary>
    /// Never null in practice: a non-empty "error" string from the body, otherwise a fixed message
    /// chosen by status code.
    /// </summary>
    private static async Task<string?> ErrorAsync(HttpResponseMessage res)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and falls through to the status-code
            // message below.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (JsonException) { }
        // 401 and 403 both read as "not an admin". Any other status is shown as its bare number,
        // for example "The Hub said 500."
        return res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? "Only Hub admins can do that."
            : $"The Hub said {(int)res.StatusCode}.";
    }

    /// <summary>The hosts the Hub knows, listening to every one of them but this PC. Null when the Hub is out
    /// of reach or refuses - there's simply nothing to show, but that can't be allowed to blow up the menu
    /// it's opened from.</summary>
    public async Task<JsonElement?> HostsAsync()
    {
        try
        {
            using var http = await HttpAsync();
            using var res = await http.GetAsync("api/remote/hosts");
            // Only a change between the previous answer and this one gets reported, so polling
            // doesn't repaint the menu on every call.
            var online = Available;
            Available = res.IsSuccessStatusCode;
            // The await may resume off the UI thread, so the menu and the subscribers are reached
            // through RunOnUi.
            if (online != Available) _app.RunOnUi(() => { _app.MenuBar.Update(); Changed?.Invoke(); });
            // A refusal closes every listening connection as well as hiding the list.
            if (!res.IsSuccessStatusCode) { Listen([]); return null; }
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Cloned because the document is disposed when this method returns, and the element
            // outlives it.
            var hosts = doc.RootElement.Clone();

            // This PC isn't listened to - it's the one running this app.
            Listen(hosts.EnumerateArray().Select(h => h.TryGetProperty("id", out var id) ? id.GetString() : null)
                .Where(i => i != null && i != _app.Settings.RemoteHostId).Select(i => i!).ToList());
            // A transport, timeout or parse failure returns null without touching Available or the
            // listeners, so they keep their last state.
            return hosts;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>One open listening connection per host being offered, closed as the list changes - nobody
    /// who stops caring about a PC holds a connection to it.</summary>
    private void Listen(IReadOnlyCollection<string> ids)
    {
        lock (_listening)
        {
            // Materialised with ToList first, because removing entries while enumerating Keys
            // would throw.
            foreach (var id in _listening.Keys.Where(k => !ids.Contains(k)).ToList())
            { _listening[id].Cancel(); _listening.Remove(id); }
            foreach (var id in ids)
            {
                // A host already being listened to keeps its connection; it is never restarted
                // just because the list was fetched again.
                if (_listening.ContainsKey(id)) continue;
                // The token is captured here so the closure keeps the right one even after this
                // id's entry is replaced.
                var stop = _listening[id] = new CancellationTokenSource();
                // Detached on purpose - its returned task is never read anywhere.
                _ = Task.Run(() => ListenAsync(id, stop.Token));
            }
        }
    }

    // ---- requests ----

    /// <summary>One wake/forget request. Null on success; otherwise the Hub's own words for what
    /// went wrong.</summary>
    private async Task<string?> SendAsync(HttpMethod method, string path)
    {
        try
        {
            using var http = await HttpAsync();
            using var req = new HttpRequestMessage(method, path);
            using var res = await http.SendAsync(req);
            // A delete that finds nothing counts as done: the host is gone either way.
            return res.IsSuccessStatusCode || (method == HttpMethod.Delete && res.StatusCode == HttpStatusCode.NotFound)
                ? null
                : await ErrorAsync(res);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Parse failures aren't caught here, because ErrorAsync swallows its own.
            return "The Hub can't be reached - try again.";
        }
    }

    /// <summary>The remote desktops the Hub offers as a JSON array. Null means "nothing to offer" - the
    /// group just doesn't show.</summary>
    public async Task<JsonElement?> TargetsAsync()
    {
        try
        {
            using var http = await HttpAsync();
            using var res = await http.GetAsync("api/remote-desktop/targets");

            // The content type matters here: a Hub without this route can answer with a page instead,
            // which IsSuccessStatusCode alone can't tell apart from a real list.
            if (!res.IsSuccessStatusCode || res.Content.Headers.ContentType?.MediaType != "application/json")
                return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // A JSON body that isn't an array (an object, for instance) is treated the same as
            // having no route.
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// hostId is put into the path as given, with no escaping.
    /// </summary>
    public Task<string?> WakeAsync(string hostId) => SendAsync(HttpMethod.Post, $"api/remote/hosts/{hostId}/wake");

    public Task<string?> ForgetAsync(string hostId) => SendAsync(HttpMethod.Delete, $"api/remote/hosts/{hostId}");

    /// <summary>
    /// An empty list cancels and removes every listener.
    /// </summary>
    public void Dispose() => Listen([]);
}

/// <summary>
/// The Remote PCs window. Page messages: connect {id, name, target}, wake {id}, forget {id},
/// send-files {id}, send-from-host, transfer-cancel/transfer-retry/transfer-show {id},
/// set {key, value}, open-folder, ready (the page is listening), refresh.
/// </summary>
internal sealed class RemoteWindow : PageWindow
{
    public RemoteWindow(HubApp app) : base(app, "remote")
    {
        // Unsubscribed again in OnClosing. Without that, the long-lived services would keep this
        // window alive and keep posting to it.
        App.RemoteViewer.Changed += PostState;
        App.RemoteHost.Changed += PostState;
        App.RemoteTransfers.Changed += PostState;
    }

    public void Open() => Open("remote.html", "Remote PCs - AC-Server Hub", 720, 680, true, 560, 420);

    protected override void OnClosing()
    {
        App.RemoteViewer.Changed -= PostState;
        App.RemoteHost.Changed -= PostState;
        App.RemoteTransfers.Changed -= PostState;
    }

    private readonly Dictionary<string, string> _notes = [];

    /// <summary>Per-host lines on the page, and which of them report a failure.</summary>
    private readonly HashSet<string> _bad = [];
    /// <summary>
    /// Null or empty clears the host's line. A later non-bad note also clears an earlier failure
    /// mark.
    /// </summary>
    private void Note(string id, string? text, bool bad = false)
    {
        if (string.IsNullOrEmpty(text)) { _notes.Remove(id); _bad.Remove(id); }
        else { _notes[id] = text; if (bad) _bad.Add(id); else _bad.Remove(id); }
        PostState();
    }

    /// <summary>The This-PC block's own note - the send-from-host error (send-files is per-host and lives
    /// there instead).</summary>
    private string _hostNote = "";
    private bool _hostNoteBad;
    private void HostNote(string text, bool bad = false)
    {
        _hostNote = text;
        _hostNoteBad = bad;
        PostState();
    }

    /// <summary>The host being connected to, while that's under way.</summary>
    private string? _connecting;

    /// <summary>The last lists fetched from the Hub.</summary>
    private JsonElement? _hosts;
    private JsonElement? _targets;
    /// <summary>
    /// async void, so exceptions are not observed. Both fetches swallow their expected failures and
    /// return null, and a null list is posted as [].
    /// </summary>
    private async void Refresh()
    {
        // Sequential on purpose: HostsAsync updates Available and the listeners, and TargetsAsync
        // doesn't depend on that.
        _hosts = await App.RemoteViewer.HostsAsync();
        _targets = await App.RemoteViewer.TargetsAsync();
        PostState();
    }

    /// <summary>The existing files among the paths the page handed over - taken only when a debug port is
    /// set; otherwise null, and the native dialog picks.</summary>
    private string[]? Handed(JsonElement msg)
    {
        // Without a debug port the page can't name paths itself; only files the user picks in the
        // native dialog are sent.
        if (App.Options.DebugPort is null) return null;
        return msg.TryGetProperty("paths", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(x => x.GetString() ?? "").Where(File.Exists).ToArray() : null;
    }

    private static string[]? Pick(string title)
    {
        using var dialog = new OpenFileDialog { Title = title, Multiselect = true, CheckFileExists = true };
        return dialog.ShowDialog(new Owner()) == DialogResult.OK && dialog.FileNames.Length > 0 ? dialog.FileNames : null;
    }

    protected override async void OnMessage(JsonElement msg)
    {
        var id = Prop("id");
        switch (Prop("type"))
        {
            case "wake":
                if (id is null) break;
                // WakeAsync returns null on success, so the success text is shown without the bad
                // flag, and its failure with it.
                var woke = await App.RemoteViewer.WakeAsync(id);
                Note(id, woke ?? "Wake signal sent - it takes a moment to come up.", woke is not null);
                break;
            case "forget":
                if (id is null) break;
                var gone = await App.RemoteViewer.ForgetAsync(id);
                if (gone is not null) Note(id, gone, true);
                else { _notes.Remove(id); _bad.Remove(id); }
                if (gone is null && id == App.Settings.RemoteHostId)
                {
                    // Forgetting this PC's own entry - reconnect the agent so it doesn't stay listed as live.
                    App.RemoteHost.Reconnect();
                    await Task.Delay(2500); // let the agent's message land before the list that would otherwise still show it
                }
                Refresh();
                break;
            // A second connect while one is pending is ignored; _connecting stays set for the
            // whole await.
            case "connect" when id is not null && _connecting is null:
            {
                // The page's one Connect button covers every kind; a target, when given, is what gets opened.
                var name = Prop("name");
                var pc = name is { Length: > 0 } ? name : "The PC";
                var target = Prop("target");
                // Example: with no target, the host id itself is what gets passed to OpenPcAsync.
                var targetId = target is { Length: > 0 } ? target : id;
                _connecting = id;
                Note(id, "Connecting…");
                var failed = await App.RemoteDesktop.OpenPcAsync(targetId, pc,
                    (state, message) =>
                    {
                        // The callback can fire after this method has moved on, and off the UI
                        // thread, hence RunOnUi.
                        if (state == "closed") App.RunOnUi(() => Note(id, message, true));
                    });
                _connecting = null;
                // A null result clears the "Connecting…" line, because Note treats null as "no
                // text".
                Note(id, failed, true);
                break;
            }
            case "send-files" when id is not null:
            {
                // Paths the page handed over, else the native dialog.
                var paths = Handed(msg) ?? Pick("Send to the PC");
                if (paths is not { Length: > 0 }) break; // Cancel really cancels
                App.RemoteTransfers.Send(id, paths, fromHost: false);
                // An empty note clears any earlier per-host error, so a stale failure doesn't sit
                // beside the new transfer.
                Note(id, "");
                break;
            }
            // Only while this PC has an id and sharing is on; otherwise the message is dropped.
            case "send-from-host" when App.Settings.RemoteHostId is { } me && App.Settings.RemoteHost:
            {
                var paths = Handed(msg);
                // Honest about the result when the Hub says nobody's listening - the transfer would
                // otherwise wait with no reason given.
                if (!App.RemoteHost.SomeoneListening)
                {
                    HostNote("No other device's Hub app is listening right now (an admin's app has to be running), so there's nowhere to send files.", bad: true);
                    break;
                }
                // The check above runs before the dialog, so the user isn't asked to pick files
                // that can't go anywhere.
                paths ??= Pick("Send from this PC");
                if (paths is not { Length: > 0 }) break;
                App.RemoteTransfers.Send(me, paths, fromHost: true);
                HostNote("");
                break;
            }
            case "transfer-cancel":
                if (id is not null) App.RemoteTransfers.Cancel(id);
                break;
            case "transfer-retry":
                if (id is not null) App.RemoteTransfers.Retry(id);
                break;
            case "transfer-show":
                if (id is not null && App.RemoteTransfers.Snapshot().FirstOrDefault(t => t.Id == id)?.Path is { } path &&
                    File.Exists(path))
                {
                    // explorer.exe is started directly with the path quoted in the /select
                    // argument, so paths containing commas or spaces still select the right file.
                    using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
                }
                break;
            // Only the RemoteHost key with a real boolean value is accepted; any other set message
            // falls through and is ignored.
            case "set" when Prop("key") == "RemoteHost" && msg.TryGetProperty("value", out var on) &&
                            on.ValueKind is JsonValueKind.True or JsonValueKind.False:
                App.Settings.RemoteHost = on.GetBoolean();
                // Saved before Apply, so the choice persists even if the agent then fails to
                // start.
                App.Settings.Save();
                App.RemoteHost.Apply();
                await Task.Delay(1500); // let the agent's own reply (or its failure) reach the registry first
                Refresh();
                break;
            case "open-folder":
            {
                // The folder received files land in, created if it isn't there yet.
                var folder = RemoteHostAgent.FilesFolder(App);
                Directory.CreateDirectory(folder);
                // Opened through the shell so the default file manager shows the folder; the
                // returned handle isn't needed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
                break;
            }
            case "ready" or "refresh":
                Refresh();
                break;
        }

        // Non-string values, such as a numeric id, read as null, and the cases above then ignore
        // the message.
        string? Prop(string name) =>
            msg.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Every page update is a full snapshot, so the page never needs to merge partial changes.
    /// </summary>
    private void PostState() => Post(new
    {
        type = "state",
        available = App.RemoteViewer.Available,
        hosts = _hosts ?? JsonDocument.Parse("[]").RootElement,
        targets = _targets ?? JsonDocument.Parse("[]").RootElement,
        connecting = _connecting,
        desktopSupported = RemoteDesktop.RemoteDesktopService.Available,
        self = App.Settings.RemoteHostId,
        notes = _notes,
        notesBad = _bad.ToDictionary(b => b, _ => true),
        transfers = App.RemoteTransfers.Snapshot().Select(t => new
        {
            id = t.Id,
            name = t.Name,
            sending = t.Sending,
            size = t.Size,
            done = t.Done,
            speed = t.Speed,
            state = t.State,
            route = t.Route,
            error = t.Error,
            from = t.From,
            // Only received files have somewhere to be shown from.
            path = t.Path is not null && !t.Sending,
        }),

        // This PC's own block: its share switch, and the agent's state and note.
        share = new { on = App.Settings.RemoteHost },
        host = new
        {
            status = App.RemoteHost.Status,
            hosting = App.RemoteHost.Connected,
            note = _hostNote,
            bad = _hostNoteBad,
        },
    });

    /// <summary>The file picker needs a window to own it.</summary>
    private sealed class Owner : IWin32Window
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();
        /// <summary>
        /// Whatever window is foreground when the dialog opens becomes its owner, so the picker
        /// stays above the app window.
        /// </summary>
        public nint Handle => GetForegroundWindow();
    }

}
