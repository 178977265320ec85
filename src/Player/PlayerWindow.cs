using System.Drawing;
using System.Windows.Forms;

namespace HubDesktop.Player;

/// <summary>
/// The player's window: libmpv draws the picture into it through <see cref="Mpv"/>, and
/// <see cref="PlayerControls"/> puts its bar under or over the picture. It runs in the helper process, or in
/// the hub when that can't start. Filled in by the [player] issue.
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
        public bool Original => throw new NotImplementedException("[player]");
        /// <summary>A bitrate the viewer chose in the custom box.</summary>
        public bool Custom => throw new NotImplementedException("[player]");
        public string Label => throw new NotImplementedException("[player]");
    }

    public sealed record CustomRange(int MinKbps, int MaxKbps);

    /// <summary>Buffering stops at Limit seconds ahead and starts again under Resume.</summary>
    public sealed record BufferLimit(double Limit, double Resume);

    /// <summary>Stats for Nerds of another player in the room.</summary>
    public sealed record PeerStats(string Name, string Player, IReadOnlyList<(string Key, string Value)> Lines);

    public PlayerWindow(IPlayerHost host, string cacheDir) => throw new NotImplementedException("[player]");

    // Mono's WinForms has neither, so the window keeps its own.
    public new int DeviceDpi => throw new NotImplementedException("[player]");
    public new event EventHandler? DpiChanged;

    public bool Fullscreen => throw new NotImplementedException("[player]");
    /// <summary>The picture's area on screen, without the docked bar.</summary>
    public Rectangle PictureBounds => throw new NotImplementedException("[player]");
    public bool HasFile => throw new NotImplementedException("[player]");
    /// <summary>In seconds; a duration of 0 or less is unknown.</summary>
    public double Time => throw new NotImplementedException("[player]");
    public double Duration => throw new NotImplementedException("[player]");
    /// <summary>Seconds buffered past Time.</summary>
    public double CacheAhead => throw new NotImplementedException("[player]");
    public bool Paused => throw new NotImplementedException("[player]");
    public bool Ended => throw new NotImplementedException("[player]");
    /// <summary>A status line that keeps the controls up while there is one.</summary>
    public string? Status => throw new NotImplementedException("[player]");
    /// <summary>0 to 100.</summary>
    public double Volume => throw new NotImplementedException("[player]");
    public bool Muted => throw new NotImplementedException("[player]");
    public bool HasNext => throw new NotImplementedException("[player]");
    public bool InRoom => throw new NotImplementedException("[player]");
    /// <summary>The room's name.</summary>
    public string? Room => throw new NotImplementedException("[player]");
    public string Title => throw new NotImplementedException("[player]");
    public string? Episode => throw new NotImplementedException("[player]");
    /// <summary>The text beside the clock in the bar; "" for none.</summary>
    public string MediaText => throw new NotImplementedException("[player]");
    /// <summary>The HDR or Dolby Vision badge; Lit while the picture really is shown that way.</summary>
    public (string Text, bool Lit)? Hdr => throw new NotImplementedException("[player]");
    /// <summary>The skip button's label and the time it skips to.</summary>
    public (string Label, double To)? SkipButton => throw new NotImplementedException("[player]");
    public IReadOnlyList<(string Key, string Value)> StatsLines => throw new NotImplementedException("[player]");
    public IReadOnlyList<PeerStats> Peers => throw new NotImplementedException("[player]");
    public IReadOnlyList<(int Id, string Label)> AudioTracks => throw new NotImplementedException("[player]");
    public int? AudioTrack => throw new NotImplementedException("[player]");
    public IReadOnlyList<SubtitleTrack> SubTracks => throw new NotImplementedException("[player]");
    /// <summary>The subtitle track's sid, or null for off.</summary>
    public int? SubTrack => throw new NotImplementedException("[player]");
    public bool SubsOnline => throw new NotImplementedException("[player]");
    /// <summary>"pc" or "receiver".</summary>
    public string Sound => throw new NotImplementedException("[player]");
    public QualityInfo? Quality => throw new NotImplementedException("[player]");
    public QualityOption? CurrentQuality => throw new NotImplementedException("[player]");
    /// <summary>A smaller copy to offer while the film keeps stopping to load.</summary>
    public QualityOption? Suggestion => throw new NotImplementedException("[player]");

    /// <summary>Plays a film; a window already playing one plays the new one instead.</summary>
    public void Play(OpenRequest request) => throw new NotImplementedException("[player]");
    /// <param name="quality">null when the server withdrew the menu.</param>
    public void SetQuality(QualityInfo? quality) => throw new NotImplementedException("[player]");
    /// <summary>A command from the page; "buffer" carries the limit as value and the resume as invariant text.</summary>
    public void Command(string cmd, double? value, string? text) => throw new NotImplementedException("[player]");

    public static string Mbps(double bitsPerSecond) => throw new NotImplementedException("[player]");
    public static string Kbps(double bitsPerSecond) => throw new NotImplementedException("[player]");

    public void HidePointer(bool hide) => throw new NotImplementedException("[player]");
    /// <summary>The seek thumbnail for a time, once its sheet has arrived.</summary>
    public bool TryGetPreview(double time, out Bitmap? sheet, out Rectangle tile) => throw new NotImplementedException("[player]");

    // What the controls ask for.
    /// <param name="volume">0 to 100.</param>
    public void UserVolume(double volume) => throw new NotImplementedException("[player]");
    public void UserSeek(double time) => throw new NotImplementedException("[player]");
    public void UserTogglePause() => throw new NotImplementedException("[player]");
    public void UserToggleFullscreen() => throw new NotImplementedException("[player]");
    public void UserNext() => throw new NotImplementedException("[player]");
    public void UserInvite() => throw new NotImplementedException("[player]");
    public void UserQuality(string id) => throw new NotImplementedException("[player]");
    public void UserAudio(int aid) => throw new NotImplementedException("[player]");
    /// <param name="sid">null turns subtitles off.</param>
    public void UserSubtitles(int? sid) => throw new NotImplementedException("[player]");
    public void UserFindSubtitles() => throw new NotImplementedException("[player]");
    public void UserSetting(string key, string value) => throw new NotImplementedException("[player]");
    public void UserSkip() => throw new NotImplementedException("[player]");
    public void UserClose() => throw new NotImplementedException("[player]");
}
