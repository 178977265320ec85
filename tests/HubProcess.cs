using System.Diagnostics;
using System.Net;
using System.Text.Json;

// The tests drive one X display with the mouse and keys (trays, pickers, dialogs, popups): one at a time,
// so no other test's window takes the focus from under them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HubDesktop.Tests;

/// <summary>The program run the way the README starts it: mono, its own data dir and HOME, under the
/// test run's X display. Reads what it wrote and what the browser stand-in received.</summary>
internal sealed class HubProcess : IDisposable
{
    public static readonly string Root = FindRoot();
    public static string Exe => Path.Combine(Root, "src", "bin", "Debug", "net48", "ACServerHub.exe");

    public string Home { get; }
    public string DataDir { get; }
    public Process? Process { get; private set; }
    /// <summary>The hub server stand-in this copy talks to (its ServerUrl), with its data folder.</summary>
    public string ServerData { get; }
    public Uri Server { get; }
    private readonly Process _server;

    /// <summary>A home of its own, and the server stand-in with a signed-up admin "demo" (password "demo")
    /// and a user "guest" (password "guest"), or the server of <paramref name="shared"/>.</summary>
    public HubProcess(HubProcess? shared = null)
    {
        Home = Path.Combine(Path.GetTempPath(), "hubtest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Home);
        DataDir = Path.Combine(Home, "data");
        ServerData = shared?.ServerData ?? Path.Combine(Home, "server");
        if (shared == null)
        {
            _server = System.Diagnostics.Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(Root, "stubs", "server", "bin", "Debug", "net48", "HubServer.exe")}\" --data \"{ServerData}\" --user demo:demo:admin:videostream --user guest:guest")
                { UseShellExecute = false, RedirectStandardOutput = true })!;
            WaitFor(() => File.Exists(Path.Combine(ServerData, "port")), "the server stand-in");
        }
        else _server = shared._server;
        Server = new Uri($"http://127.0.0.1:{File.ReadAllText(Path.Combine(ServerData, "port")).Trim()}/");
        _ownsServer = shared == null;
        Directory.CreateDirectory(DataDir);
        WriteSettings(new() { ["ServerUrl"] = Server.ToString() });
    }

    private readonly bool _ownsServer;

    /// <summary>Sets these in settings.json, as a person would in Preferences before this start.</summary>
    public void WriteSettings(Dictionary<string, object?> values)
    {
        var path = Path.Combine(DataDir, "settings.json");
        var settings = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))! : [];
        foreach (var pair in values) settings[pair.Key] = JsonSerializer.SerializeToElement(pair.Value);
        File.WriteAllText(path, JsonSerializer.Serialize(settings));
    }

    /// <summary>A program running from <paramref name="exe"/> under Home (a copy of sleep), as a game a person plays.</summary>
    public System.Diagnostics.Process RunGame(string exe)
    {
        exe = Path.Combine(Home, exe);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy("/bin/sleep", exe);
        return System.Diagnostics.Process.Start(exe, "300")!;
    }

    /// <summary>Signs in through the browser stand-in, as a person does on the page.</summary>
    public void SignIn(string user = "demo", string password = "demo") =>
        Control("login", new { username = user, password });

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "HubDesktop.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    /// <summary>Starts the program with its own --data-dir, or with the default one under its own HOME.</summary>
    public HubProcess Start(params string[] args) => Start(true, args);

    public HubProcess Start(bool dataDirArg, params string[] args)
    {
        Process = Run(args, wait: false, dataDirArg: dataDirArg).Process;
        return this;
    }

    /// <summary>Runs the program once more (a second launch, a helper launch) and waits for it to exit.</summary>
    public (Process Process, byte[] Output) Run(string[] args, bool wait = true, byte[]? stdin = null, bool dataDirArg = true)
    {
        var psi = new ProcessStartInfo("mono", "--debug \"" + Exe + "\" "
            + string.Join(" ", (dataDirArg ? args.Concat(["--data-dir", DataDir]) : args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = stdin != null,
            RedirectStandardOutput = wait,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetDirectoryName(Exe);
        // Mono's machine-wide registry (HKLM) of this home, not the system's.
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "registry");
        psi.EnvironmentVariables["PATH"] = Path.Combine(Home, "bin") + ":" + Path.Combine(Root, "stubs", "explorer") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var pair in Env) psi.EnvironmentVariables[pair.Key] = pair.Value;
        var p = System.Diagnostics.Process.Start(psi)!;
        if (stdin != null) { p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length); p.StandardInput.Close(); }
        if (!wait) return (p, []);
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        Assert.True(p.WaitForExit(60000), "the program didn't exit");
        return (p, output.ToArray());
    }

    /// <summary>More environment for the program's launches (e.g. its own TMPDIR).</summary>
    public Dictionary<string, string> Env { get; } = [];

    public string Log => ReadShared(Path.Combine(DataDir, "app.log"));

    /// <summary>The lines the browser stand-in received from the program, as JSON.</summary>
    public List<JsonElement> Received() => JsonLines(ReadShared(Path.Combine(DataDir, "Browser", "received.jsonl"))).ToList();

    /// <summary>The lines of a JSON-lines file that a stand-in is appending to: a last line whose newline isn't
    /// written yet is left for the next read.</summary>
    public static IEnumerable<JsonElement> JsonLines(string text) =>
        text.Substring(0, text.LastIndexOf('\n') + 1).Split('\n').Where(l => l.Length > 0).Select(l => JsonDocument.Parse(l).RootElement.Clone());

    public bool HasReceived(Func<JsonElement, bool> match) => Received().Any(match);

    public static bool Is(JsonElement m, string key, string value) =>
        m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() == value;

    /// <summary>Sends one event line to the program as the browser.</summary>
    public void Event(object ev) => Control("event", ev);

    /// <summary>Posts a message as the window's page does with hub.post.</summary>
    public void Page(string window, object message) => Control("page/" + Uri.EscapeDataString(window), message);

    /// <summary>What the program posted to the window's page, oldest first.</summary>
    public List<JsonElement> Posts(string window)
    {
        using var http = new HttpClient();
        var port = ReadShared(Path.Combine(DataDir, "Browser", "port")).Trim();
        return [.. JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{port}/posts/{Uri.EscapeDataString(window)}").Result).RootElement.EnumerateArray().Select(e => e.Clone())];
    }

    private void Control(string what, object body)
    {
        var port = ReadShared(Path.Combine(DataDir, "Browser", "port")).Trim();
        using var http = new HttpClient();
        var res = http.PostAsync($"http://127.0.0.1:{port}/{what}", new StringContent(JsonSerializer.Serialize(body))).Result;
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
    }

    private static string ReadShared(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(fs).ReadToEnd();
        }
        catch (IOException) { return ""; }
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        if (!Within(seconds, condition)) throw new TimeoutException("waited for " + what);
    }

    private static bool Within(int seconds, Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    /// <summary>Does what a person does until <paramref name="done"/>, again after <paramref name="every"/> s without it:
    /// under load Mono can drop a click or keys that come just as its window shows, and a person tries again.</summary>
    public static void Retry(Action act, Func<bool> done, string what, int every = 15) =>
        WaitFor(() => { act(); return Within(every, done); }, what, 120);

    /// <summary>Clicks the mouse button at the point and, once the menu it opens is shown there (a window that
    /// wasn't, taller than a tip, within 40 px of the point), types the keys into it; until <paramref name="done"/>,
    /// with Esc first to close a menu that didn't take them.</summary>
    public static void PickFromMenu(int x, int y, int button, string keys, Func<bool> done, string what)
    {
        var again = false;
        Retry(() =>
        {
            if (again) Xdotool("key Escape");
            again = true;
            var before = ShownWindows().Select(w => w.Id).ToList();
            Xdotool($"mousemove {x} {y} click {button}");
            if (Within(15, () => ShownWindows().Any(w => !before.Contains(w.Id) && w.Bounds.Height > 40 && System.Drawing.Rectangle.Inflate(w.Bounds, 0, 40).Contains(x, y))))
                Xdotool("key " + keys);
        }, done, what);
    }

    /// <summary>Waits until the program's tray icon is docked in trayer's panel, beside the panel's own window.</summary>
    public static void WaitDocked() => WaitFor(() => Tool("xwininfo", "-name panel -children").Contains("2 children"), "the tray icon");

    /// <summary>The windows shown on the X display, with their place on screen.</summary>
    public static List<(string Id, System.Drawing.Rectangle Bounds)> ShownWindows() =>
        [.. Xdotool("search --onlyvisible --name \"\" getwindowgeometry --shell %@").Split(["WINDOW="], StringSplitOptions.RemoveEmptyEntries)
            .Select(block => block.Split('\n'))
            .Select(lines => (Id: lines[0].Trim(), At: lines.Where(l => l.Contains('=')).ToDictionary(l => l[..l.IndexOf('=')], l => int.Parse(l[(l.IndexOf('=') + 1)..]))))
            .Where(w => w.At.ContainsKey("HEIGHT"))
            .Select(w => (w.Id, new System.Drawing.Rectangle(w.At["X"], w.At["Y"], w.At["WIDTH"], w.At["HEIGHT"])))];

    public static string Xdotool(string args) => Tool("xdotool", args);

    private static string Tool(string file, string args)
    {
        using var p = System.Diagnostics.Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>Waits until the browser stand-in is connected and has had the menu.</summary>
    public HubProcess WaitReady()
    {
        WaitFor(() => HasReceived(m => Is(m, "type", "menu")), "the menu to reach the browser");
        return this;
    }

    public void Dispose()
    {
        if (Process is { HasExited: false } p)
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
        }
        foreach (var browser in BrowserPids()) try { System.Diagnostics.Process.GetProcessById(browser).Kill(); } catch (ArgumentException) { }
        if (_ownsServer && !_server.HasExited) _server.Kill();
        try { Directory.Delete(Home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>The browser stand-ins started for this data dir.</summary>
    public List<int> BrowserPids() => Directory.GetDirectories("/proc")
        .Select(d => int.TryParse(Path.GetFileName(d), out var id) ? id : 0).Where(id => id > 0)
        .Where(id =>
        {
            try { return File.ReadAllText($"/proc/{id}/cmdline").Contains("--hub-data=" + Home + "/"); }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }).ToList();
}
