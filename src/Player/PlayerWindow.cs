using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace HubDesktop.Player;

/// <summary>
/// The player's window: libmpv draws the picture into it through <see cref="Mpv"/>, and
/// <see cref="PlayerControls"/> puts its bar under or over the picture. It runs in the helper process, or in
/// the hub when that can't start. What mpv reports comes in on a thread of its own and is handled on the UI
/// thread; what changes goes to the host as state fields (time, duration and paused in each, with the session).
/// </summary>
internal sealed class PlayerWindow : Form
{
    /// <summary>A film to play, from the page's "open" message (<see cref="PlayerMessages.ParseOpen"/>).</summary>
    /// <param name="Url">What mpv plays: a precached file or the film's URL.</param>
    /// <param name="Subtitle">The line under the title, such as the episode; subtitle files are in Subs.</param>
    /// <param name="Volume">0 to 1.</param>
    /// <param name="Room">Whether the film is watched together in a room.</param>
    public sealed record OpenRequest(string Url, string Title, string? Subtitle, double Start, bool Paused, int? Audio,
        string Sound, double Session, List<(int Id, string Label)> AudioTracks, bool Next, double? Volume,
        double? Bitrate, bool Room, List<SubFile> Subs, string? SubLang, bool SubsOnline, string? Hdr)
    {
        /// <summary>The film's URL on the server, which the server's other links are resolved against.</summary>
        public string ServerUrl { get; init; } = "";
        /// <summary>Url is a precached file on this machine.</summary>
        public bool Local { get; init; }
        /// <summary>The film is served from a host other than the hub's own.</summary>
        public bool Home { get; init; }
        public bool Live { get; init; }
        public double? Duration { get; init; }
        public QualityInfo? Quality { get; init; }
        public string? FileId { get; init; }
        public SegmentsInfo? Segments { get; init; }
        /// <summary>Where the segments can be fetched once the server has them.</summary>
        public string? SegmentsUrl { get; init; }
        public TrickplayInfo? Trickplay { get; init; }
        /// <summary>Where the trickplay can be fetched once the server has it.</summary>
        public string? TrickplayUrl { get; init; }
        public BufferLimit? Buffer { get; init; }
        /// <summary>"LAN", "Direct" or "Cloudflare".</summary>
        public string? Route { get; init; }
    }

    /// <param name="Lang">"" when unknown.</param>
    public sealed record SubFile(string Url, string Title, string Lang);

    /// <summary>A subtitle track mpv has.</summary>
    public sealed record SubtitleTrack(int Sid, string Label);

    public sealed record SegmentsInfo(Segment? Intro, Segment? Credits);

    public sealed record Segment(double Start, double End);

    /// <summary>Seek thumbnails: tiles of Width by Height, Columns by Rows to a sheet, numbered across the
    /// sheets in order.</summary>
    public sealed record TrickplayInfo(double Interval, int Width, int Height, int Columns, int Rows, int Tiles,
        List<string> Sheets);

    public sealed record QualityInfo(string? Current, List<QualityOption> Options, string? Problem, CustomRange? Custom);

    public sealed record QualityOption(string Id, string Size, string? Tier, double? Mbps, string? Codec, bool Hdr)
    {
        public int? VideoKbps { get; init; }
        public int? AudioKbps { get; init; }
        /// <summary>The file as it is, not a copy made on the server.</summary>
        public bool Original => Id == "original";
        /// <summary>A bitrate the viewer chose in the custom box: "custom:&lt;size&gt;:&lt;kbps&gt;"
        /// (<see cref="CustomQualityBox"/>).</summary>
        public bool Custom => Id.StartsWith("custom:", StringComparison.Ordinal);
        public string Label => Original ? "Original"
            : Custom ? Size + " · " + PlayerWindow.Mbps((Mbps ?? double.Parse(Id.Substring(Id.LastIndexOf(':') + 1), CultureInfo.InvariantCulture) / 1000) * 1e6)
            : Tier is null ? Size : Size + " " + Tier;
    }

    public sealed record CustomRange(int MinKbps, int MaxKbps);

    /// <summary>Buffering stops at Limit seconds ahead and starts again under Resume.</summary>
    public sealed record BufferLimit(double Limit, double Resume);

    /// <summary>Stats for Nerds of another player in the room.</summary>
    public sealed record PeerStats(string Name, string Player, IReadOnlyList<(string Key, string Value)> Lines);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IPlayerHost _host;
    private readonly string _cacheDir;
    /// <summary>The control whose native window mpv draws into (its "wid").</summary>
    private readonly Panel _video;
    private readonly PlayerControls _controls;
    /// <summary>Posts where the film is once a second while it plays.</summary>
    private readonly System.Windows.Forms.Timer _report = new() { Interval = 1000 };
    private Mpv? _mpv;
    private Thread? _events;
    private OpenRequest? _request;
    private int _dpi;
    private double _time, _duration, _cacheAhead, _volume = 100;
    private bool _paused, _ended, _muted, _loaded, _fullscreen, _hasNext, _pointerHidden;
    private string? _status, _room;
    private int? _aid, _sid;
    private IReadOnlyList<(int Id, string Label)> _audioTracks = [];
    private IReadOnlyList<SubtitleTrack> _subTracks = [];
    private IReadOnlyList<PeerStats> _peers = [];
    private QualityInfo? _quality;
    private QualityOption? _suggestion;
    private SegmentsInfo? _segments;
    private TrickplayInfo? _trickplay;
    /// <summary>The trickplay sheets by number; null while one is on its way.</summary>
    private readonly Dictionary<int, Bitmap?> _sheets = new();
    /// <summary>When the film stopped to load, for the smaller copy it suggests.</summary>
    private readonly List<DateTime> _stalls = new();
    private Rectangle _windowed;

    public PlayerWindow(IPlayerHost host, string cacheDir)
    {
        _host = host;
        _cacheDir = cacheDir;
        _dpi = ReadDpi();
        Text = "AC-Server Hub";
        Icon = Icons.App(32);
        BackColor = Color.Black;
        KeyPreview = true;
        StartPosition = FormStartPosition.CenterScreen;
        // The picture first, so the bar that PlayerControls docks at the bottom takes its height from it.
        _video = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        _video.MouseMove += (_, _) => _controls?.Poke();
        _video.DoubleClick += (_, _) => UserToggleFullscreen();
        Controls.Add(_video);
        _controls = new PlayerControls(this);
        ClientSize = new Size(Scale(1024), Scale(576 + 82));
        _report.Tick += (_, _) => { if (_loaded && !_paused) Post(); };
    }

    // Mono's WinForms has neither, so the window keeps its own: the screen's dpi, checked again when it moves.
    public new int DeviceDpi => _dpi;
    public new event EventHandler? DpiChanged;

    private int ReadDpi()
    {
        using var g = IsHandleCreated ? CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(g.DpiX);
    }

    private int Scale(int logical) => (int)Math.Round(logical * _dpi / 96f);

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        if (ReadDpi() is var dpi && dpi != _dpi) { _dpi = dpi; DpiChanged?.Invoke(this, EventArgs.Empty); }
    }

    public bool Fullscreen => _fullscreen;
    /// <summary>The picture's area on screen, without the docked bar.</summary>
    public Rectangle PictureBounds => _video.RectangleToScreen(_video.ClientRectangle);
    public bool HasFile => _loaded;
    /// <summary>In seconds; a duration of 0 or less is unknown.</summary>
    public double Time => _time;
    public double Duration => _duration;
    /// <summary>Seconds buffered past Time.</summary>
    public double CacheAhead => _cacheAhead;
    public bool Paused => _paused;
    public bool Ended => _ended;
    /// <summary>A status line that keeps the controls up while there is one.</summary>
    public string? Status => _status;
    /// <summary>0 to 100.</summary>
    public double Volume => _volume;
    public bool Muted => _muted;
    public bool HasNext => _hasNext;
    public bool InRoom => _request?.Room ?? false;
    /// <summary>The room's name.</summary>
    public string? Room => _room;
    public string Title => _request?.Title ?? "";
    public string? Episode => _request?.Subtitle;
    /// <summary>The text beside the clock in the bar; "" for none.</summary>
    public string MediaText => Episode is { Length: > 0 } episode ? Title + " · " + episode : Title;
    /// <summary>The HDR or Dolby Vision badge; Lit while the picture really is shown that way (mpv sends it
    /// out as PQ or HLG rather than mapping it down).</summary>
    public (string Text, bool Lit)? Hdr => _request?.Hdr is { } hdr
        ? (hdr, _mpv?.GetString("video-out-params/gamma") is "pq" or "hlg") : null;
    /// <summary>The skip button's label and the time it skips to: inside the intro, or the credits.</summary>
    public (string Label, double To)? SkipButton =>
        !_loaded ? null
        : _segments?.Intro is { } intro && _time >= intro.Start && _time < intro.End - 1 ? ("Skip intro", intro.End)
        : _segments?.Credits is { } credits && _time >= credits.Start && _time < credits.End - 1 ? ("Skip credits", credits.End)
        : null;
    public IReadOnlyList<(string Key, string Value)> StatsLines => _mpv is { } mpv && _loaded ? Stats(mpv) : [];
    public IReadOnlyList<PeerStats> Peers => _peers;
    public IReadOnlyList<(int Id, string Label)> AudioTracks => _request?.AudioTracks is { Count: > 0 } listed ? listed : _audioTracks;
    public int? AudioTrack => _aid;
    public IReadOnlyList<SubtitleTrack> SubTracks => _subTracks;
    /// <summary>The subtitle track's sid, or null for off.</summary>
    public int? SubTrack => _sid;
    public bool SubsOnline => _request?.SubsOnline ?? false;
    /// <summary>"pc" or "receiver".</summary>
    public string Sound { get; private set; } = "pc";
    public QualityInfo? Quality => _quality;
    public QualityOption? CurrentQuality => _quality?.Options.FirstOrDefault(o => o.Id == _quality.Current);
    /// <summary>A smaller copy to offer while the film keeps stopping to load.</summary>
    public QualityOption? Suggestion => _suggestion;

    /// <summary>Plays a film; a window already playing one plays the new one instead.</summary>
    public void Play(OpenRequest request)
    {
        _request = request;
        _quality = request.Quality;
        _segments = request.Segments;
        _trickplay = request.Trickplay;
        _suggestion = null;
        _stalls.Clear();
        ClearSheets();
        _time = request.Start;
        _duration = request.Duration ?? 0;
        _paused = request.Paused;
        _ended = _loaded = false;
        _hasNext = request.Next;
        _aid = request.Audio;
        _sid = null;
        _subTracks = [];
        _audioTracks = [];
        _status = "Opening…";
        Sound = request.Sound;
        Text = MediaText;
        if (!Visible) Show();
        Activate();
        try
        {
            var mpv = _mpv ?? StartMpv();
            if (request.Volume is { } volume) mpv.TrySetProperty("volume", Invariant(volume * 100));
            mpv.TrySetProperty("pause", request.Paused ? "yes" : "no");
            mpv.TrySetProperty("start", request.Live ? "none" : Invariant(request.Start));
            mpv.TrySetProperty("aid", request.Audio is { } aid ? Invariant(aid) : "auto");
            // "" asks for no subtitles; a language picks its track once the file is loaded.
            mpv.TrySetProperty("sid", request.SubLang is "" ? "no" : "auto");
            mpv.TrySetProperty("slang", request.SubLang ?? "");
            ApplyBuffer(request.Buffer);
            ApplySound();
            mpv.Command("loadfile", request.Url, "replace");
        }
        catch
        {
            Close();
            throw;
        }
        _report.Start();
    }

    private Mpv StartMpv()
    {
        Directory.CreateDirectory(_cacheDir);
        var mpv = new Mpv();
        try
        {
            mpv.SetOption("wid", _video.Handle.ToInt64().ToString(CultureInfo.InvariantCulture));
            // The window's own keys and pointer: mpv leaves them to us.
            mpv.SetOption("input-default-bindings", "no");
            mpv.SetOption("input-vo-keyboard", "no");
            mpv.SetOption("input-cursor", "no");
            mpv.SetOption("osc", "no");
            mpv.SetOption("idle", "yes");
            // At the end the last frame stays, so the viewer can seek back.
            mpv.SetOption("keep-open", "yes");
            // Only outputs that draw into a window of ours: the GPU's, else X11's plain one where there is X11
            // (SDL and the like would open windows of their own). Without X11 the list isn't taken, and mpv's
            // own default, the GPU's, stays.
            mpv.TrySetProperty("vo", "gpu,x11");
            mpv.SetOption("hwdec", "auto-safe");
            // Without a sound device the film still plays, on the picture's clock.
            mpv.SetOption("audio-fallback-to-null", "yes");
            mpv.SetOption("cache", "yes");
            // What is read ahead waits on disk rather than in memory; the option's name is older in older mpv.
            mpv.SetOption("cache-on-disk", "yes");
            if (!mpv.TrySetProperty("demuxer-cache-dir", _cacheDir)) mpv.SetOption("cache-dir", _cacheDir);
            mpv.Initialize();
            mpv.Observe(1, "time-pos", Mpv.FormatDouble);
            mpv.Observe(2, "duration", Mpv.FormatDouble);
            mpv.Observe(3, "pause", Mpv.FormatFlag);
            mpv.Observe(4, "eof-reached", Mpv.FormatFlag);
            mpv.Observe(5, "volume", Mpv.FormatDouble);
            mpv.Observe(6, "mute", Mpv.FormatFlag);
            mpv.Observe(7, "demuxer-cache-duration", Mpv.FormatDouble);
            mpv.Observe(8, "paused-for-cache", Mpv.FormatFlag);
            mpv.Observe(9, "aid", Mpv.FormatString);
            mpv.Observe(10, "sid", Mpv.FormatString);
            mpv.Observe(11, "track-list", Mpv.FormatNone);
        }
        catch
        {
            mpv.Dispose();
            throw;
        }
        _mpv = mpv;
        _events = new Thread(() => Pump(mpv)) { IsBackground = true, Name = "mpv events" };
        _events.Start();
        return mpv;
    }

    /// <summary>mpv's events, on their own thread until mpv shuts down; each is handled on the UI thread.
    /// The thread that waits is the one that destroys, as the C API asks.</summary>
    private void Pump(Mpv mpv)
    {
        while (mpv.WaitEvent(-1) is var ev && ev.Id != Mpv.EventShutdown)
        {
            if (ev.Id == Mpv.EventNone) continue;
            try { BeginInvoke(new Action(() => OnEvent(ev))); }
            catch (InvalidOperationException) { }
        }
        mpv.Dispose();
    }

    private void OnEvent(MpvEvent ev)
    {
        if (IsDisposed || _mpv is null) return;
        switch (ev.Id)
        {
            case Mpv.EventPropertyChange: OnProperty(ev); break;
            case Mpv.EventFileLoaded:
                _loaded = true;
                _status = null;
                AddSubtitles();
                FetchPending();
                Post(("loaded", true));
                break;
            case Mpv.EventPlaybackRestart:
                _status = null;
                Post();
                break;
            case Mpv.EventEndFile when ev.Reason == Mpv.EndReasonError:
                // Replacing a film ends the old one with "stop", which isn't an error.
                _host.PostError("This film couldn't be played.", _request?.Session ?? 0);
                Close();
                break;
        }
    }

    private void OnProperty(MpvEvent ev)
    {
        switch (ev.Name)
        {
            case "time-pos" when ev.Number is { } time: _time = time; break;
            case "duration" when ev.Number is { } duration && duration != _duration: _duration = duration; Post(); break;
            case "pause" when ev.Flag is { } paused && paused != _paused: _paused = paused; Post(); break;
            case "eof-reached" when ev.Flag is { } ended && ended != _ended: _ended = ended; Post(("ended", ended)); break;
            case "volume" when ev.Number is { } volume: _volume = volume; Post(("volume", Math.Round(volume / 100, 3))); break;
            case "mute" when ev.Flag is { } muted: _muted = muted; Post(("muted", muted)); break;
            case "demuxer-cache-duration": _cacheAhead = Math.Max(0, (ev.Number ?? 0) - Math.Max(0, _time - (_mpv?.GetDouble("demuxer-start-time") ?? 0))); break;
            case "paused-for-cache" when ev.Flag is { } waiting:
                _status = waiting ? "Loading…" : null;
                if (waiting) Stalled();
                Post(("buffering", waiting));
                break;
            case "aid": _aid = Track(ev.Text); Post(("audio", _aid)); break;
            case "sid": _sid = Track(ev.Text); Post(("subtitles", _sid)); break;
            case "track-list": ReadTracks(); break;
        }
    }

    private static int? Track(string? text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    private void ReadTracks()
    {
        if (_mpv is not { } mpv) return;
        var audio = new List<(int, string)>();
        var subs = new List<SubtitleTrack>();
        var count = (int)(mpv.GetDouble("track-list/count") ?? 0);
        for (var i = 0; i < count; i++)
        {
            var at = $"track-list/{i}/";
            var id = (int)(mpv.GetDouble(at + "id") ?? 0);
            var label = mpv.GetString(at + "title") ?? mpv.GetString(at + "lang") ?? "Track " + id;
            switch (mpv.GetString(at + "type"))
            {
                case "audio": audio.Add((id, label)); break;
                case "sub": subs.Add(new SubtitleTrack(id, label)); break;
            }
        }
        _audioTracks = audio;
        _subTracks = subs;
    }

    /// <summary>The server's subtitle files become tracks of their own; the one in the asked language is chosen.</summary>
    private void AddSubtitles()
    {
        if (_request is not { } request || _mpv is not { } mpv) return;
        var chosen = false;
        foreach (var sub in request.Subs)
        {
            var select = !chosen && request.SubLang is { Length: > 0 } lang && sub.Lang == lang;
            chosen |= select;
            try { mpv.Command("sub-add", sub.Url, select ? "select" : "auto", sub.Title, sub.Lang); }
            catch (InvalidOperationException ex) { Log.Error("adding subtitles", ex); }
        }
    }

    /// <summary>Segments and thumbnails the server was still making when the film was opened.</summary>
    private async void FetchPending()
    {
        if (_request is not { } request) return;
        try
        {
            if (request.SegmentsUrl is { } segments && await Fetch(segments) is { } s && _request == request)
                _segments = PlayerMessages.ParseSegments(s);
            if (request.TrickplayUrl is { } trickplay && await Fetch(trickplay) is { } t && _request == request)
                _trickplay = PlayerMessages.ParseTrickplay(t, request.ServerUrl);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    private static async Task<JsonElement?> Fetch(string url)
    {
        using var response = await Http.GetAsync(url);
        if (!response.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.Clone();
    }

    /// <summary>Three stops to load within two minutes: a smaller copy than the one playing is offered.</summary>
    private void Stalled()
    {
        var now = DateTime.UtcNow;
        _stalls.Add(now);
        _stalls.RemoveAll(t => now - t > TimeSpan.FromMinutes(2));
        if (_stalls.Count < 3 || _quality is not { } quality) return;
        var playing = CurrentQuality?.Mbps ?? double.MaxValue;
        _suggestion = quality.Options.Where(o => !o.Original && !o.Custom && o.Mbps < playing).OrderByDescending(o => o.Mbps).FirstOrDefault();
    }

    private IReadOnlyList<(string Key, string Value)> Stats(Mpv mpv)
    {
        var lines = new List<(string, string)>();
        void Add(string key, string? value) { if (!string.IsNullOrEmpty(value)) lines.Add((key, value!)); }
        Add("Video", $"{mpv.GetString("video-format")} {mpv.GetString("width")}x{mpv.GetString("height")} · {mpv.GetString("current-vo")}");
        if (mpv.GetDouble("video-bitrate") is { } video) Add("Video bitrate", Mbps(video));
        Add("Sound", mpv.GetString("audio-codec-name") is { } codec ? $"{codec} {mpv.GetString("audio-params/channel-count")} ch" : "none");
        if (mpv.GetDouble("audio-bitrate") is { } audio) Add("Sound bitrate", Kbps(audio));
        Add("Sound goes", Sound == "receiver" ? "to the receiver as it is" : "decoded on this PC");
        Add("Buffered", _cacheAhead.ToString("0.0", CultureInfo.InvariantCulture) + " s");
        if (mpv.GetDouble("cache-speed") is { } speed && !(_request?.Local ?? false)) Add("Download", Mbps(speed * 8));
        Add("Dropped frames", mpv.GetString("frame-drop-count"));
        var gpu = Decoders.Current;
        Add("Decoding", (mpv.GetString("hwdec-current") is { Length: > 0 } hw and not "no" ? "graphics card (" + hw + ")" : "processor")
            + " · the card decodes " + (string.Join(", ", new[] { ("H.264", gpu.H264), ("H.265", gpu.Hevc), ("AV1", gpu.Av1) }
                .Where(c => c.Item2 > 0).Select(c => $"{c.Item1} {c.Item2}-bit")) is { Length: > 0 } codecs ? codecs : "none"));
        Add("From", _request?.Local == true ? "the copy on this PC" : _request?.Route ?? "the server");
        return lines;
    }

    /// <param name="quality">null when the server withdrew the menu.</param>
    public void SetQuality(QualityInfo? quality)
    {
        _quality = quality;
        _suggestion = null;
        _stalls.Clear();
    }

    /// <summary>A command from the page; "buffer" carries the limit as value and the resume as invariant text.</summary>
    public void Command(string cmd, double? value, string? text)
    {
        var mpv = _mpv;
        switch (cmd)
        {
            case "pause": mpv?.TrySetProperty("pause", "yes"); break;
            case "play": mpv?.TrySetProperty("pause", "no"); break;
            case "seek" when value is { } time: UserSeek(time); break;
            case "volume" when value is { } volume: mpv?.TrySetProperty("volume", Invariant(Math.Clamp(volume, 0, 1) * 100)); break;
            case "mute": mpv?.TrySetProperty("mute", value is 0 ? "no" : "yes"); break;
            case "fullscreen": SetFullscreen(value is null ? !_fullscreen : value != 0); break;
            case "audio" when value is { } aid: UserAudio((int)aid); break;
            case "subtitles": UserSubtitles(value is { } sid ? (int)sid : null); break;
            // A file the page found, online or in the list: only from the film's own server.
            case "sub-add" when PlayerMessages.ServerLink(text, _request?.ServerUrl ?? "") is { } url:
                mpv?.Command("sub-add", url, "select");
                break;
            case "stats": _controls.ToggleStats(); break;
            case "skip": UserSkip(); break;
            case "next": _hasNext = value is not 0; break;
            case "room": _room = string.IsNullOrEmpty(text) ? null : text; break;
            case "status": _status = string.IsNullOrEmpty(text) ? null : text; break;
            case "peers": _peers = ParsePeers(text); break;
            case "sound" when text is "pc" or "receiver": Sound = text; ApplySound(); break;
            case "front":
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                break;
            case "buffer" when value is { } limit && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var resume):
                ApplyBuffer(new BufferLimit(limit, resume));
                break;
        }
    }

    /// <summary>The others' Stats for Nerds in a room: [{name, player, lines: [[key, value], ...]}, ...].</summary>
    private static IReadOnlyList<PeerStats> ParsePeers(string? json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "[]");
            return doc.RootElement.EnumerateArray().Take(16).Select(p => new PeerStats(
                PlayerMessages.Str(p, "name") ?? "", PlayerMessages.Str(p, "player") ?? "",
                p.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array
                    ? lines.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.Array && l.GetArrayLength() == 2)
                        .Select(l => (l[0].ToString(), l[1].ToString())).ToList()
                    : [])).ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return []; }
    }

    private void ApplyBuffer(BufferLimit? buffer)
    {
        if (_mpv is not { } mpv || buffer is null) return;
        mpv.TrySetProperty("demuxer-readahead-secs", Invariant(buffer.Limit));
        mpv.TrySetProperty("cache-secs", Invariant(buffer.Limit));
        mpv.TrySetProperty("cache-pause-wait", Invariant(buffer.Resume));
    }

    /// <summary>To the receiver, the formats it decodes go out as they are, and the output is ours alone.</summary>
    private void ApplySound()
    {
        var receiver = Sound == "receiver";
        _mpv?.TrySetProperty("audio-spdif", receiver ? "ac3,eac3,dts,dts-hd,truehd" : "");
        _mpv?.TrySetProperty("audio-exclusive", receiver ? "yes" : "no");
    }

    public static string Mbps(double bitsPerSecond) =>
        (bitsPerSecond / 1e6).ToString(bitsPerSecond >= 10e6 ? "0" : "0.0", CultureInfo.InvariantCulture) + " Mbps";
    public static string Kbps(double bitsPerSecond) => Math.Round(bitsPerSecond / 1000).ToString(CultureInfo.InvariantCulture) + " kbps";

    private static string Invariant(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    public void HidePointer(bool hide)
    {
        if (hide == _pointerHidden) return;
        _pointerHidden = hide;
        if (hide) Cursor.Hide();
        else Cursor.Show();
    }

    /// <summary>The seek thumbnail for a time, once its sheet has arrived; asking for one that hasn't starts
    /// fetching it, and <see cref="PlayerControls.PreviewReady"/> is called when it is here.</summary>
    public bool TryGetPreview(double time, out Bitmap? sheet, out Rectangle tile)
    {
        sheet = null;
        tile = Rectangle.Empty;
        if (_trickplay is not { } trickplay || time < 0) return false;
        var index = Math.Min(trickplay.Tiles - 1, (int)(time / trickplay.Interval));
        var perSheet = trickplay.Columns * trickplay.Rows;
        var number = index / perSheet;
        if (number >= trickplay.Sheets.Count) return false;
        if (!_sheets.TryGetValue(number, out sheet)) { _sheets[number] = null; LoadSheet(trickplay, number); }
        if (sheet is null) return false;
        var cell = index % perSheet;
        tile = new Rectangle(cell % trickplay.Columns * trickplay.Width, cell / trickplay.Columns * trickplay.Height, trickplay.Width, trickplay.Height);
        return true;
    }

    private async void LoadSheet(TrickplayInfo trickplay, int number)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(trickplay.Sheets[number]);
            if (_trickplay != trickplay || IsDisposed) return;
            using (var image = Image.FromStream(new MemoryStream(bytes))) _sheets[number] = new Bitmap(image);
            _controls.PreviewReady();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ArgumentException) { }
    }

    private void ClearSheets()
    {
        foreach (var sheet in _sheets.Values) sheet?.Dispose();
        _sheets.Clear();
    }

    private void SetFullscreen(bool on)
    {
        if (on == _fullscreen) return;
        _fullscreen = on;
        if (on)
        {
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            _windowed = Bounds;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
            TopMost = true;
        }
        else
        {
            TopMost = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = _windowed;
        }
        _controls.FullscreenChanged(on);
        Post(("fullscreen", on));
    }

    /// <summary>State to the host: where the film is, always, and what changed.</summary>
    private void Post(params (string Key, object? Value)[] changed)
    {
        if (_request is not { } request) return;
        var fields = new Dictionary<string, object?>
        {
            ["session"] = request.Session,
            ["time"] = Math.Round(_time, 3),
            ["duration"] = Math.Round(_duration, 3),
            ["paused"] = _paused,
        };
        foreach (var (key, value) in changed) fields[key] = value;
        _host.PostState(fields);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Space: UserTogglePause(); break;
            case Keys.Left: UserSeek(Math.Max(0, _time - 10)); break;
            case Keys.Right: UserSeek(_time + 10); break;
            case Keys.F: UserToggleFullscreen(); break;
            case Keys.Escape when _fullscreen: SetFullscreen(false); break;
            case Keys.M: _mpv?.TrySetProperty("mute", _muted ? "no" : "yes"); break;
            default: return;
        }
        e.Handled = true;
    }

    // What the controls ask for. What mpv then reports goes to the host as state; what only the page can do
    // (the next film, an invitation, another quality, subtitles from elsewhere, a setting) goes as an "action".
    /// <param name="volume">0 to 100.</param>
    public void UserVolume(double volume)
    {
        _mpv?.TrySetProperty("volume", Invariant(Math.Clamp(volume, 0, 100)));
        if (_muted) _mpv?.TrySetProperty("mute", "no");
    }

    public void UserSeek(double time) => _mpv?.CommandAsync(0, "seek", Invariant(Math.Max(0, time)), "absolute");

    public void UserTogglePause()
    {
        if (_ended) { UserSeek(0); _mpv?.TrySetProperty("pause", "no"); }
        else _mpv?.TrySetProperty("pause", _paused ? "no" : "yes");
    }

    public void UserToggleFullscreen() => SetFullscreen(!_fullscreen);
    public void UserNext() => Post(("action", "next"));

    public void UserInvite()
    {
        Post(("action", "invite"));
        _host.ShowHub();
    }

    public void UserQuality(string id) => Post(("action", "quality"), ("quality", id));
    public void UserAudio(int aid) => _mpv?.TrySetProperty("aid", Invariant(aid));
    /// <param name="sid">null turns subtitles off.</param>
    public void UserSubtitles(int? sid) => _mpv?.TrySetProperty("sid", sid is { } id ? Invariant(id) : "no");

    public void UserFindSubtitles()
    {
        Post(("action", "find-subtitles"));
        _host.ShowHub();
    }

    public void UserSetting(string key, string value)
    {
        if (key == "sound") { Sound = value; ApplySound(); }
        Post(("action", "setting"), ("key", key), ("value", value));
    }

    public void UserSkip()
    {
        if (SkipButton is not { } skip) return;
        UserSeek(skip.To);
        Post(("action", "skip"), ("to", skip.To));
    }

    public void UserClose() => Close();

    /// <summary>mpv is told to quit and its thread waited for, so it stops drawing before the window goes.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (e.Cancel) return;
        _report.Stop();
        HidePointer(false);
        var mpv = _mpv;
        _mpv = null;
        if (mpv is null) return;
        try { mpv.Command("quit"); }
        catch (InvalidOperationException) { }
        _events?.Join(3000);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        if (_request is { } request) _host.OnClosed(request.Session);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _report.Dispose();
            _controls.Dispose();
            ClearSheets();
        }
        base.Dispose(disposing);
    }
}
