using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace HubDesktop.Player;

// The native player.
//
// It runs as a separate process of this same exe, spawned through the hub's browser process and linked over a
// named pipe. When that process can't be started, mpv plays in this process instead.
internal sealed class PlayerService : IPlayerHost, IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);

    private readonly HubApp _app;
    private PlayerWindow? _window;
    private Link? _link;
    private Task<Link?>? _starting;
    private bool _open;
    private double _session;
    private bool _disposed;

    // While an open is still downloading or the player's process is still starting, commands from the page are
    // kept and sent once every open in progress has finished.
    private int _opening;
    private readonly List<JsonElement> _waiting = new();

    public PlayerService(HubApp app) => _app = app;

    // Whether a film is open in the player's process, or the in-process window is on screen.
    public bool IsActive => _open || _window is { IsDisposed: false, Visible: true };

    public async void Open(JsonElement msg)
    {
        var session = PlayerMessages.Num(msg, "session") ?? 0;

        StartWatching(msg);

        _opening++;
        try
        {
            await OpenAsync(msg, session);
        }
        finally
        {
            // Only the last open to finish flushes the queue, so commands sent while any open is
            // pending wait for all of them. The list is copied and cleared first, so a command
            // that queues again during replay isn't lost.
            if (--_opening == 0 && _waiting.Count > 0)
            {
                var waiting = _waiting.ToList();
                _waiting.Clear();
                foreach (var queued in waiting)
                    Command(queued);
            }
        }
    }

    // session: a film opened before may still be downloading or starting when another is opened; the one that
    // finishes last is the one in use.
    private async Task OpenAsync(JsonElement msg, double session)
    {
        try
        {
            var binary = await MpvTool.EnsureAsync(_app.Settings.ServerUri, _app.Options.DataDir, new Progress<double>(p =>
                _app.Main.PostPlayer("player-download", new Dictionary<string, object?> { ["progress"] = Math.Round(p, 3) })), CancellationToken.None);

            // Same host as the hub only, for the film itself.
            if (PlayerMessages.Str(msg, "url") is not { } path || !Uri.TryCreate(_app.Settings.ServerUri, path, out var source) ||
                !_app.Settings.IsServerLink(source))
                throw new InvalidDataException("that isn't a link to the server's films");

            // A precached copy on this machine is played instead when there is one.
            var fileId = PlayerMessages.Str(msg, "fileId");
            var size = PlayerMessages.Num(msg, "size");
            // A live stream, or one without a size, is never looked up in the precache. The size
            // is cast to long, so a fractional size is truncated before the lookup.
            var local = PlayerMessages.Bool(msg, "live") || size is null ? null : _app.Precache.LocalPathFor(fileId, (long)size);
            _app.Precache.Playing = local;
            var play = local ?? source.AbsoluteUri;
            if (local is not null)
                Log.Info("player: playing a precached file");

            var cacheDir = Path.Combine(_app.Options.DataDir, "player-cache");

            // Whether the film is served from a host other than the hub's own.
            var home = source.Host != _app.Settings.ServerUri.Host;

            // If the open can't be sent over a link that has just gone down, a new process is started once more.
            var open = new { type = "open", path = binary, cacheDir, play, source = source.AbsoluteUri, precached = local is not null, home, msg };
            // At most two tries: the first may get a link whose pipe has just broken, and the
            // second starts a new process. A null link means no process could be started, so there
            // is no second try.
            for (var attempt = 0; attempt < 2 && !_disposed; attempt++)
            {
                var link = await LinkAsync();
                if (link is null)
                    break;
                if (link.Send(open))
                {
                    // _open and _session are only set once the open has been sent, so the open
                    // that finishes last decides which session later "closed" messages are
                    // compared against.
                    _open = true;
                    _session = session;
                    return;
                }
            }
            // Disposal during the awaits stops both the retry and the in-process fallback, so no
            // window is created after Dispose.
            if (_disposed)
                return;

            // The process couldn't be used; mpv plays in this process instead.
            Mpv.Load(binary);
            if (_window is null || _window.IsDisposed)
                _window = new PlayerWindow(this, cacheDir);
            _window.Play(PlayerMessages.ParseOpen(msg, play, source.AbsoluteUri, local is not null, home));
        }
        catch (Exception ex)
        {
            Log.Error("opening the player", ex);
            PostError("The player couldn't start: " + ex.Message, session);
        }
    }

    public void Command(JsonElement msg)
    {
        if (_opening > 0)
        {
            // Cloned, since the element may belong to a document that is disposed once the caller
            // returns.
            _waiting.Add(msg.Clone());
            return;
        }
        var link = _link;
        if (link is not null && _open)
        {
            // Lets the player's process take the foreground when the page asks for it.
            if (PlayerMessages.Str(msg, "cmd") == "front")
                NativeMethods.AllowSetForegroundWindow(link.ProcessId);
            link.Send(new { type = "cmd", msg });
            return;
        }
        PlayerMessages.ApplyCommand(_window, msg);
    }

    private Task<Link?> LinkAsync()
    {
        var link = _link;
        if (link is { IsConnected: true })
            return Task.FromResult<Link?>(link);
        // Callers that arrive while a start is in progress share the same task, so only one
        // process is spawned at a time. The continuation runs on the UI context and clears
        // _starting, so the next call after a failure tries again.
        return _starting ??= StartAsync().ContinueWith(t =>
        {
            _starting = null;
            // t.Result doesn't throw here, because StartAsync catches its own exceptions and
            // returns null.
            return t.Result;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // null when the hub's own browser process isn't up: the film then plays in this process.
    private async Task<Link?> StartAsync()
    {
        // The browser process is what spawns the player.
        if (!_app.Browser.IsConnected || Environment.ProcessPath is null)
            return null;

        // The process id and a fresh GUID keep the name unique, both between hub instances and
        // between restarts of the player.
        var name = $"SolraTix-player-{Environment.ProcessId}-{Guid.NewGuid():N}";

        // Only this user can connect; the client's process is checked below as well.
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            var args = new List<string> { "--player", name, "--parent", Environment.ProcessId.ToString() };
            if (_app.Options.IsCustomDataDir)
            {
                args.Add("--data-dir");
                args.Add(_app.Options.DataDir);
            }
            _app.Browser.Send(new { type = "spawn-player", args });

            // If the player doesn't connect within StartTimeout, the wait throws
            // OperationCanceledException. The catch below then disposes the pipe and returns null,
            // and the film plays in this process. (Mono's wait doesn't heed the token, hence WaitAsync.)
            using (var timeout = new CancellationTokenSource(StartTimeout))
                await pipe.WaitForConnectionAsync(timeout.Token).WaitAsync(timeout.Token);

            // The client has to be this same exe.
            if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client) || !IsThisExe(client))
            {
                Log.Info($"player pipe: unexpected client {client}");
                await pipe.DisposeAsync();
                return null;
            }

            var link = new Link(pipe, client);
            _link = link;
            _ = ReadAsync(link);
            Log.Info($"player process started (pid {client})");
            return link;
        }
        catch (Exception ex)
        {
            Log.Error("starting the player's process", ex);
            await pipe.DisposeAsync();
            return null;
        }
    }

    private static bool IsThisExe(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Paths are compared without regard to case, as Windows file paths are
            // case-insensitive.
            return string.Equals(ExePath(process), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false; // exited already, or couldn't be opened
        }
    }

    // A process's exe. Under Mono a managed exe runs inside the runtime's binary, so MainModule is that binary; when
    // it is the same one this process runs in, the exe is the runtime's first argument that isn't one of its
    // options (/proc/<pid>/cmdline), e.g. "mono --debug /opt/hub/ACServerHub.exe --player ...".
    private static string? ExePath(Process process)
    {
        var module = process.MainModule?.FileName;
        using var self = Process.GetCurrentProcess();
        if (module is null || module == Environment.ProcessPath || module != self.MainModule?.FileName || !File.Exists($"/proc/{process.Id}/cmdline"))
            return module;
        return File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
    }

    private async Task ReadAsync(Link link)
    {
        try
        {
            using var reader = new StreamReader(link.Pipe, Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length == 0)
                    continue;
                JsonElement msg;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // Cloned so the element outlives the JsonDocument, which is disposed before
                    // the message is handled on the UI thread.
                    msg = doc.RootElement.Clone();
                }
                catch (JsonException) { continue; }
                _app.RunOnUi(() => OnMessage(link, msg));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        catch (Exception ex) { Log.Error("player pipe", ex); }

        // Always runs once reading stops, however it stopped, so a dead process is noticed.
        _app.RunOnUi(() => OnGone(link));
    }

    private void OnMessage(Link link, JsonElement m)
    {
        // Messages still queued from an earlier link are dropped once a newer link has replaced
        // it.
        if (!ReferenceEquals(_link, link))
            return; // after this one was replaced

        switch (PlayerMessages.Str(m, "type"))
        {
            case "state":
                if (m.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
                    PostState(fields.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone()));
                break;
            case "error":
                PostError(PlayerMessages.Str(m, "message") ?? "The player stopped.", PlayerMessages.Num(m, "session") ?? 0);
                break;
            case "closed":
                var closedSession = PlayerMessages.Num(m, "session") ?? 0;
                // A "closed" message for an older session is still passed to the page, but it
                // doesn't mark the current film as closed.
                if (closedSession == _session)
                {
                    _open = false;
                    _app.Precache.Playing = null;
                }
                PostClosed(closedSession);
                break;
            case "show-hub":
                ShowHub();
                break;
            case "log":
                Log.Info("player: " + PlayerMessages.Str(m, "text"));
                break;
        }
    }

    // Dead without being asked to be: killed from outside, or mpv itself fell over. If a film was open, the page is
    // told it closed, so the film isn't left on screen with nothing behind it.
    private void OnGone(Link link)
    {
        // Only the current link is torn down, so the end of an old process can't clear a link that
        // replaced it.
        if (!ReferenceEquals(_link, link))
            return;
        _link = null;
        link.Dispose();
        if (_open && !_disposed)
        {
            Log.Info("the player's process ended with a film open");
            _open = false;
            _app.Precache.Playing = null;
            PostClosed(_session);
        }
    }

    public void PostState(Dictionary<string, object?> fields)
    {
        Watched(fields);
        _app.Main.PostPlayer("player-state", fields);
    }

    // What is being watched now, for presence; null when no film is open.
    public Watching? NowWatching { get; private set; }

    public sealed record Watching(string Title, string? Subtitle, double Time, double? Duration, bool Paused, DateTime At);

    private void StartWatching(JsonElement msg)
    {
        NowWatching = new Watching(
            PlayerMessages.Str(msg, "title") ?? "A film",
            PlayerMessages.Str(msg, "subtitle"),
            PlayerMessages.Num(msg, "start") ?? 0,
            PlayerMessages.Num(msg, "duration") is > 0 and var d ? d : null,
            PlayerMessages.Bool(msg, "paused"),
            DateTime.UtcNow);
        _app.Discord.Update();
    }

    // Updates where the film is from a state frame. Presence is refreshed when it was paused or resumed, when it is
    // more than five seconds away from where it was estimated to be, or when its duration changed.
    private void Watched(Dictionary<string, object?> fields)
    {
        if (NowWatching is not { } was)
            return;
        // Without a time in the frame, the time is estimated from the last known one. For example,
        // 100 s recorded 3 s ago while playing gives 103 s; while paused it stays at 100 s.
        var time = Num(fields.GetValueOrDefault("time")) ?? (was.Paused ? was.Time : was.Time + (DateTime.UtcNow - was.At).TotalSeconds);
        var paused = Bool(fields.GetValueOrDefault("paused")) ?? was.Paused;
        // A duration of zero or less is ignored, and the previous one is kept.
        var duration = Num(fields.GetValueOrDefault("duration")) is > 0 and var reported ? reported : was.Duration;

        // Where it was estimated to be at this moment.
        var shown = was.Paused ? was.Time : was.Time + (DateTime.UtcNow - was.At).TotalSeconds;

        NowWatching = was with { Time = time, Paused = paused, Duration = duration, At = DateTime.UtcNow };
        // For example, an estimate of 103 s and a reported 110 s differ by 7 s, which is more than
        // 5, so presence is refreshed. A reported 104 s isn't.
        if (paused != was.Paused || Math.Abs(time - shown) > 5 || duration != was.Duration)
            _app.Discord.Update();
    }

    internal static double? Num(object? v) => v switch
    {
        double x => x,
        float x => x,
        int x => x,
        long x => x,
        JsonElement e when e.ValueKind == JsonValueKind.Number => e.GetDouble(),
        _ => null
    };

    internal static bool? Bool(object? v) => v switch
    {
        bool x => x,
        JsonElement { ValueKind: JsonValueKind.True } => true,
        JsonElement { ValueKind: JsonValueKind.False } => false,
        _ => null
    };

    public void ShowHub() => _app.Main.ShowFromTray();

    public void PostError(string message, double session) =>
        _app.Main.PostPlayer("player-error", new Dictionary<string, object?> { ["message"] = message, ["session"] = session });

    public void OnClosed(double session)
    {
        _app.Precache.Playing = null;
        PostClosed(session);
    }

    private void PostClosed(double session)
    {
        // Presence is cleared when the current film closed, or when no film is open any more.
        if (session == _session || !_open)
        {
            NowWatching = null;
            _app.Discord.Update();
        }
        PostClosedToPage(session);
    }

    private void PostClosedToPage(double session) =>
        _app.Main.PostPlayer("player-state", new Dictionary<string, object?> { ["closed"] = true, ["session"] = session });

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // _open is left as it was, but OnGone checks _disposed and so doesn't post a second close.
        _link?.Dispose();
        _link = null;
        _window?.Close();
    }

    // A child process's end of the pipe. Messages both ways are a line of JSON each.
    private sealed class Link(NamedPipeServerStream pipe, int processId) : IDisposable
    {
        /// <summary>
        /// The UTF-8 encoding is created without a byte order mark, and each message ends with
        /// "\n", so the reader gets one JSON document per line. AutoFlush sends each line as soon
        /// as it is written.
        /// </summary>
        private readonly StreamWriter _writer = new(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        private readonly object _gate = new();

        public NamedPipeServerStream Pipe { get; } = pipe;
        public int ProcessId { get; } = processId;
        public bool IsConnected => Pipe.IsConnected;

        public bool Send(object message)
        {
            var line = JsonSerializer.Serialize(message);
            // The lock keeps lines from different threads from interleaving on the pipe.
            lock (_gate)
            {
                try
                {
                    _writer.WriteLine(line);
                    return true;
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            // Disposing a pipe that has already broken may throw, and that is ignored.
            try { Pipe.Dispose(); } catch { }
        }
    }
}
