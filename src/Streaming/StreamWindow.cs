/*
 * Builds the stream settings window in code and keeps it in step with both the settings object and
 * the stream service. Fill copies the settings into the controls under the _loading flag. After
 * that, every control change goes through Edited, which writes StreamSettings and then calls
 * Refresh. Start, Apply and Stop run through RunAsync: one at a time, with any exception shown in
 * the status line. The service's Changed event reaches Refresh on the window's dispatcher. Refresh
 * alone sets enabled states, privacy, status and live figures. Closing unsubscribes from the
 * service and saves the window size with the settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace HubDesktop.Streaming;

/// <summary>
/// The small stream window: source, sound and quality choices, Start / Apply / Stop, and the live
/// figures. WPF, built in code (no XAML), shown modeless beside the Windows Forms message loop.
/// It edits the service's settings in place and saves them when it starts, applies or closes.
/// </summary>
internal sealed class StreamWindow : System.Windows.Window
{
    /// <summary>
    /// The keys are the values stored in StreamSettings.Engine; the code compares against "Direct".
    /// The first entry is the fallback for an unknown value.
    /// </summary>
    private static readonly EngineOption[] Engines = [new("Ffmpeg", "Software (ffmpeg, x264)"), new("Direct", "Direct (NVIDIA NVENC)")];
    private static readonly CodecOption[] SoftwareCodecs = [new("h264_sw", "H.264 (x264)")];
    /// <summary>
    /// Refresh offers HDR only with h265_nvenc.
    /// </summary>
    private static readonly CodecOption[] NvencCodecs = [new("h264_nvenc", "H.264 (NVENC)"), new("h265_nvenc", "H.265 (NVENC)")];
    private static readonly FramerateOption[] Framerates = [new(30, "30 fps"), new(60, "60 fps")];
    /// <summary>
    /// Speeds and latencies are selected and stored as these exact strings.
    /// </summary>
    private static readonly string[] Speeds = ["Fastest", "Fast", "Balanced", "Quality", "Best Quality"];
    private static readonly string[] Latencies = ["UltraLowLatency", "LowLatency", "Normal"];

    private readonly StreamService _service;
    private readonly StreamSettings _settings;
    private readonly StackPanel _rows = new() { Margin = new Thickness(12) };
    private readonly ComboBox _source = new() { DisplayMemberPath = "DisplayName" };
    private readonly ComboBox _engine = new() { DisplayMemberPath = "Label", ItemsSource = Engines };
    private readonly TextBlock _engineProblem = Note();
    private readonly ComboBox _codec = new() { DisplayMemberPath = "Label" };
    /// <summary>
    /// Fill casts ItemsSource back to List&lt;ResolutionOption&gt;, which is why a list is built
    /// here.
    /// </summary>
    private readonly ComboBox _resolution = new() { DisplayMemberPath = "Label", ItemsSource = FfmpegCommandBuilder.Options.ToList() };
    private readonly ComboBox _fps = new() { DisplayMemberPath = "Label", ItemsSource = Framerates };
    private readonly TextBox _bitrate = new();
    /// <summary>
    /// Changes the running publisher's maximum bitrate only; the settings are not touched.
    /// </summary>
    private readonly Button _cap = new() { Content = "Set as the cap", Margin = new Thickness(6, 0, 0, 0) };
    private readonly ComboBox _speed = new() { ItemsSource = Speeds };
    private readonly ComboBox _latency = new() { ItemsSource = Latencies };
    private readonly CheckBox _hdr = new() { Content = "HDR (Direct, H.265)" };
    private readonly CheckBox _audio = new() { Content = "Stream the PC's sound" };
    private readonly ComboBox _audioDevice = new() { DisplayMemberPath = "DisplayName", ItemsSource = CaptureSources.GetAudioDevices() };
    private readonly CheckBox _excludeHub = new() { Content = "Leave out AC-Server Hub's own sound" };
    private readonly CheckBox _windowAudioOnly = new() { Content = "Only the streamed window's sound" };
    private readonly TextBlock _who = Note();
    private readonly TextBlock _privacy = Note();
    private readonly CheckBox _public = new() { Content = "Stream publicly during this call" };
    private readonly ProgressBar _progress = new() { Height = 6, Maximum = 1, Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = Note();
    private readonly TextBlock _live = Note();
    private readonly TextBlock _restart = Note("Changed settings take effect when you press Apply.");
    private readonly Button _start = new() { Content = "Start streaming", Padding = new Thickness(12, 4, 12, 4) };
    private readonly Button _apply = new() { Content = "Apply", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button _stop = new() { Content = "Stop", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>Set while the controls are filled from the settings, so their change events don't write back.</summary>
    private bool _loading;
    /// <summary>
    /// Set while a button's work runs; Refresh then disables Start, Apply and Stop.
    /// </summary>
    private bool _busy;
    /// <summary>What the last button's work threw (the ffmpeg download), shown until the next one.</summary>
    private string? _failure;
    /// <summary>NvencSupport's answer for the chosen monitor and codec: probing opens an encoder, so it is
    /// asked when those change, not on every refresh.</summary>
    private string? _directProblem;

    public StreamWindow(StreamService service)
    {
        _service = service;
        _settings = service.Settings;
        Title = "Stream your screen - AC-Server Hub";
        // A saved size of 0 or less means none was saved, so 460×720 is used.
        Width = _settings.WindowWidth > 0 ? _settings.WindowWidth : 460;
        Height = _settings.WindowHeight > 0 ? _settings.WindowHeight : 720;
        Content = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Add(_who);
        Row("Video source", _source);
        Row("Engine", _engine);
        Add(_engineProblem);
        Row("Codec", _codec);
        Row("Resolution", _resolution);
        Row("Frame rate", _fps);
        var bitrate = new DockPanel();
        // The cap button is docked right; the text box, as the last child, fills the rest.
        DockPanel.SetDock(_cap, Dock.Right);
        bitrate.Children.Add(_cap);
        bitrate.Children.Add(_bitrate);
        Row("Bitrate (kbit/s)", bitrate);
        Row("Encoder speed", _speed);
        Row("Latency", _latency);
        Add(_hdr);
        Add(_audio);
        Row("Sound from", _audioDevice);
        Add(_excludeHub);
        Add(_windowAudioOnly);
        Add(_privacy);
        Add(_public);
        Add(_progress);
        var buttons = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
        buttons.Children.Add(_start);
        buttons.Children.Add(_apply);
        buttons.Children.Add(_stop);
        Add(buttons);
        Add(_restart);
        Add(_status);
        Add(_live);

        // Must come before Fill, which casts _source.ItemsSource to a list.
        LoadSources();
        Fill();
        // The handlers are attached only after Fill, so filling the controls doesn't count as
        // editing.
        foreach (var box in new[] { _source, _engine, _codec, _resolution, _fps, _speed, _latency, _audioDevice })
            box.SelectionChanged += (_, _) => Edited(box);
        foreach (var check in new[] { _hdr, _audio, _excludeHub, _windowAudioOnly })
        {
            check.Checked += (_, _) => Edited(check);
            check.Unchecked += (_, _) => Edited(check);
        }
        _bitrate.TextChanged += (_, _) => Edited(_bitrate);
        // The public choice lives on the service, not in the settings, so it skips Edited and
        // takes no part in the Apply hint.
        _public.Checked += (_, _) => { _service.ChosePublic = true; Refresh(); };
        _public.Unchecked += (_, _) => { _service.ChosePublic = false; Refresh(); };
        // RunAsync catches what the work throws, so these async handlers don't fail with unhandled
        // exceptions.
        _start.Click += async (_, _) => await RunAsync(StartAsync);
        _apply.Click += async (_, _) => await RunAsync(ApplyAsync);
        _stop.Click += async (_, _) => await RunAsync(_service.StopAsync);
        // Text that isn't a whole number is ignored.
        _cap.Click += (_, _) => { if (int.TryParse(_bitrate.Text, out var kbps)) _service.Publisher.SetMaxBitrate(kbps); };

        // Over the game, when one runs: owned by its window, this one stays above it.
        SourceInitialized += (_, _) => { if (_service.GameWindow is { } game) new WindowInteropHelper(this).Owner = game; };
        // Removed again in Closed, so the service keeps no reference to a closed window.
        _service.Changed += OnChanged;
        Closed += (_, _) =>
        {
            _service.Changed -= OnChanged;
            // ActualWidth and ActualHeight are stored so the next window opens at the size this
            // one closed with.
            _settings.WindowWidth = ActualWidth;
            _settings.WindowHeight = ActualHeight;
            _settings.Save();
        };
        Loaded += async (_, _) =>
        {
            // Asked once the window has loaded; null means nobody is signed in.
            var name = await _service.WhoAmIAsync();
            _who.Text = name is null ? "Sign in to AC-Server Hub first - the stream goes out as your Hub account." : "You stream as " + name + ".";
        };
        Refresh();
    }

    /// <summary>
    /// A wrapping text line used for hints, status and live figures.
    /// </summary>
    private static TextBlock Note(string text = "") => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    private void Add(UIElement element) => _rows.Children.Add(element);

    /// <summary>
    /// A 130-pixel caption on the left, with the control filling the rest of the row.
    /// </summary>
    private void Row(string label, UIElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var caption = new TextBlock { Text = label, Width = 130, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(control);
        Add(row);
    }

    /// <summary>The monitors, then the windows of other programs (not ours: the stream would show itself).</summary>
    private void LoadSources()
    {
        var sources = new List<CaptureSourceOption>(CaptureSources.GetMonitors());
        // If listing windows fails, the error is logged and only the monitors are offered. Our own
        // process ids are passed so this program's windows aren't listed.
        try { sources.AddRange(CaptureSources.GetWindows(_service.OwnProcessIds)); }
        catch (Exception ex) { Log.Error("listing the windows to stream", ex); }
        _source.ItemsSource = sources;
    }

    /// <summary>The controls from the settings.</summary>
    private void Fill()
    {
        _loading = true;
        var sources = (List<CaptureSourceOption>)_source.ItemsSource;
        // A saved window is found by program and title, then by program alone when the title has
        // changed. A monitor is found by id, or else the first source is used. No matching window
        // leaves nothing selected.
        _source.SelectedItem = _settings.SourceType == "window"
            ? sources.FirstOrDefault(s => s.Kind == "window" && s.Exe == _settings.WindowExe && s.Title == _settings.WindowTitle)
                ?? sources.FirstOrDefault(s => s.Kind == "window" && s.Exe == _settings.WindowExe)
            : sources.FirstOrDefault(s => s.Kind == "monitor" && s.Id == _settings.SourceId) ?? sources.FirstOrDefault();
        // Until an engine is chosen, the Direct one is taken where the GPU can do it.
        _directProblem = DirectProblem();
        // A null problem means NVENC is usable, so Direct is picked until the user chooses an
        // engine.
        if (!_settings.EngineChosen) _settings.Engine = _directProblem == null ? "Direct" : "Ffmpeg";
        _engine.SelectedItem = Engines.FirstOrDefault(e => e.Key == _settings.Engine) ?? Engines[0];
        // The codec list depends on the engine, so it is filled after the engine is set.
        FillCodecs();
        _resolution.SelectedItem = ((List<ResolutionOption>)_resolution.ItemsSource).FirstOrDefault(r => r.Key == _settings.Resolution);
        _fps.SelectedItem = Framerates.FirstOrDefault(f => f.Fps == _settings.FramerateFps) ?? Framerates[0];
        _bitrate.Text = _settings.BitrateKbps.ToString();
        // A stored speed or latency that isn't one of the strings leaves the box empty.
        _speed.SelectedItem = _settings.EncoderSpeed;
        _latency.SelectedItem = _settings.LatencyMode;
        _hdr.IsChecked = _settings.Hdr;
        _audio.IsChecked = _settings.AudioEnabled;
        _audioDevice.SelectedItem = ((List<AudioDeviceOption>)_audioDevice.ItemsSource).FirstOrDefault(d => d.Id == _settings.AudioDeviceId);
        _excludeHub.IsChecked = _settings.ExcludeHubAudio;
        _windowAudioOnly.IsChecked = _settings.WindowAudioOnly;
        _loading = false;
    }

    private void FillCodecs()
    {
        // Switching engines changes the codec list. A saved codec that isn't in the new list
        // becomes its first entry: h265_nvenc turns into h264_sw when Ffmpeg is chosen.
        var codecs = _settings.Engine == "Direct" ? NvencCodecs : SoftwareCodecs;
        _codec.ItemsSource = codecs;
        _codec.SelectedItem = codecs.FirstOrDefault(c => c.Key == _settings.Codec) ?? codecs[0];
        // Written back even while loading, so the settings never keep a codec the engine can't
        // use.
        _settings.Codec = ((CodecOption)_codec.SelectedItem).Key;
    }

    private string? DirectProblem()
    {
        // Null means Direct can run. An exception is turned into a problem text, so Fill then
        // picks Ffmpeg.
        try { return DirectStreamer.Problem(_settings, out _); }
        catch (Exception ex) { return "NVENC couldn't be checked: " + ex.Message; }
    }

    /// <summary>A control changed: into the settings. The bitrate follows the resolution until it is typed in.</summary>
    private void Edited(object control)
    {
        // Ignores changes made by code that fills the controls.
        if (_loading) return;
        // Only the branch for the control that changed copies its value.
        if (control == _source && _source.SelectedItem is CaptureSourceOption source)
        {
            _settings.SourceType = source.Kind;
            _settings.SourceId = source.Id;
            _settings.SourceLabel = source.DisplayName;
            _settings.WindowExe = source.Exe;
            _settings.WindowTitle = source.Title;
        }
        else if (control == _engine && _engine.SelectedItem is EngineOption engine)
        {
            _settings.Engine = engine.Key;
            _settings.EngineChosen = true;
            // Refilling the codec box raises SelectionChanged, which would re-enter here.
            // FillCodecs already stores the codec.
            _loading = true;
            FillCodecs();
            _loading = false;
        }
        else if (control == _codec && _codec.SelectedItem is CodecOption codec) _settings.Codec = codec.Key;
        else if (control == _resolution && _resolution.SelectedItem is ResolutionOption resolution) _settings.Resolution = resolution.Key;
        else if (control == _fps && _fps.SelectedItem is FramerateOption fps) _settings.FramerateFps = fps.Fps;
        else if (control == _speed && _speed.SelectedItem is string speed) _settings.EncoderSpeed = speed;
        else if (control == _latency && _latency.SelectedItem is string latency) _settings.LatencyMode = latency;
        else if (control == _audioDevice && _audioDevice.SelectedItem is AudioDeviceOption device) _settings.AudioDeviceId = device.Id;
        else if (control == _bitrate && int.TryParse(_bitrate.Text, out var kbps) && kbps > 0)
        {
            // Only a positive whole number is stored. Storing one marks the bitrate as typed,
            // which ends the automatic bitrate below.
            _settings.BitrateKbps = kbps;
            _settings.BitrateManuallySet = true;
        }
        // Probing opens an encoder, so it is repeated only when the source, engine or codec
        // changes.
        if (control == _source || control == _engine || control == _codec) _directProblem = DirectProblem();
        // The four checkboxes have no branch above; every edit copies all of them.
        _settings.Hdr = _hdr.IsChecked == true;
        _settings.AudioEnabled = _audio.IsChecked == true;
        _settings.ExcludeHubAudio = _excludeHub.IsChecked == true;
        _settings.WindowAudioOnly = _windowAudioOnly.IsChecked == true;
        // Until a bitrate is typed, any other edit recomputes the default from the resolution and,
        // for a monitor source, that monitor's height; a window source passes null. The box is
        // refilled under _loading, so this doesn't count as typing.
        if (!_settings.BitrateManuallySet && control != _bitrate)
        {
            // A monitor no longer present gives a null height.
            var height = CaptureSources.GetMonitors().FirstOrDefault(m => m.Id == _settings.SourceId)?.Height;
            _settings.BitrateKbps = FfmpegCommandBuilder.ResolveDefaultBitrateKbps(_settings.Resolution, _settings.SourceType == "monitor" ? height : null);
            _loading = true;
            _bitrate.Text = _settings.BitrateKbps.ToString();
            _loading = false;
        }
        Refresh();
    }

    private async Task StartAsync()
    {
        // Saved first, then the service prepares; progress arrives as a fraction, and the bar's
        // Maximum is 1.
        _settings.Save();
        _progress.Value = 0;
        _progress.Visibility = Visibility.Visible;
        // The bar is hidden even when preparing throws. The exception then goes on to RunAsync,
        // and the stream isn't started.
        try { await _service.PrepareAsync(_settings, new Progress<double>(p => _progress.Value = p)); }
        finally { _progress.Visibility = Visibility.Collapsed; }
        // A clone, so later edits don't alter it; Refresh compares against it to show the Apply
        // hint.
        _service.AppliedConfig = _settings.Clone();
        await _service.StartAsync(_settings);
        _settings.Save();
    }

    private async Task ApplyAsync()
    {
        _settings.Save();
        _service.AppliedConfig = _settings.Clone();
        await _service.ApplyAsync(_settings);
    }

    /// <summary>One button's work at a time; what it throws (the ffmpeg download) shows in the status.</summary>
    private async Task RunAsync(Func<Task> work)
    {
        // Refreshing here disables the buttons before the work starts.
        _busy = true;
        _failure = null;
        Refresh();
        try { await work(); }
        catch (Exception ex)
        {
            Log.Error("stream window", ex);
            // Shown in the status line until the next button press clears it.
            _failure = ex.Message;
        }
        finally
        {
            _busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// Refresh runs on the window's dispatcher, whatever thread raises Changed.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

    /// <summary>The buttons, the state and the live figures from the service.</summary>
    private void Refresh()
    {
        var publisher = _service.Publisher;
        var streaming = publisher.State == StreamState.Streaming;
        // Start needs the service idle and Stop needs it active; Apply and the cap need an actual
        // live stream.
        _start.IsEnabled = !_busy && !_service.IsActive;
        _apply.IsEnabled = !_busy && streaming;
        _stop.IsEnabled = !_busy && _service.IsActive;
        _cap.IsEnabled = streaming;
        var direct = _settings.Engine == "Direct";
        // The NVENC problem is shown only while Direct is chosen.
        _engineProblem.Text = direct ? _directProblem ?? "" : "";
        _hdr.IsEnabled = direct && _settings.Codec == "h265_nvenc";
        _windowAudioOnly.IsEnabled = _settings.SourceType == "window";
        // The device and exclude options count only with sound enabled.
        _audioDevice.IsEnabled = _excludeHub.IsEnabled = _settings.AudioEnabled;

        // Shown when the stream would be private, or when public was already chosen so it can be
        // undone.
        _public.Visibility = _service.WouldBePrivate() || _service.ChosePublic ? Visibility.Visible : Visibility.Collapsed;
        _public.IsChecked = _service.ChosePublic;
        // While active, the publisher's actual privacy is shown; before that, the service's
        // prediction.
        _privacy.Text = (_service.IsActive ? publisher.PrivateToCall : _service.WouldBePrivate())
            ? "Private: only your call with " + _service.CallWith + " can watch."
            : "Public: anyone on the Hub can watch.";

        // A failure replaces the whole status, including the notice, because ?? binds more loosely
        // than +.
        _status.Text = _failure ?? publisher.State switch
        {
            StreamState.Connecting => "Connecting…",
            StreamState.Streaming => "Live" + (publisher.SourceLabel is { Length: > 0 } label ? ": " + label : "") + ".",
            StreamState.Error => publisher.LastError ?? "The stream stopped.",
            _ => "Not streaming.",
        } + (publisher.Notice is { } notice ? "\n" + notice : "");
        // For example: the stream info, then "2800 of 3000 kbit/s (cap 6000), 4.2 ms a frame",
        // then "2 watching: A, B".
        _live.Text = streaming
            ? $"{publisher.StreamInfo}\n{publisher.ActualBitrateKbps} of {publisher.CurrentBitrateKbps} kbit/s (cap {publisher.MaxBitrateKbps})"
              + (publisher.EncodeMsPerFrame is { } ms ? $", {ms:0.0} ms a frame" : "")
              + (publisher.ReducedFor is { } slow ? $"\nLowered for {slow} ({publisher.ReducedViewers} slower viewer(s))" : "")
              + $"\n{publisher.ViewerCount} watching" + (publisher.ViewerNames is { Count: > 0 } names ? ": " + string.Join(", ", names) : "")
            : "";
        // The hint shows while streaming when the edited settings differ from the applied snapshot
        // in anything Key covers.
        _restart.Visibility = streaming && _service.AppliedConfig is StreamSettings applied && Key(applied) != Key(_settings)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>What a running broadcast uses of the settings (not the window's size).</summary>
    private static string Key(StreamSettings s) => string.Join("|", s.SourceType, s.SourceId, s.WindowExe, s.WindowTitle,
        s.Resolution, s.FramerateFps, s.BitrateKbps, s.Engine, s.Codec, s.EncoderSpeed, s.LatencyMode, s.AudioEnabled,
        s.AudioDeviceId, s.ExcludeHubAudio, s.WindowAudioOnly, s.Hdr);
}
