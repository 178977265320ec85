// Stand-in for SolraTixBrowser.exe, the Electron browser of AC-Server Hub (not part of this repository).
// It speaks the browser pipe protocol of src/BrowserHost.cs for real: it connects to --hub-pipe, records
// every line it receives in <hub-data>/Browser/received.jsonl, answers requests, keeps cookies, windows
// and the main window's state, and runs spawn-player. A control server on 127.0.0.1 (port in
// <hub-data>/Browser/port) lets a person or a test act as the browser: POST /event, GET /received,
// GET /windows, GET /window/<id> (the window's page with the hub bridge), POST /page/<id>, GET /posts/<id>,
// GET /media/<id>/<name>/<file> (a file of a folder the window was given as media, at hub.media[name]),
// POST /login ({username, password}: signs in at the server as its web page does and keeps the cookie).
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolraTixBrowser;

internal sealed class Program
{
    private readonly string _dir;
    private readonly object _lock = new();
    private readonly List<string> _received = new();
    /// <summary>The window-open commands of the open windows, by window id, with the posts each has been sent.</summary>
    private readonly Dictionary<string, JsonObject> _windows = new();
    private readonly Dictionary<string, List<string>> _posts = new();
    private readonly List<JsonObject> _cookies;
    private StreamWriter? _writer;
    private bool _visible, _focused;
    /// <summary>The hub page is loaded in the main window (page-ready at start; the offline page or a page-gone ends it).</summary>
    private bool _page = true;
    private string? _focusedWindow;
    private string? _server;
    private string? _hubExe;

    Program(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        var saved = Path.Combine(dir, "cookies.json");
        _cookies = File.Exists(saved)
            ? JsonNode.Parse(File.ReadAllText(saved))!.AsArray().OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()).ToList()
            : new();
    }

    static int Main(string[] args)
    {
        string? Arg(string name) => args.FirstOrDefault(a => a.StartsWith("--" + name + "=", StringComparison.Ordinal))?.Substring(name.Length + 3);
        if (Arg("hub-pipe") is not { } pipe || Arg("hub-data") is not { } data)
        {
            Console.Error.WriteLine("usage: SolraTixBrowser --hub-pipe=<name> --hub-data=<dir> [--hub-server=<url> --hub-exe=<exe> --hub-aumid=<id>]");
            return 2;
        }
        return new Program(Path.Combine(data, "Browser")) { _server = Arg("hub-server"), _hubExe = Arg("hub-exe") }.Run(pipe);
    }

    int Run(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(30000);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Serve();
        Send(new JsonObject { ["ev"] = "versions", ["electron"] = "stand-in", ["chrome"] = "stand-in" });
        SendMainState();
        Send(new JsonObject { ["ev"] = "page-ready" });

        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        try
        {
            while (reader.ReadLine() is { } line)
            {
                if (line.Length == 0) continue;
                Record(line);
                JsonObject? message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { continue; }
                if (message == null) continue;
                if ((string?)message["cmd"] == "quit") return 0;
                try { Handle(message); }
                catch (Exception ex) { Log($"handling {line.Substring(0, Math.Min(line.Length, 80))}: {ex.Message}"); }
            }
        }
        catch (IOException)
        {
            // the program went away
        }
        return 0;
    }

    void Record(string line)
    {
        lock (_lock)
        {
            _received.Add(line);
            File.AppendAllText(Path.Combine(_dir, "received.jsonl"), line + "\n");
        }
    }

    void Handle(JsonObject m)
    {
        var reply = new JsonObject { ["ev"] = "reply" };
        var window = m["id"] is JsonValue wv && wv.TryGetValue<string>(out var w) ? w : null;
        switch ((string?)m["cmd"])
        {
            case "window-open" when window != null:
                lock (_lock) { _windows[window] = m; _posts[window] = new(); _focusedWindow = window; }
                break;
            case "window-focus":
                lock (_lock) _focusedWindow = window;
                break;
            case "window-post" when window != null:
                lock (_lock) if (_posts.TryGetValue(window, out var posts)) posts.Add((string)m["json"]!);
                break;
            case "window-close":
                lock (_lock) { _windows.Remove(window ?? ""); _posts.Remove(window ?? ""); }
                Send(new JsonObject { ["ev"] = "window-closed", ["id"] = window });
                break;
            case "main-show": _visible = _focused = true; SendMainState(); break;
            case "main-close": _visible = _focused = false; SendMainState(); break;
            // The page itself isn't shown here; what it was asked to show is in received.jsonl.
            case "main-html": _page = false; SendMainState(); break;
            case "set-cookies": SetCookies(m); break;
            case "get-cookies": reply["cookies"] = GetCookies((string?)m["url"]); break;
            case "send-files": if (SendFiles(m) is { } error) reply["error"] = error; break;
        }
        if ((string?)m["type"] == "spawn-player") Spawn(m["args"]!.AsArray().Select(a => (string)a!).ToList());
        // Window commands carry the window's id as a string; only requests have a number.
        if (m["id"] is JsonValue iv && iv.TryGetValue<int>(out var id))
        {
            reply["id"] = id;
            Send(reply);
        }
    }

    void SendMainState() => Send(new JsonObject { ["ev"] = "main-state", ["visible"] = _visible, ["focused"] = _focused, ["inUse"] = _visible && _focused });

    /// <summary>Cookies are keyed by name, domain and path, as a browser keeps them; a cookie without a
    /// domain belongs to the host of the request's url.</summary>
    void SetCookies(JsonObject m)
    {
        var host = Uri.TryCreate((string?)m["url"], UriKind.Absolute, out var url) ? url.Host : null;
        lock (_lock)
        {
            foreach (var c in m["cookies"]!.AsArray().OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()))
            {
                c["domain"] ??= host;
                c["path"] ??= "/";
                _cookies.RemoveAll(k => (string?)k["name"] == (string?)c["name"] && (string?)k["domain"] == (string?)c["domain"] && (string?)k["path"] == (string?)c["path"]);
                _cookies.Add(c);
            }
            File.WriteAllText(Path.Combine(_dir, "cookies.json"), new JsonArray(_cookies.Select(c => c.DeepClone()).ToArray()).ToJsonString());
        }
    }

    JsonArray GetCookies(string? url)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;
        lock (_lock)
            return new JsonArray(_cookies.Where(c => host == null || Matches(host, ((string?)c["domain"] ?? "").TrimStart('.')))
                .Select(c => c.DeepClone()).ToArray());
    }

    static bool Matches(string host, string domain) =>
        string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>What the page would get: the files, copied under sent/&lt;target&gt;, e.g. sent/contact-bob.</summary>
    string? SendFiles(JsonObject m)
    {
        if (!_page) return "The AC-Server Hub page isn't loaded.";
        if ((bool?)m["requireVisible"] == true && !_visible) return "The AC-Server Hub window isn't open.";
        var files = m["files"]!.AsArray().Select(f => (string)f!).ToList();
        if (files.FirstOrDefault(f => !File.Exists(f)) is { } missing) return Path.GetFileName(missing) + " isn't there.";
        var key = string.Join("-", (m["target"] as JsonObject ?? new JsonObject()).Select(kv => kv.Value?.ToString()));
        foreach (var bad in Path.GetInvalidFileNameChars()) key = key.Replace(bad, '_');
        var folder = Path.Combine(_dir, "sent", key.Length == 0 ? "page" : key);
        Directory.CreateDirectory(folder);
        foreach (var f in files) File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(f)), File.ReadAllBytes(f));
        return null;
    }

    /// <summary>The player is the hub's own exe (--hub-exe) with the arguments the hub sent. Mono runs a managed
    /// .exe given to Process.Start through itself.</summary>
    void Spawn(List<string> args)
    {
        try
        {
            static string Quote(string a) => a.Length > 0 && !a.Any(c => c is ' ' or '\t' or '"') ? a : "\"" + a.Replace("\"", "\\\"") + "\"";
            using var _ = Process.Start(new ProcessStartInfo(_hubExe!, string.Join(" ", args.Select(Quote))) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log("spawn-player: " + ex.Message);
        }
    }

    void Log(string text) => Send(new JsonObject { ["ev"] = "log", ["text"] = text });

    void Send(JsonObject message) => Send(message.ToJsonString());

    void Send(string line)
    {
        lock (_writer!)
        {
            try { _writer.WriteLine(line); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    // --- the control server ----------------------------------------------------------------------

    void Serve()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        File.WriteAllText(Path.Combine(_dir, "port"), port.ToString());
        new Thread(() =>
        {
            while (true)
            {
                var context = http.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }) { IsBackground = true }.Start();
    }

    void Answer(HttpListenerContext c)
    {
        var parts = c.Request.Url.AbsolutePath.Trim('/').Split('/');
        var id = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        if (parts[0] == "media" && parts.Length == 4) { Media(c, id, Uri.UnescapeDataString(parts[2]), Uri.UnescapeDataString(parts[3])); return; }
        var body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var (status, type, text) = (c.Request.HttpMethod, parts[0]) switch
        {
            ("POST", "event") => Forward(Track(body.Trim())),
            ("POST", "login") => SignIn(body),
            ("POST", "page") => Forward(new JsonObject { ["ev"] = "page", ["id"] = id, ["json"] = body }.ToJsonString()),
            ("GET", "received") => Json(Snapshot(() => _received)),
            ("GET", "posts") => Json(Snapshot(() => _posts.TryGetValue(id, out var p) ? p.Skip(int.TryParse(c.Request.QueryString["after"], out var n) ? n : 0) : Enumerable.Empty<string>())),
            ("GET", "windows") => (200, "application/json", new JsonArray(Snapshot(() => _windows.Values.Select(w => (JsonNode)new JsonObject
            {
                ["id"] = w["id"]?.DeepClone(), ["title"] = w["title"]?.DeepClone(), ["width"] = w["width"]?.DeepClone(),
                ["height"] = w["height"]?.DeepClone(), ["focused"] = (string?)w["id"] == _focusedWindow,
            }))).ToJsonString()),
            ("GET", "window") => Locked(() => _windows.TryGetValue(id, out var w) ? (string?)w["html"] : null) is { } html
                ? (200, "text/html; charset=utf-8", WithBridge(html, id, MediaUrls(id)))
                : (404, "text/plain", "no such window"),
            ("GET", "") => (200, "text/html; charset=utf-8", "<!doctype html><title>SolraTixBrowser stand-in</title><ul>"
                + string.Concat(Snapshot(() => _windows.Keys).Select(k => $"<li><a href=\"/window/{Uri.EscapeDataString(k)}\">{WebUtility.HtmlEncode(k)}</a>"))
                + "<li><a href=\"/received\">received</a></ul>"),
            _ => (404, "text/plain", "not found"),
        };
        var bytes = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    /// <summary>Signs in at the server as its web page does (POST /api/login), keeping the session
    /// cookie it sets, as the browser's cookie jar would.</summary>
    (int, string, string) SignIn(string body)
    {
        using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
        var res = http.PostAsync(new Uri(new Uri(_server!), "/api/login"), new StringContent(body, Encoding.UTF8, "application/json")).Result;
        var text = res.Content.ReadAsStringAsync().Result;
        if (!res.IsSuccessStatusCode) return ((int)res.StatusCode, "application/json", text);
        var cookies = new JsonArray();
        foreach (var header in res.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
        {
            var pair = header.Split(';')[0].Split(['='], 2);
            cookies.Add(new JsonObject { ["name"] = pair[0].Trim(), ["value"] = pair.Length > 1 ? pair[1].Trim() : "", ["httpOnly"] = true });
        }
        SetCookies(new JsonObject { ["url"] = _server, ["cookies"] = cookies });
        return (200, "application/json", text);
    }

    /// <summary>A page event sent as the browser also says whether the hub page is there.</summary>
    string Track(string line)
    {
        try
        {
            var ev = (string?)(JsonNode.Parse(line) as JsonObject)?["ev"];
            if (ev is "page-ready" or "page-gone" or "page-failed") _page = ev == "page-ready";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return line;
    }

    (int, string, string) Forward(string line)
    {
        Send(line);
        return (200, "text/plain", "ok");
    }

    /// <summary>The lines are JSON already, so the array is joined from them as they are.</summary>
    static (int, string, string) Json(IEnumerable<string> lines) => (200, "application/json", "[" + string.Join(",", lines) + "]");

    /// <summary>A copy taken under the lock, so the answer is built from a steady list.</summary>
    T[] Snapshot<T>(Func<IEnumerable<T>> read)
    {
        lock (_lock) return read().ToArray();
    }

    T Locked<T>(Func<T> read)
    {
        lock (_lock) return read();
    }

    /// <summary>The folders window-open named as the window's media (name: folder), as the page reaches their
    /// files: hub.media[name] + the file's name.</summary>
    string MediaUrls(string id) => new JsonObject(Locked(() => _windows.TryGetValue(id, out var w) && w["media"] is JsonObject media
        ? media.Select(p => p.Key).ToList() : []).Select(name => new KeyValuePair<string, JsonNode?>(name, $"/media/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(name)}/"))).ToJsonString();

    /// <summary>One file (by its plain name) of a folder the window was given as media.</summary>
    void Media(HttpListenerContext c, string id, string name, string file)
    {
        var folder = Locked(() => _windows.TryGetValue(id, out var w) && w["media"] is JsonObject media && media[name] is JsonValue v ? (string?)v : null);
        var path = folder != null && file.Length > 0 && Path.GetFileName(file) == file ? Path.Combine(folder, file) : null;
        if (path != null && File.Exists(path))
        {
            c.Response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch { ".jpg" => "image/jpeg", ".png" => "image/png", ".mp4" => "video/mp4", _ => "application/octet-stream" };
            using var f = File.OpenRead(path);
            c.Response.ContentLength64 = f.Length;
            f.CopyTo(c.Response.OutputStream);
        }
        else c.Response.StatusCode = 404;
        c.Response.Close();
    }

    /// <summary>The bridge the Electron preload gives a window: hub.post goes out as "page", and
    /// window-post messages come in through hub.onmessage. Posts are sent one after another so they
    /// keep their order.</summary>
    static string WithBridge(string html, string id, string media)
    {
        var script = "<script>(function(){var id=" + JsonSerializer.Serialize(id) + ",n=0,q=Promise.resolve(),u=encodeURIComponent(id);"
            + "window.hub={post:function(o){var b=JSON.stringify(o);q=q.then(function(){return fetch('/page/'+u,{method:'POST',body:b});}).catch(function(){});},onmessage:null,media:" + media + "};"
            + "function poll(){fetch('/posts/'+u+'?after='+n).then(function(r){return r.json();}).then(function(a){n+=a.length;"
            + "a.forEach(function(m){if(window.hub.onmessage)window.hub.onmessage(m);});}).catch(function(){}).then(function(){setTimeout(poll,250);});}"
            + "poll();})();</script>";
        var at = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        return html.Insert(at < 0 ? 0 : html.IndexOf('>', at) + 1, script);
    }
}
