using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HubDesktop.Native;
using HubDesktop.Screenshots;
using HubDesktop.Streaming;

namespace HubDesktop.Replay;

/// <summary>Instant replay: keeps the last seconds of the screen in the background and saves them as a
/// clip on the hotkey or the menu. It runs the <see cref="ReplayRecorder"/> the Replay* settings ask for,
/// starts it again when it stops, and keeps the stretches the user is away out of it.</summary>
internal sealed class ReplayService : IDisposable
{
    /// <summary>The monitor recorded: the first one, which is the main screen.</summary>
    private const int Monitor = 0;

    private readonly HubApp _app;
    private readonly HotkeyWindow _hotkey = new();
    /// <summary>Asks how long the PC has been without input; on the UI thread, like the recorder's state.</summary>
    private readonly System.Windows.Forms.Timer _awayCheck = new() { Interval = 5000 };
    private ReplayRecorder? _recorder;
    /// <summary>One being started, so that quitting meanwhile still ends its ffmpeg.</summary>
    private ReplayRecorder? _starting;
    private CancellationTokenSource? _startCts;
    /// <summary>What the running (or starting) recorder was started with, so a change of another setting
    /// (the shortcut, the away time) leaves it running.</summary>
    private string? _startedWith;
    /// <summary>Counts the starts: a start that a newer one has overtaken gives up.</summary>
    private int _generation;
    private string? _ffmpeg;
    private bool _suspended, _saving, _away, _disposed;
    /// <summary>The monitor a stream's Direct engine took, which the recorder then leaves to it.</summary>
    private int? _streamMonitor;

    public ReplayService(HubApp app)
    {
        _app = app;
        _hotkey.Pressed += SaveClip;
        _awayCheck.Tick += (_, _) => CheckAway();
        _awayCheck.Start();
        // Segment folders a crash left behind; each recorder makes its own below this one.
        ReplayRecorder.DeleteFolder(SegmentsRoot);
        // Once the message loop runs, so the awaits of a start come back to the UI thread.
        app.RunOnUi(Apply);
    }

    public event Action? Changed;
    /// <summary>Where the clips are saved: a folder of their own in the user's Videos.</summary>
    public string ClipsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "AC-Server Hub");
    private string SegmentsRoot => Path.Combine(_app.Options.DataDir, "replay");
    /// <summary>The registered shortcut, or null when none is.</summary>
    public string? HotkeyText { get; private set; }
    public string? HotkeyError { get; private set; }
    /// <summary>What the running recorder records, or null when none runs.</summary>
    public string? Recording { get; private set; }
    /// <summary>How it records (which encoder, and why), beside what it records.</summary>
    public string? Note { get; private set; }
    public string? Error { get; private set; }
    /// <summary>What the recorder is doing, for Preferences and the diagnostics.</summary>
    public string Describe() =>
        Recording is { } what ? "recording " + what : Error is { } error ? "not recording: " + error : _app.Settings.ReplayEnabled ? "not recording" : "off";

    /// <summary>Follows the Replay* settings (and AwayAfterMinutes) after a change.</summary>
    public void Apply()
    {
        // The away time is read at every check; only what the recorder records starts it again.
        if (Wanted() != _startedWith) Restart();
        ApplyHotkey();
    }

    /// <summary>Stands the shortcut down while Preferences records a new one.</summary>
    public void Suspend(bool suspend)
    {
        if (_suspended == suspend) return;
        _suspended = suspend;
        ApplyHotkey();
    }

    /// <summary>The shortcut is held only while the replay is on: off, the keys stay with other programs.</summary>
    private void ApplyHotkey()
    {
        _hotkey.Unregister();
        HotkeyText = null;
        HotkeyError = null;
        var spec = _app.Settings.ReplayHotkey;
        if (_app.Settings.ReplayEnabled && !_suspended && !string.IsNullOrWhiteSpace(spec))
        {
            if (Hotkey.Parse(spec) is not { } wanted) HotkeyError = "That shortcut can't be used.";
            else if (_hotkey.Register(wanted, out var problem)) HotkeyText = wanted.ToString();
            else
            {
                HotkeyError = problem;
                Log.Info($"replay shortcut {wanted}: {problem}");
            }
        }
        _app.MenuBar?.Update();
    }

    /// <summary>The settings that decide what is recorded, or null when the replay is off.</summary>
    private string? Wanted()
    {
        var s = _app.Settings;
        return s.ReplayEnabled ? $"{s.ReplaySeconds}|{s.ReplayResolution}|{s.ReplayFps}|{s.ReplayCodec}|{s.ReplayHdr}|{s.ReplayHubAudio}" : null;
    }

    /// <summary>Ends the running recorder (off the UI thread: ffmpeg takes a moment to go) and, with the
    /// replay on, starts one with the settings as they are now.</summary>
    private async void Restart()
    {
        var generation = ++_generation;
        _startCts?.Cancel();
        _startedWith = Wanted();
        var old = _recorder;
        _recorder = null;
        Recording = null;
        _app.MenuBar?.Update();
        if (old != null) await Task.Run(old.Dispose);
        if (generation != _generation || _disposed) return;
        if (_startedWith == null)
        {
            Error = Note = null;
            Changed?.Invoke();
            return;
        }

        var cts = _startCts = new CancellationTokenSource();
        ReplayRecorder? recorder = null;
        try
        {
            var s = _app.Settings;
            _ffmpeg = await FfmpegTool.EnsureAsync(s.ServerUri, _app.Options.DataDir, null, cts.Token);
            var screen = Screen.PrimaryScreen.Bounds;
            var (width, height) = Scaled(s.ReplayResolution, screen.Width, screen.Height);
            var fps = s.ReplayFps;
            var (direct, why) = Direct(screen, width, height, fps);
            var hdr = direct?.IsHdr == true;
            var codec = direct != null ? "H.265 (NVENC)" : s.ReplayCodec == "H.265" ? "H.265" : "H.264";
            var description = $"{width}×{height} at {fps} fps, {codec}{(hdr ? " HDR" : "")}, the last {s.ReplaySeconds} s";
            Note = direct != null ? "The graphics card encodes it." : "ffmpeg encodes it on the processor" + (why != null ? ": " + why : ".");
            // Wrapping reuses the oldest listed segment's name while it's being written, so two more than
            // the seconds need are kept.
            var keep = (int)Math.Ceiling(s.ReplaySeconds / ReplayRecorder.SegmentSeconds) + 2;
            recorder = _starting = new ReplayRecorder(Path.Combine(SegmentsRoot, Guid.NewGuid().ToString("N")), keep, description);
            // Windows' desktop capture in ffmpeg; keyframes every 2 s, so each segment starts with one.
            var video = $"ddagrab=output_idx={Monitor}:framerate={fps},hwdownload,format=bgra,scale={width}:{height},format=yuv420p";
            var encoder = s.ReplayCodec == "H.265"
                ? new[] { "-c:v", "libx265", "-preset", "ultrafast", "-x265-params", "log-level=error", "-g", (2 * fps).ToString(CultureInfo.InvariantCulture) }
                : new[] { "-c:v", "libx264", "-preset", "ultrafast", "-g", (2 * fps).ToString(CultureInfo.InvariantCulture) };
            var started = await recorder.StartAsync(_ffmpeg, video, direct, encoder, s.ReplayHubAudio, cts.Token);
            if (generation != _generation || _disposed) return;
            if (!started)
            {
                Error = recorder.Error;
                Log.Info("instant replay didn't start: " + Error);
                return;
            }
            if (_away) recorder.MarkAway(DateTime.UtcNow);
            recorder.Exited += r => _app.RunOnUi(() => OnExited(r));
            _recorder = recorder;
            Recording = description;
            Error = null;
            Log.Info("instant replay: recording " + description);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Error("starting the instant replay", e);
            if (generation == _generation) Error = e.Message;
        }
        finally
        {
            if (_starting == recorder) _starting = null;
            // One that didn't start, or was overtaken: its ffmpeg and segments go.
            if (recorder != null && recorder != _recorder) _ = Task.Run(recorder.Dispose);
            if (generation == _generation)
            {
                _app.MenuBar?.Update();
                Changed?.Invoke();
            }
        }
    }

    /// <summary>The size asked for, never above the screen's own, with the screen's shape and even sides.</summary>
    private static (int Width, int Height) Scaled(string resolution, int screenWidth, int screenHeight)
    {
        var height = int.TryParse(resolution.TrimEnd('p'), out var h) && h < screenHeight ? h : screenHeight;
        return ((int)Math.Round(screenWidth * (double)height / screenHeight / 2) * 2, height / 2 * 2);
    }

    /// <summary>The graphics card's encoder, when the monitor's GPU has NVENC for H.265 and no stream holds
    /// the monitor; otherwise null and why not.</summary>
    private (DirectReplaySource? Source, string? Why) Direct(Rectangle screen, int width, int height, int fps)
    {
        var s = _app.Settings;
        if (s.ReplayCodec != "H.265") return (null, null);
        if (_streamMonitor == Monitor && _app.Streams.IsActive) return (null, "the stream has the monitor.");
        try
        {
            if (NvencSupport.ProbeMonitors().ElementAtOrDefault(Monitor) is not { } gpu) return (null, "this PC has no graphics card with NVENC.");
            if (gpu.ProblemWith("h265_nvenc") is { } problem) return (null, problem);
            return (new DirectReplaySource(Monitor, new Rectangle(0, 0, screen.Width & ~1, screen.Height & ~1), width, height, fps,
                (int)(width * height * fps * 0.12 / 1000), s.ReplayHdr && gpu.Hdr10Bit), null);
        }
        catch (Exception e)
        {
            Log.Error("the graphics card's encoder for the instant replay", e);
            return (null, e.Message);
        }
    }

    /// <summary>ffmpeg stopped on its own (it crashed, or the capture went away): a new one takes over.</summary>
    private void OnExited(ReplayRecorder recorder)
    {
        if (recorder != _recorder || _disposed) return;
        Log.Info("instant replay stopped (" + recorder.Error + "), starting it again");
        Error = recorder.Error;
        Restart();
    }

    /// <summary>Away (no input for AwayAfterMinutes; 0 never) from the moment it's noticed, back from the
    /// input that ended it.</summary>
    private void CheckAway()
    {
        var info = new LastInputInfo { Size = 8 };
        if (!GetLastInputInfo(ref info)) return;
        var idle = TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
        var minutes = _app.Settings.AwayAfterMinutes;
        var away = minutes > 0 && idle >= TimeSpan.FromMinutes(minutes);
        if (away == _away) return;
        _away = away;
        Log.Info(away ? "instant replay: away" : "instant replay: back");
        if (away) _recorder?.MarkAway(DateTime.UtcNow);
        else _recorder?.MarkBack(DateTime.UtcNow - idle);
    }

    /// <summary>Saves the last ReplaySeconds into the clips folder, one clip at a time.</summary>
    public async void SaveClip()
    {
        if (_recorder is not { } recorder)
        {
            _app.Notifier.ShowInfo("Instant replay isn't recording", Error ?? "Turn it on in Preferences.", "replay");
            return;
        }
        if (_saving) return;
        _saving = true;
        try
        {
            var made = await recorder.SaveClipAsync(_ffmpeg!, _app.Settings.ReplaySeconds, ClipPath());
            if (made is { } clip)
            {
                Log.Info($"instant replay: saved {clip.seconds:0} s");
                _app.Notifier.ShowInfo("Replay saved", $"The last {clip.seconds:0} seconds are in {Path.GetFileName(clip.path)}.", "replay");
            }
            else _app.Notifier.ShowInfo("No replay to save", "Nothing has been recorded since you came back.", "replay");
        }
        catch (Exception e)
        {
            Log.Error("saving a replay", e);
            _app.Notifier.ShowInfo("The replay wasn't saved", e.Message, "replay");
        }
        finally { _saving = false; }
    }

    /// <summary>"Replay 2024-05-01 20.15.07.mp4", with " (2)" and on when that's taken.</summary>
    private string ClipPath()
    {
        var name = "Replay " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
        var path = Path.Combine(ClipsFolder, name + ".mp4");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(ClipsFolder, $"{name} ({n}).mp4");
        return path;
    }

    /// <summary>A stream is about to capture this monitor (null: the ffmpeg engine), so the recorder lets go of it.</summary>
    public async Task StreamStartingAsync(int? monitor)
    {
        _streamMonitor = monitor;
        if (monitor == null || _recorder?.DirectMonitor != monitor) return;
        Log.Info("instant replay: the stream takes the monitor, ffmpeg records it meanwhile");
        var recorder = _recorder;
        _recorder = null;
        // Desktop duplication is let go of before the stream asks for it; the restart then picks ffmpeg.
        await Task.Run(recorder.Dispose);
        Restart();
    }

    public void Dispose()
    {
        _disposed = true;
        _generation++;
        _startCts?.Cancel();
        _awayCheck.Dispose();
        _hotkey.Dispose();
        _starting?.Dispose();
        _recorder?.Dispose();
        _recorder = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
