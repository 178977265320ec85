using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using HubDesktop.Streaming;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 13's jobs, through StreamService as the stream window calls it. The window is WPF, which
/// Mono lacks, so the program runs in this process on a UI thread of its own, with the browser and server
/// stand-ins and the ffmpeg stand-in beside it, and the test presses the window's buttons in code.</summary>
public sealed class StreamTests
{
    /// <summary>One UI thread for every program these tests run in this process: Mono's Windows Forms
    /// pumps a message loop only on the first thread that runs one.</summary>
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        var ready = new ManualResetEventSlim();
        Control ui = null!;
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui;
    });

    /// <summary>The program in this process, with its own data dir and server; it quits as Program's
    /// Main does, disposing itself when its thread would end.</summary>
    private sealed class Hub : IDisposable
    {
        public HubProcess Process { get; } = new();
        public HubApp App { get; private set; } = null!;
        public StreamService Streams => App.Streams;
        /// <summary>The states the publisher went through, each change once.</summary>
        public List<StreamState> States { get { lock (_states) return [.. _states]; } }
        private readonly List<StreamState> _states = [];
        private readonly ManualResetEventSlim _exited = new();
        private SingleInstance? _single;

        public Hub(bool signIn = true)
        {
            try
            {
                UiThread.Value.Invoke(new Action(() =>
                {
                    HubDesktop.Log.Init(Process.DataDir);
                    _single = new SingleInstance(Process.DataDir);
                    App = new HubApp(LaunchOptions.Parse(["--data-dir", Process.DataDir]), _single);
                    App.ThreadExit += (_, _) => { App.Dispose(); _single.Dispose(); _exited.Set(); };
                    App.Streams.Publisher.StateChanged += () => { lock (_states) if (_states.Count == 0 || _states[^1] != Streams.Publisher.State) _states.Add(Streams.Publisher.State); };
                }));
                Process.WaitReady();
                if (signIn) Process.SignIn();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>Runs on the program's UI thread, as the window's buttons do, and waits for it.</summary>
        public void Ui(Func<Task> work, int seconds = 90)
        {
            var done = new TaskCompletionSource<bool>();
            App.RunOnUi(async () =>
            {
                try { await work(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            });
            Assert.True(done.Task.Wait(seconds * 1000), "the stream call didn't finish: " + Process.Log);
        }

        /// <summary>Start, as the window's button does: ffmpeg made ready first.</summary>
        public void Start(StreamSettings settings) => Ui(async () =>
        {
            await Streams.PrepareAsync(settings, null);
            await Streams.StartAsync(settings);
        });

        /// <summary>The publisher's state, with its error when there is one.</summary>
        public (StreamState, string?) State => (Streams.Publisher.State, Streams.Publisher.LastError);

        public JsonObject Server => (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(Process.ServerData, "video-stream.json")))!;

        public JsonObject Session(string tag) => (JsonObject)Server["sessions"]![tag]!;

        public string? Live => (string?)Server["live"];

        public string TrayText => ((NotifyIcon)typeof(Tray).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(App.Tray)!).Text;

        /// <summary>Quits as the menu's Quit does, and waits until the program has shut down.</summary>
        public void Exit()
        {
            App.RunOnUi(() => App.Exit(askFirst: false));
            Assert.True(_exited.Wait(30000), "the program didn't quit");
        }

        public void Dispose()
        {
            try { if (App != null && !_exited.IsSet) Exit(); }
            finally { Process.Dispose(); }
        }
    }

    /// <summary>ffmpeg processes this test run started (the stand-in becomes ffmpeg in place).</summary>
    private static int Ffmpegs()
    {
        var me = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
        return Directory.GetDirectories("/proc").Count(d =>
        {
            try { var stat = File.ReadAllText(d + "/stat").Split(' '); return stat[1] == "(ffmpeg)" && stat[3] == me; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        });
    }

    /// <summary>The label of the menu's stream item, as the page last got it.</summary>
    private static string? StreamItem(Hub hub) => hub.Process.Received().Last(m => Is(m, "type", "menu")).GetProperty("items").EnumerateArray()
        .SelectMany(menu => menu.GetProperty("items").EnumerateArray())
        .Where(item => item.TryGetProperty("id", out var id) && id.GetString() == "stream").Select(item => item.GetProperty("label").GetString()).FirstOrDefault();

    [Fact]
    public void Streaming_the_screen_with_ffmpeg_reaches_the_server_and_stop_ends_it()
    {
        using var hub = new Hub();
        var settings = hub.Streams.Settings;
        hub.Start(settings);
        Assert.Equal((StreamState.Streaming, null), hub.State);
        Assert.Equal([StreamState.Connecting, StreamState.Streaming], hub.States);
        var live = hub.Live!;
        Assert.Equal("demo", (string?)hub.Session(live)["publisher"]);
        Assert.Equal(1, Ffmpegs());
        Assert.Equal("0", settings.SourceId); // the main monitor, settled for the engine
        WaitFor(() => hub.TrayText == "AC-Server Hub - streaming", "the tray to follow");
        WaitFor(() => hub.Process.HasReceived(m => Is(m, "type", "stream-state") && Is(m, "state", "streaming")), "the page told");
        WaitFor(() => StreamItem(hub) == "&Stream settings…", "the menu to follow");
        WaitFor(() => hub.Streams.Publisher.ActualBitrateKbps > 0, "the server's measured rate");

        hub.Ui(hub.Streams.StopAsync);
        Assert.Equal(StreamState.Idle, hub.Streams.Publisher.State);
        WaitFor(() => Ffmpegs() == 0 && (bool?)hub.Session(live)["open"] == false, "ffmpeg to end");
        Assert.True((long)hub.Session(live)["bytes"]! > 10000);
        WaitFor(() => hub.TrayText == "AC-Server Hub", "the tray to follow");
        WaitFor(() => hub.Process.Received().Last(m => Is(m, "type", "stream-state")).GetRawText().Contains("\"idle\"")
            && StreamItem(hub) == "&Stream your screen…", "the page and the menu told");
    }

    [Fact]
    public void A_new_bitrate_switches_ffmpeg_without_a_gap_and_a_call_makes_it_restart_private()
    {
        using var hub = new Hub();
        var settings = hub.Streams.Settings;
        hub.Start(settings);
        var first = hub.Live!;
        settings.BitrateKbps = 1200;
        settings.BitrateManuallySet = true;
        hub.Ui(() => hub.Streams.ApplyAsync(settings));
        var second = hub.Live!;
        Assert.NotEqual(first, second);
        Assert.Equal(1200, hub.Streams.Publisher.CurrentBitrateKbps);
        Assert.Equal([StreamState.Connecting, StreamState.Streaming], hub.States); // no gap
        WaitFor(() => (bool?)hub.Session(first)["open"] == false && Ffmpegs() == 1, "the first ffmpeg to end");

        hub.Process.Event(new { ev = "call-state", inCall = true, with = "guest" });
        WaitFor(hub.Streams.WouldBePrivate, "the call");
        hub.Ui(() => hub.Streams.ApplyAsync(settings));
        Assert.Equal(StreamState.Streaming, hub.Streams.Publisher.State);
        Assert.Equal([StreamState.Connecting, StreamState.Streaming, StreamState.Idle, StreamState.Connecting, StreamState.Streaming], hub.States);
        Assert.True((bool)hub.Session(hub.Live!)["privateToCall"]!);
        Assert.True(hub.Streams.Publisher.PrivateToCall);

        // Quitting while live ends ffmpeg too.
        var last = hub.Live!;
        hub.Exit();
        WaitFor(() => Ffmpegs() == 0 && (bool?)hub.Session(last)["open"] == false, "ffmpeg to end with the program");
    }

    [Fact]
    public void The_server_lowers_the_bitrate_for_a_slow_viewer_and_another_publisher_ends_the_stream()
    {
        using var hub = new Hub();
        // guest watches over a slow link from the start.
        File.WriteAllText(Path.Combine(hub.Process.ServerData, "video-viewers.json"), "[{\"name\":\"guest\",\"kbps\":1000}]");
        var started = DateTime.UtcNow;
        hub.Start(hub.Streams.Settings);
        var first = hub.Live!;
        Assert.Equal("guest", hub.Streams.Publisher.ReducedFor);
        Assert.Equal(["guest"], hub.Streams.Publisher.ViewerNames!);
        WaitFor(() => hub.Streams.Publisher.CurrentBitrateKbps == 1000, "the switch down", 60);
        // Down at 80 % or less of the rate, 8 s after the last switch (the start), to a second ffmpeg.
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(8));
        Assert.NotEqual(first, hub.Live);
        Assert.Equal(1000, (int)hub.Server["reports"]!["demo"]!["bitrateKbps"]!);

        // guest may stream too now, and does, with the ffmpeg stand-in.
        var accounts = Path.Combine(hub.Process.ServerData, "accounts.json");
        var list = JsonNode.Parse(File.ReadAllText(accounts))!.AsArray();
        list.First(a => (string?)a!["username"] == "guest")!["features"] = new JsonArray("videostream");
        File.WriteAllText(accounts, list.ToJsonString());
        var cookies = new System.Net.CookieContainer();
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = hub.Process.Server };
        http.PostAsync("api/login", new StringContent("{\"username\":\"guest\",\"password\":\"guest\"}")).Result.EnsureSuccessStatusCode();
        var token = (string)JsonNode.Parse(http.PostAsync("api/whip-token", new StringContent("")).Result.Content.ReadAsStringAsync().Result)!["token"]!;
        using var other = System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe"),
            $"-loglevel error -re -f lavfi -i testsrc2=size=320x240:rate=15 -c:v libx264 -bf 0 -f whip -authorization {token} {hub.Process.Server}whip/video-stream")
            { UseShellExecute = false, RedirectStandardInput = true })!;
        try
        {
            WaitFor(() => hub.Streams.Publisher.State == StreamState.Error, "the stream to end");
            Assert.Equal("guest started streaming, which ended this stream.", hub.Streams.Publisher.LastError);
            WaitFor(() => Ffmpegs() == 1 && hub.TrayText == "AC-Server Hub", "its ffmpeg to end and the tray to follow");
        }
        finally { other.Kill(); }

        // No stream window was open, so the notice says so; clicked, it opens the window (here: says why not).
        var notice = "";
        WaitFor(() => (notice = Xdo("search", "--onlyvisible", "--name", "^Your stream stopped$").Trim()).Length > 0, "the notice");
        var at = Xdo("getwindowgeometry", "--shell", notice).Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
        Retry(() => { if (Xdo("search", "--onlyvisible", "--name", "^Your stream stopped$").Length > 0) Xdo("mousemove", (int.Parse(at["X"]) + 60).ToString(), (int.Parse(at["Y"]) + 20).ToString(), "click", "1"); },
            () => hub.Process.Log.Contains("error opening the stream window"), "the window asked for");
        // Its message box follows the log line; under Mono, opened from the notice's click, it doesn't always stay.
        UiThread.Value.BeginInvoke(new Action(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == "AC-Server Hub")?.Close()));
        WaitFor(() => Xdo("search", "--onlyvisible", "--name", "^AC-Server Hub$").Length == 0, "its message closed");
    }

    private static string Xdo(params string[] args)
    {
        using var xdotool = System.Diagnostics.Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    /// <summary>Starts with the settings changed so, and the start fails: Error, no ffmpeg left; the reason.</summary>
    private static string StartFails(Hub hub, Action<StreamSettings>? change = null)
    {
        var settings = hub.Streams.Settings.Clone();
        change?.Invoke(settings);
        hub.Start(settings);
        Assert.Equal(StreamState.Error, hub.Streams.Publisher.State);
        Assert.Equal(0, Ffmpegs());
        return hub.Streams.Publisher.LastError!;
    }

    [Fact]
    public void Starting_signed_out_without_the_feature_or_without_the_server_fails_with_the_reason()
    {
        using var hub = new Hub(signIn: false);
        Assert.Equal("Sign in to AC-Server Hub first - the stream goes out as your Hub account.", StartFails(hub));
        hub.Process.SignIn("guest", "guest");
        Assert.Equal("Your account can't stream - ask the admin to turn on Public Video Stream for it.", StartFails(hub));
        hub.App.Settings.ServerUrl = "http://127.0.0.1:9/";
        Assert.Equal("Connection refused", StartFails(hub));
    }

    [Fact]
    public void An_ffmpeg_that_cannot_start_fails_the_start_instead_of_hanging()
    {
        using var hub = new Hub();
        // dshow: Windows' ffmpeg has it, Debian's not.
        Assert.StartsWith("ffmpeg never connected to the audio pipe - it likely failed to start.", StartFails(hub, s => s.SourceType = "camera"));
    }

    [Fact]
    public void The_direct_engine_says_why_it_cant_run_here()
    {
        using var hub = new Hub();
        Assert.Equal("This PC has no graphics card with a monitor on it that the Direct engine can capture and encode on (no NVIDIA GPU with NVENC). Use the ffmpeg / software engine.",
            StartFails(hub, s => s.Engine = "Direct"));
    }

    [Fact]
    public void The_menu_the_stream_flag_and_command_open_the_window_or_say_why_not()
    {
        using var hub = new HubProcess().Start("--stream").WaitReady();
        WaitFor(() => hub.Log.Contains("error opening the stream window"), "the window's own error");
        hub.Event(new { ev = "menu-click", id = "stream" });
        hub.Run(["--stream"]);
        WaitFor(() => hub.Log.Split('\n').Count(l => l.Contains("error opening the stream window")) == 3, "the window asked for twice more");
        Assert.Contains("PresentationFramework", hub.Log);
        Assert.False(hub.Process!.HasExited);
    }
}
