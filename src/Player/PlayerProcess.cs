using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace HubDesktop.Player;

/// <summary>The player's own process: this same exe, started through the browser with the command line that
/// <see cref="PlayerService"/> builds. It connects back over the named pipe, opens and commands a
/// <see cref="PlayerWindow"/> as the hub's "open" and "cmd" lines say, sends back what the window reports
/// ("state", "error", "closed", "show-hub", and "log" for the hub's log), and exits with its parent.</summary>
internal static class PlayerProcess
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>PlayerService always puts "--player &lt;pipe&gt; --parent &lt;pid&gt;" first, so only that
    /// shape is taken for a helper launch; anything else goes on to the hub's own parsing.</summary>
    public static bool IsLaunch(string[] args) =>
        args.Length >= 4 && args[0] == "--player" && args[2] == "--parent" && int.TryParse(args[3], out _);

    /// <returns>The process's exit code.</returns>
    public static int Run(string[] args)
    {
        // The rest is the hub's own options (--data-dir), so the player's windows share its taskbar identity.
        AppIdentity.Apply(LaunchOptions.Parse(args.Skip(4).ToArray()));
        ApplicationConfiguration.Initialize();
        using var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous);
        try { pipe.Connect((int)ConnectTimeout.TotalMilliseconds); }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return 1; }
        using var helper = new Helper(pipe, int.Parse(args[3]));
        Application.Run(helper);
        return 0;
    }

    /// <summary>The helper's side of the pipe, and the host of its window.</summary>
    private sealed class Helper : ApplicationContext, IPlayerHost
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly int _parent;
        private readonly StreamWriter _writer;
        private readonly object _gate = new();
        /// <summary>Pipe lines are read on a thread of their own and handled on this one's thread.</summary>
        private readonly Control _ui = new();
        private readonly System.Windows.Forms.Timer _parentCheck = new() { Interval = 1000 };
        private PlayerWindow? _window;

        public Helper(NamedPipeClientStream pipe, int parent)
        {
            _pipe = pipe;
            _parent = parent;
            _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            _ui.CreateControl();
            _ = _ui.Handle;
            _parentCheck.Tick += (_, _) => { if (!IsAlive(_parent)) Quit(); };
            _parentCheck.Start();
            new Thread(Read) { IsBackground = true, Name = "player pipe" }.Start();
        }

        private static bool IsAlive(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
        }

        private void Read()
        {
            try
            {
                using var reader = new StreamReader(_pipe, Encoding.UTF8);
                while (reader.ReadLine() is { } line)
                {
                    if (line.Length == 0) continue;
                    JsonElement msg;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        msg = doc.RootElement.Clone();
                    }
                    catch (JsonException) { continue; }
                    _ui.BeginInvoke(new Action(() => OnMessage(msg)));
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            // The hub closed its end, or is gone: so is the player.
            try { _ui.BeginInvoke(new Action(Quit)); }
            catch (InvalidOperationException) { }
        }

        private void OnMessage(JsonElement m)
        {
            var msg = m.TryGetProperty("msg", out var inner) ? inner : default;
            switch (PlayerMessages.Str(m, "type"))
            {
                case "open":
                    try
                    {
                        Mpv.Load(PlayerMessages.Str(m, "path") ?? throw new InvalidDataException("no player library"));
                        if (_window is null || _window.IsDisposed)
                            _window = new PlayerWindow(this, PlayerMessages.Str(m, "cacheDir") ?? Path.GetTempPath());
                        _window.Play(PlayerMessages.ParseOpen(msg, PlayerMessages.Str(m, "play") ?? "", PlayerMessages.Str(m, "source") ?? "",
                            PlayerMessages.Bool(m, "precached"), PlayerMessages.Bool(m, "home")));
                    }
                    catch (Exception ex)
                    {
                        Send(new { type = "log", text = "opening: " + ex });
                        PostError("The player couldn't start: " + ex.Message, PlayerMessages.Num(msg, "session") ?? 0);
                    }
                    break;
                case "cmd":
                    PlayerMessages.ApplyCommand(_window, msg);
                    break;
            }
        }

        private void Quit()
        {
            _parentCheck.Stop();
            if (_window is { IsDisposed: false } window) window.Close();
            ExitThread();
        }

        private void Send(object message)
        {
            var line = JsonSerializer.Serialize(message);
            lock (_gate)
            {
                try { _writer.WriteLine(line); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        }

        public void PostState(Dictionary<string, object?> fields) => Send(new { type = "state", fields });
        public void PostError(string message, double session) => Send(new { type = "error", message, session });
        public void OnClosed(double session) => Send(new { type = "closed", session });
        public void ShowHub() => Send(new { type = "show-hub" });

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _parentCheck.Dispose();
                _ui.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
