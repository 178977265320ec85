using System.Net.Http;
using System.Text.Json;
using Application = System.Windows.Application;

namespace HubDesktop.Streaming;

/// <summary>The tray's stream button and the small stream window, pinned over the game instead.</summary>
internal sealed class StreamService : IDisposable
{
    private readonly HubApp _app;
    /// <summary>Kept in an object field: Mono loads every field's type with the class, and WPF isn't
    /// there, so a StreamWindow field would make constructing this service throw.</summary>
    private StreamWindow? _window { get => (StreamWindow?)_windowObject; set => _windowObject = value; }
    private object? _windowObject;
    private StreamState _lastState;
    private bool _wasInCall;

    public StreamSettings Settings { get; }

    /// <summary>The settings the live broadcast actually uses, so a "needs a restart" shows.</summary>
    public object? AppliedConfig { get; set; }
    public event Action? Changed;
    public StreamPublisher Publisher { get; } = new();

    public StreamService(HubApp app)
    {
        _app = app;
        Settings = StreamSettings.Load(app.Options.DataDir);
        StreamPublisher.FfmpegLogPath = Path.Combine(app.Options.DataDir, "ffmpeg.log");
        // The publisher can raise this off the UI thread; the handler touches the tray, the main
        // window and the stream window, so it is marshalled over first.
        Publisher.StateChanged += () => app.RunOnUi(OnPublisherChanged);
    }

    public bool IsActive =>
        Publisher.State is StreamState.Connecting or StreamState.Streaming;

    public string DataDir => _app.Options.DataDir;

    /// <summary>Who the hub's stream server knows you as - also what viewers see.</summary>
    public async Task<string?> WhoAmIAsync()
    {
        try
        {
            var cookies = await _app.Main.GetServerCookiesAsync();
            using var handler = new HttpClientHandler { CookieContainer = cookies };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await http.GetAsync(new Uri(_app.Settings.ServerUri, "/api/me"));
            if (!response.IsSuccessStatusCode) return null;
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return json.RootElement.TryGetProperty("username", out var name) ? name.GetString() : null;
        }
        catch { return null; }
    }

    public string StateName => Publisher.State switch
    {
        StreamState.Streaming => "streaming",
        StreamState.Connecting => "connecting",
        StreamState.Error => "error",
        _ => "idle",
    };

    private void OnPublisherChanged()
    {
        var state = Publisher.State;
        // Changed still fires on repeat states so the window refreshes, but logging, the tray and
        // the notice only follow a real change of state.
        if (state != _lastState)
        {
            var wasStreaming = _lastState == StreamState.Streaming;
            _lastState = state;
            Log.Info("stream: " + StateName + (state == StreamState.Error ? " - " + Publisher.LastError : ""));
            _app.Main.PostStreamState();
            _app.Tray.SetStreaming(IsActive);
            // The notice shows only when a running broadcast fails and no stream window is open;
            // an error while connecting, or one the window already shows, stays quiet.
            if (state == StreamState.Error && wasStreaming && _windowObject == null)
            {
                _app.Notifier.ShowInfo("Your stream stopped", Publisher.LastError ?? "The stream isn't running.", "stream", null);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Make sure the stream engine's ffmpeg is on this PC - one download, then it stays.</summary>
    public async Task PrepareAsync(StreamSettings settings, IProgress<double>? ffmpegProgress)
    {
        // The Direct engine doesn't use ffmpeg, so nothing is downloaded for it.
        if (settings.Engine == "Direct") return;
        StreamPublisher.FfmpegPath = await FfmpegTool.EnsureAsync(
            _app.Settings.ServerUri, _app.Options.DataDir, ffmpegProgress, CancellationToken.None);
    }

    /// <summary>Whether this broadcast would be filed as private - and whether the user has picked
    /// to go public during this call instead.</summary>
    public bool ChosePublic { get; set; }

    public bool WouldBePrivate() => _app.Main.InCall && !ChosePublic;

    public string CallWith => _app.Main.CallWith;

    public void OnCallChanged(bool inCall)
    {
        // A new call resets the choice to private, but not while live, so a running broadcast
        // keeps the visibility it started with.
        if (inCall && !_wasInCall && !IsActive) ChosePublic = false; // a new call - private again
        _wasInCall = inCall;
        Changed?.Invoke();
    }

    public async Task StartAsync(StreamSettings settings)
    {
        // The monitor is settled for the engine before the replay is told, since DirectMonitorOf
        // reads the settings after it.
        CaptureSources.MonitorForEngine(settings);
        await _app.Replay.StreamStartingAsync(DirectMonitorOf(settings));

        // The replay step runs first; cookies are fetched after it so they are current when the
        // publisher connects.
        var cookies = await _app.Main.GetServerCookiesAsync();
        await Publisher.StartAsync(settings, _app.Settings.ServerUri, cookies, WouldBePrivate());
    }

    public async Task ApplyAsync(StreamSettings settings)
    {
        CaptureSources.MonitorForEngine(settings);
        await _app.Replay.StreamStartingAsync(DirectMonitorOf(settings));
        // No cookies are passed here: this changes a broadcast that is already connected.
        await Publisher.ApplySettingsAsync(settings, WouldBePrivate());
    }

    /// <summary>
    /// Only the Direct engine capturing a monitor gives a monitor index; a SourceId that isn't a
    /// number counts as monitor 0, and a window source or ffmpeg gives null.
    /// </summary>
    private static int? DirectMonitorOf(StreamSettings settings) =>
        settings.Engine == "Direct" && settings.SourceType != "window"
            ? (int.TryParse(settings.SourceId, out var m) ? m : 0)
            : null;

    /// <summary>The running game's window, to pin the stream window on top of it.</summary>
    public nint? GameWindow => _app.Games.Current?.Window;

    /// <summary>Our own windows' process ids, so the live preview doesn't show it all again
    /// behind itself.</summary>
    public int[] OwnProcessIds => [Environment.ProcessId, _app.Main.BrowserProcessId ?? 0];

    public async Task StopAsync()
    {
        await Publisher.StopAsync();
        // Cleared so that, with nothing live, no settings show as needing a restart.
        AppliedConfig = null;
    }

    public void ShowWindow()
    {
        try
        {
            // A method of its own, so that where WPF can't load (Mono) calling it fails within this
            // try and the message below says so; compiled into ShowWindow, ShowWindow itself failed.
            Open();
            void Open()
            {
            // Under the tray alone no WPF Application may exist yet; one is made that won't quit
            // when this window closes.
            if (Application.Current == null)
                new Application().ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            if (_window != null)
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                    _window.WindowState = System.Windows.WindowState.Normal;
                _window.Show();
                _window.Activate();
                return;
            }
            _window = new StreamWindow(this);
            // The window runs beside a Windows Forms message loop, and without this its text boxes
            // don't get keystrokes.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(_window);
            // Clearing the field lets the next ShowWindow build a fresh window instead of showing
            // a closed one.
            _window.Closed += (_, _) => _window = null;
            _window.Show();
            _window.Activate();
            }
        }
        catch (Exception ex)
        {
            Log.Error("opening the stream window", ex);
            System.Windows.Forms.MessageBox.Show(
                "The stream window couldn't open.\n\n" + ex.Message, "AC-Server Hub",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    public void Dispose()
    {
        try
        {
            if (_windowObject != null) CloseWindow();
        }
        catch { /* window may already be gone */ }
        // The publisher is disposed even if closing the window threw.
        Publisher.Dispose();
    }

    /// <summary>Apart from Dispose, so that where WPF can't load (Mono) only this call fails.</summary>
    private void CloseWindow() => _window!.Close();
}
