/*
 * Keeps one download list drawn from three sources: the browser's own downloads (reported as JSON
 * progress messages), precache items, and smaller copies encoded on the server. It also keeps a
 * history of finished downloads saved in downloads.json in the data folder. Progress and encode
 * callbacks update in-memory state, write one history row on the change into an end state,
 * announce the result through the page, the popup or a notification, and then call Refresh.
 * Refresh repaints an open popup at once and marks the state dirty, and a 500 ms timer posts the
 * page's fuller copy. The page's actions come back through Act, keyed by a one-letter prefix: h
 * for history, b for browser, p for precache and e for encode.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DatedRow = (System.DateTime WhenUtc, HubDesktop.Downloads.DownloadsService.Row Row);

namespace HubDesktop.Downloads;

/// <summary>
/// What the download screen lists: what's happening, what's queued and what's finished
/// (kept in downloads.json so it survives a restart until you clear it).
/// The popup paints <see cref="Rows"/>; the page gets the fuller copy from <see cref="PostState"/>.
/// </summary>
internal sealed class DownloadsService
{
    /// <summary>
    /// Binary units: 1 KB is 1024 bytes. Size and Speed both divide by these.
    /// </summary>
    private const long KB = 1024, MB = KB * 1024, GB = MB * 1024;

    private readonly HubApp _app;
    /// <summary>
    /// Newest first. It is loaded once in the constructor, and Remember caps it at 200 rows.
    /// </summary>
    private readonly List<Finished> _finished;
    /// <summary>
    /// Browser downloads keyed by the id in their progress messages. Ended ones stay until the
    /// popup closes, or until they are pruned once there are more than 20.
    /// </summary>
    private readonly List<Browsed> _browsed = new();
    /// <summary>The browser's downloads whose end is recorded, kept after their rows are cleared.</summary>
    private readonly HashSet<int> _browsedEnded = new();
    /// <summary>
    /// Precache file ids the popup keeps showing after they stop being active. Closing the popup
    /// prunes the ones that have ended or gone.
    /// </summary>
    private readonly HashSet<string> _precacheShown = new();
    private readonly System.Windows.Forms.Timer _post = new() { Interval = 500 };
    /// <summary>
    /// Set by Refresh and SaveFinished. The timer tick clears it before posting, so a burst of
    /// changes costs one post.
    /// </summary>
    private bool _dirty;
    private DownloadsPopup? _popup;
    /// <summary>
    /// Set only when a download succeeds, and used by ShowLast.
    /// </summary>
    private string? _lastDone;
    /// <summary>
    /// Encode job ids whose ended rows were dismissed by closing the popup. Rows skips them unless
    /// the job is active again.
    /// </summary>
    private readonly HashSet<string> _encodesCleared = new();
    private sealed class Browsed
    {
        public int Id;
        public string Name = "", State = "progressing";
        public string? Path;
        public long Received, Total;
        public double? Speed;
        /// <summary>
        /// Received count at SpeedAt, the baseline for the next speed sample.
        /// </summary>
        public long SpeedBytes;
        public DateTime StartedUtc = DateTime.UtcNow, SpeedAt = DateTime.UtcNow;      // what the speed is measured over
    }
    /// <summary>
    /// One history row, serialized with System.Text.Json. Remember sets Key to an "h" key, which
    /// Act uses to find it.
    /// </summary>
    private sealed class Finished
    {
        public string Key { get; set; } = "";
        public string Kind { get; set; } = "file";
        public string Name { get; set; } = "";
        public string State { get; set; } = "done";
        public string? Path { get; set; }
        public long Size { get; set; }
        public string? Error { get; set; }
        public string? Label { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime FinishedUtc { get; set; }
        [JsonIgnore] public bool? Exists;       // checked when the list is posted, so a row knows whether its file is still there
        [JsonIgnore] public DateTime CheckedUtc;
    }

    /// <summary>
    /// Subscribing to Encodes is conditional because the app may have no encode service.
    /// </summary>
    public DownloadsService(HubApp app)
    {
        _app = app;
        _finished = LoadFinished();
        app.Precache.Changed += Refresh;
        if (app.Encodes is { } encodes) encodes.Changed += Refresh;

        // Progress can tick several times a second; the page gets the state at most twice a second.
        _post.Tick += (_, _) => { if (_dirty) { _dirty = false; PostState(); } };
        _post.Start();
    }
    /// Turned on once the page has asked, so a closed window doesn't keep posting.
    public bool PageCanShow { get; set; }

    /// <summary>
    /// Only queued or downloading precache items count here, not "waiting" ones.
    /// </summary>
    public bool Busy =>
        _browsed.Any(b => b.State is "progressing" or "paused")
        || _app.Precache.Items.Any(i => i.State is "queued" or "downloading")
        || (_app.Encodes?.Busy ?? false);

    /// <summary>
    /// Any end state other than done or cancelled is recorded as failed. The empty Key is replaced
    /// by Remember, and Size falls back to Received when the final size is unknown. A cancelled job
    /// is recorded but not announced.
    /// </summary>
    public void OnEncodeFinished(EncodeDownloadService.Job job)
    {
        if (job.State == "done") _lastDone = job.Path;
        Remember(new Finished { Key = "", Kind = "copy", Name = job.Name, Path = job.Path, Size = job.Size ?? job.Received,
            State = job.State is "done" or "cancelled" ? job.State : "failed", Error = job.Error,
            Label = job.Label, StartedUtc = job.StartedUtc, FinishedUtc = job.FinishedUtc ?? DateTime.UtcNow });
        if (job.State == "done") Announce(job.Name, job.Path, true, null, "A smaller copy didn't download");
        else if (job.State == "failed") Announce(job.Name, job.Path, false, job.Error ?? job.Name, "A smaller copy didn't download");
        Refresh();
    }

    /// <summary>
    /// A message without an integer id is ignored. An unknown or missing state counts as
    /// progressing.
    /// </summary>
    public void OnBrowserProgress(JsonElement m)
    {
        if (!m.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out var id)) return;
        var state = Str(m, "state") is { } s && s is "progressing" or "paused" or "completed" or "cancelled" or "interrupted" ? s : "progressing";
        var browsed = _browsed.FirstOrDefault(x => x.Id == id);
        var isNew = browsed is null;
        if (browsed is null) _browsed.Add(browsed = new Browsed { Id = id });
        var wasState = browsed.State;
        browsed.Name = Str(m, "name") ?? browsed.Name;
        browsed.Path = Str(m, "path") ?? browsed.Path;
        // Num returns 0 for a missing field, so a message without received or total resets these
        // to 0.
        browsed.Received = Num(m, "received"); browsed.Total = Num(m, "total"); browsed.State = state;
        var now = DateTime.UtcNow;
        if ((now - browsed.SpeedAt).TotalSeconds >= 1)          // over a second's worth, so it's not a number dancing around
        {
            // Example: received rose from 10 MB to 13 MB over 1.5 s, giving a raw rate of 2 MB/s.
            // With a previous speed of 4 MB/s, the new speed is 4 × 0.7 + 2 × 0.3 = 3.4 MB/s.
            // Max(0, …) stops a received count that went down from giving a negative rate.
            var raw = Math.Max(0, browsed.Received - browsed.SpeedBytes) / (now - browsed.SpeedAt).TotalSeconds;
            browsed.Speed = (browsed.Speed is { } was ? was * 0.7 + raw * 0.3 : raw);    // and a little smoothing, since one chunk either way shouldn't swing it
            browsed.SpeedBytes = browsed.Received; browsed.SpeedAt = now;
        }
        while (_browsed.Count > 20 && _browsed.FirstOrDefault(x => x.State is not ("progressing" or "paused")) is { } old) _browsed.Remove(old);
        // Only a newly seen id that is running shows the popup or the page notice. Later messages
        // for the same id don't.
        if (isNew && state is "progressing" or "paused") Show(auto: true, started: browsed.Name);
        // The finished entry is written only on the change into an end state, and once per download
        // even after its row was cleared, so repeated progress messages for a completed download
        // don't add duplicate history rows. A download going again (an id the restarted browser
        // gives anew) can end once more.
        if (state is "progressing" or "paused") _browsedEnded.Remove(id);
        // The `or` patterns all belong to the `is`, and && short-circuits, so _browsedEnded.Add
        // only runs for a real change into an end state.
        if (state != wasState && state is "completed" or "interrupted" or "cancelled" && _browsedEnded.Add(id))
        {
            Remember(new Finished { Kind = "file", Name = browsed.Name, Path = browsed.Path,
                Size = browsed.Total > 0 ? browsed.Total : browsed.Received,
                State = state == "completed" ? "done" : state == "cancelled" ? "cancelled" : "failed",
                Error = state == "interrupted" ? "the connection or the file was lost" : null,
                StartedUtc = browsed.StartedUtc, FinishedUtc = now });
            if (state == "completed") { _lastDone = browsed.Path; Announce(browsed.Name, browsed.Path, true, null, null); }
            else if (state == "interrupted") Announce(browsed.Name, browsed.Path, false, browsed.Name, "A download didn't finish");
        }
        Refresh();
    }

    /// <summary>
    /// The id is remembered first so the popup keeps the row after the precache ends.
    /// </summary>
    public void ShowPrecache(PrecacheService.Item item)
    { _precacheShown.Add(item.FileId); Show(auto: true, started: item.Title, precache: true); }

    /// <summary>
    /// When the page is ready, a manual call opens its downloads view, and an automatic call with a
    /// name posts download-started. An automatic call without a name then does nothing. Otherwise
    /// the popup is used, and an automatic show is dropped when NativeMethods.MayShowNotification
    /// returns false.
    /// </summary>
    public void Show(bool auto = false, string? started = null, bool precache = false)
    {
        if (PageCanShow && _app.Main.PageReady)
        {
            if (!auto) _app.Main.ShowDownloads();
            else if (started is not null) _app.Main.PostPlayer("download-started", new Dictionary<string, object?> { ["name"] = started, ["precache"] = precache });
            return;
        }
        if (auto && !NativeMethods.MayShowNotification()) return;
        if (_popup is null || _popup.IsDisposed)
        {
            _popup = new DownloadsPopup(this);
            // Closing the popup dismisses what has ended from every source, so the next popup
            // opens with only live and new rows.
            _popup.FormClosed += (_, _) =>
            {
                _popup = null;
                _browsed.RemoveAll(e => e.State is not ("progressing" or "paused"));
                _precacheShown.RemoveWhere(id =>
                { var item = _app.Precache.Find(id); return item is null || item.State is not ("queued" or "downloading" or "waiting"); });
                foreach (var job in _app.Encodes?.Jobs ?? Array.Empty<EncodeDownloadService.Job>())
                    if (!job.Active) _encodesCleared.Add(job.Id);       // the file's still there; what got cleared is how it was being shown
            };
        }
        // AutoShown stays true only while every show has been automatic. Example: an automatic
        // show on a hidden popup gives true, while an automatic show on a popup already open by
        // hand gives auto && (false || false), which is false.
        _popup.AutoShown = auto && (_popup.AutoShown || !_popup.Visible);
        _popup.SetRows(Rows());
        if (!_popup.Visible) _popup.Show();
    }

    /// <summary>
    /// An open popup already shows the change, so nothing more is needed. Otherwise the visible
    /// page gets download-finished, or else an OS notification is raised, titled with failedTitle
    /// or a default on failure.
    /// </summary>
    private void Announce(string name, string? path, bool ok, string? problem, string? failedTitle)
    {
        if (_popup is { IsDisposed: false }) return;                // the popup is already up and the list updated
        if (PageCanShow && _app.Main.PageReady && _app.Main.IsShowing)
            _app.Main.PostPlayer("download-finished", new Dictionary<string, object?> { ["name"] = name, ["ok"] = ok,
                ["error"] = ok ? null : problem, ["folder"] = FolderName(path) });
        else if (ok) _app.Notifier.ShowInfo("Downloaded " + name, "It's in " + FolderName(path) + " - click to show it.", "download", null);
        else _app.Notifier.ShowInfo(failedTitle ?? "A download didn't finish", problem ?? name, "download-failed", null);
    }

    /// <summary>
    /// The popup repaints right away, but the page waits for the next timer tick.
    /// </summary>
    private void Refresh()
    {
        if (_popup is { IsDisposed: false }) _popup.SetRows(Rows());
        _dirty = true;
    }

    /// <summary>
    /// The page's copy of the download list, sent on its own and only when something has moved.
    /// </summary>
    public void PostState()
    {
        // Keys use the same prefixes as Act: b, e, p, and the history "h" keys.
        if (!PageCanShow) return;
        var items = new List<object>();
        foreach (var d in _browsed.Where(b => b.State is "progressing" or "paused"))
            items.Add(new { key = $"b{d.Id}", kind = "file", name = d.Name,
                state = d.State == "paused" ? "paused" : "downloading",
                active = true, received = d.Received, total = d.Total, speed = d.State == "paused" ? null : d.Speed,
                startedUtc = Iso(d.StartedUtc), folder = FolderName(d.Path), path = d.Path, actions = new[] { "cancel" } });
        foreach (var job in _app.Encodes?.Jobs ?? Array.Empty<EncodeDownloadService.Job>())
            if (job.Active)
            {
                var progress = Math.Clamp(job.Progress, 0, 1);
                // Example: server progress 0.5, with 20 MB received of 40 MB encoded, gives 0.5 ×
                // 0.5 = 0.25. A known final size uses received/size instead, and finishing or
                // checking counts as 1.
                var fraction = job.State is "finishing" or "checking" ? 1.0
                    : job.Size is { } size && size > 0 ? Math.Clamp((double)job.Received / size, 0, 1)
                    : job.EncodedBytes > 0 ? progress * Math.Clamp((double)job.Received / job.EncodedBytes, 0, 1) : 0;
                items.Add(new { key = "e" + job.Id, kind = "copy", name = job.Name, state = job.State, active = true,
                    received = job.Received, total = job.Total, speed = job.Speed,
                    startedUtc = Iso(job.StartedUtc), folder = FolderName(job.Path), path = job.Path,
                    actions = new[] { "cancel" },
                    encode = new { progress, fraction, fps = job.EncodeFps, encodeSpeed = job.EncodeSpeed,
                        eta = job.EncodeEta, ahead = job.Ahead, encodedBytes = job.EncodedBytes,
                        estimate = job.Estimate, label = job.Label } });
            }
        foreach (var item in _app.Precache.Items)
        {
            var active = item.State is "queued" or "downloading" or "waiting";
            items.Add(new { key = "p" + item.FileId, kind = "precache", name = item.Title, state = item.State, active,
                received = item.State == "done" ? item.Size : item.Received, total = item.Size,
                speed = item.State == "downloading" ? item.Speed : null,
                addedUtc = Iso(item.AddedUtc), otherUtc = item.DoneUtc is { } d ? Iso(d) : null,
                error = item.Error, removeAtUtc = _app.Precache.RemoveAtUtc(item) is { } g ? Iso(g) : null,
                fileId = item.FileId,
                actions = item.State == "done" ? new[] { "folder", "remove" } : item.State == "failed" ? new[] { "remove" } : new[] { "cancel" } });
        }
        var now = DateTime.UtcNow;
        foreach (var f in _finished)
        {
            // Each done row is checked with File.Exists at most every 15 seconds. Failed and
            // cancelled rows are never checked, and their present value is null.
            if (f.State == "done" && (f.Exists is null || now - f.CheckedUtc > TimeSpan.FromSeconds(15)))
            { f.Exists = f.Path is { } p && File.Exists(p); f.CheckedUtc = now; }     // a stat, not something to do per repaint
            var present = f.State == "done" && f.Exists == true;
            items.Add(new { key = f.Key, kind = f.Kind, name = f.Name, state = f.State, active = false,
                received = f.Size, total = f.Size, startedUtc = Iso(f.StartedUtc), otherUtc = Iso(f.FinishedUtc),
                error = f.Error, folder = FolderName(f.Path), path = f.Path, present = f.State == "done" ? present : (bool?)null, label = f.Label,
                actions = present ? new[] { "open", "folder", "forget" } : new[] { "forget" } });
        }
        _app.Main.PostPlayer("downloads-state", new Dictionary<string, object?> { ["items"] = items, ["folder"] = _app.Encodes?.DownloadsFolder });
    }

    /// <summary>
    /// Any exception is logged rather than thrown. The list is refreshed afterwards either way, and
    /// an unknown key or action changes nothing else.
    /// </summary>
    public void Act(string key, string action)
    {
        try
        {
            // "all" with "clear" empties the whole saved history, while "all" with "folder" opens
            // the encode downloads folder if it exists.
            if (key == "all" && action == "clear") { _finished.Clear(); SaveFinished(); }
            else if (key == "all" && action == "folder")
            { if (_app.Encodes?.DownloadsFolder is { } f && Directory.Exists(f)) Process.Start(new ProcessStartInfo(f) { UseShellExecute = true })?.Dispose(); }
            else if (key.StartsWith('h') && _finished.FirstOrDefault(f => f.Key == key) is { } row)
                switch (action)
                {
                    case "open":
                        if (row.Path is { } p && File.Exists(p) && Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }) is { } op) op.Dispose();
                        break;
                    case "folder": ShowInFolder(row.Path); break;
                    case "forget": _finished.Remove(row); SaveFinished(); break;
                }
            else if (key.StartsWith('b') && int.TryParse(key[1..], out var id) && _browsed.FirstOrDefault(x => x.Id == id) is { } item)
                switch (action)
                {
                    case "cancel": _app.Browser.Send(new { type = "download-cancel", id }); break;
                    case "open":
                        if (item.Path is { } pp && File.Exists(pp) && Process.Start(new ProcessStartInfo(pp) { UseShellExecute = true }) is { } o) o.Dispose();
                        break;
                    case "folder": ShowInFolder(item.Path); break;
                }
            else if (key.StartsWith('p') && _app.Precache.Find(key[1..]) is { } pc)
                switch (action)
                {
                    case "cancel": _app.Precache.Cancel(pc.FileId); break;
                    case "remove": _app.Precache.Remove(pc.FileId); break;
                    case "folder": ShowInFolder(pc.Path); break;
                }
            else if (key.StartsWith('e') && _app.Encodes?.Find(key[1..]) is { } job)
                switch (action)
                {
                    // Encodes is known to be non-null here because the pattern above matched a job
                    // from it.
                    case "cancel": _app.Encodes.Cancel(job.Id); break;
                    case "open":
                        if (File.Exists(job.Path) && Process.Start(new ProcessStartInfo(job.Path) { UseShellExecute = true }) is { } eo) eo.Dispose();
                        break;
                    case "folder": ShowInFolder(job.Path); break;
                }
        }
        catch (Exception ex) { Log.Error("download " + action, ex); }
        Refresh();
    }

    private string FinishedFile => Path.Combine(_app.Options.DataDir, "downloads.json");
    /// <summary>
    /// A missing file, a read or parse error, or a JSON null all give an empty history.
    /// </summary>
    private List<Finished> LoadFinished()
    {
        try { if (File.Exists(FinishedFile)) return JsonSerializer.Deserialize<List<Finished>>(File.ReadAllText(FinishedFile)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { Log.Error("reading downloads.json", ex); }
        return new();
    }
    private void Remember(Finished f)
    {
        // "h" followed by the first 12 hex digits of a new Guid.
        f.Key = "h" + Guid.NewGuid().ToString("N")[..12];
        _finished.Insert(0, f);
        // Keeps the 200 newest rows. Older ones drop off the end, since new rows go in at the
        // front.
        if (_finished.Count > 200) _finished.RemoveRange(200, _finished.Count - 200);
        SaveFinished();
    }
    private void SaveFinished()
    {
        try
        {
            // Written to a temp file and then moved over the real one, so the real file holds
            // either the old list or the new one.
            var tmp = FinishedFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_finished));
            File.Move(tmp, FinishedFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("saving downloads.json", ex); }
        // Set even if saving failed, because the in-memory list changed either way.
        _dirty = true;
    }

    public record Row(string Key, string Name, string Status, double? Fraction, bool Active, bool Failed, IReadOnlyList<(string Action, string Label)> Actions);

    /// <summary>
    /// Includes every browser entry still held, precache items that are active or shown, and encode
    /// jobs that are active or not cleared. These are sorted by start or added time, newest first,
    /// and cut to 8.
    /// </summary>
    public IReadOnlyList<Row> Rows()
    {
        var ordered = new List<DatedRow>();
        foreach (var d in _browsed) ordered.Add((d.StartedUtc, BrowserRow(d)));
        foreach (var item in _app.Precache.Items)
        {
            var active = item.State is "queued" or "downloading" or "waiting";
            if (active || _precacheShown.Contains(item.FileId)) ordered.Add((item.AddedUtc, PrecacheRow(item)));
        }
        foreach (var job in _app.Encodes?.Jobs ?? Array.Empty<EncodeDownloadService.Job>())
            if (job.Active || !_encodesCleared.Contains(job.Id)) ordered.Add((job.StartedUtc, EncodeRow(job)));
        return ordered.OrderByDescending(r => r.WhenUtc).Select(r => r.Row).Take(8).ToList();
    }

    /// <summary>
    /// The default arm covers the encoding states and uses server progress as the fraction. Speed
    /// is shown only above 1024 bytes per second.
    /// </summary>
    private static Row EncodeRow(EncodeDownloadService.Job job) => job.State switch
    {
        "done" => new Row("e" + job.Id, job.Name, "Done · " + Size(job.Size ?? job.Received) + " · in " + FolderName(job.Path), null, false, false,
        [("open", "Open"), ("folder", "Show in folder")]),
        "cancelled" => new Row("e" + job.Id, job.Name, "Cancelled", null, false, false, Array.Empty<(string, string)>()),
        "failed" => new Row("e" + job.Id, job.Name, "Didn't finish: " + job.Error, null, false, true, Array.Empty<(string, string)>()),
        "starting" => new Row("e" + job.Id, job.Name, "Smaller copy · asking the server…", null, true, false, [("cancel", "Cancel")]),
        "queued" => new Row("e" + job.Id, job.Name, "Smaller copy · waiting its turn on the server" + (job.Ahead > 0 ? $" ({job.Ahead} before it)" : ""), null, true, false, [("cancel", "Cancel")]),
        "finishing" => new Row("e" + job.Id, job.Name, "Smaller copy · finishing · " + Size(job.Received), 1, true, false, [("cancel", "Cancel")]),
        "checking" => new Row("e" + job.Id, job.Name, "Smaller copy · checking it came down right", 1, true, false, [("cancel", "Cancel")]),
        _ => new Row("e" + job.Id, job.Name, $"Being made on the server · {Math.Floor(job.Progress * 100)}% · {Size(job.Received)} here"
            + (job.Speed is > 1024 ? " · " + Speed(job.Speed!.Value) : ""), job.Progress, true, false, [("cancel", "Cancel")])
    };

    private static Row BrowserRow(Browsed d) => d.State switch
    {
        "completed" => new Row($"b{d.Id}", d.Name, "Done · " + Size(d.Total > 0 ? d.Total : d.Received) + " · in " + FolderName(d.Path), null, false, false,
            [("open", "Open"), ("folder", "Show in folder")]),
        "cancelled" => new Row($"b{d.Id}", d.Name, "Cancelled", null, false, false, Array.Empty<(string, string)>()),
        "interrupted" => new Row($"b{d.Id}", d.Name, "Didn't finish - the connection or the file was lost", null, false, true, Array.Empty<(string, string)>()),
        "paused" => new Row($"b{d.Id}", d.Name, "Paused · " + Progress(d.Received, d.Total, null), Fraction(d.Received, d.Total), true, false, [("cancel", "Cancel")]),
        _ => new Row($"b{d.Id}", d.Name, Progress(d.Received, d.Total, d.Speed), Fraction(d.Received, d.Total), true, false, [("cancel", "Cancel")])
    };

    private Row PrecacheRow(PrecacheService.Item item)
    {
        var id = "p" + item.FileId; var name = item.Title;
        switch (item.State)
        {
            case "done":
            {
                var removeAt = _app.Precache.RemoveAtUtc(item);
                // Example: 2.5 hours left reads "removed in 2 h", and 40 minutes reads "removed
                // within the hour". A time already past is negative, so it also reads "within the
                // hour".
                var timing = removeAt is { } at ? (TimeSpan?)(at - DateTime.UtcNow) : null;
                var gone = timing is { } left
                    ? left.TotalHours >= 1 ? $"removed in {Math.Floor(left.TotalHours)} h" : "removed within the hour"
                    : "kept until you remove it";
                return new Row(id, name, "Precached · plays from this PC · " + gone, null, false, false,
                    [("folder", "Show in folder"), ("remove", "Remove")]);
            }
            case "failed":
                return new Row(id, name, "Precache didn't finish: " + item.Error, Fraction(item.Received, item.Size), false, true, [("remove", "Remove")]);
            case "waiting":
                return new Row(id, name, "Precache · carries on once AC-Server Hub is signed in", Fraction(item.Received, item.Size), true, false, [("cancel", "Cancel")]);
            case "queued":
                return new Row(id, name, "Precache · waiting its turn" + (item.Received > 0 ? " · " + Progress(item.Received, item.Size, null) : ""),
                    Fraction(item.Received, item.Size), true, false, [("cancel", "Cancel")]);
            default:
                return new Row(id, name, "Precache · " + Progress(item.Received, item.Size, item.Speed), Fraction(item.Received, item.Size), true, false, [("cancel", "Cancel")]);
        }
    }

    /// <summary>
    /// Does nothing until a download has succeeded.
    /// </summary>
    public void ShowLast() => ShowInFolder(_lastDone);

    /// <summary>
    /// An existing file is selected in Explorer. Otherwise its folder is opened if it still exists,
    /// and a null path does nothing.
    /// </summary>
    private static void ShowInFolder(string? path)
    {
        if (path is null) return;
        try
        {
            if (File.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false })?.Dispose();
            else if (Path.GetDirectoryName(path) is { } folder && Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { Log.Error("showing a download", ex); }
    }

    /// <summary>
    /// Marking the value as UTC makes the round-trip format end in Z.
    /// </summary>
    private static string Iso(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("o");
    /// <summary>
    /// Null when the total is unknown (0), so no progress fraction is drawn.
    /// </summary>
    private static double? Fraction(long have, long total) => total > 0 ? Math.Clamp((double)have / total, 0, 1) : null;
    /// <summary>
    /// Example: 512 MB of 2 GB at 5 MB/s reads "25% · 0.5 of 2.0 GB · 5.0 MB/s · 6 min left". That
    /// is 1536 MB ÷ 5 = 307.2 s, rounded up to 6 minutes.
    /// </summary>
    private static string Progress(long have, long total, double? speed)
    {
        var parts = new List<string>();
        if (total > 0) { parts.Add($"{Math.Floor(have * 100.0 / total)}%"); parts.Add(Size(have, total) + " of " + Size(total)); }
        else parts.Add(Size(have));
        if (speed is > 1024 and var s) { parts.Add(Speed(s)); if (total > have && s > 0) parts.Add(Left(TimeSpan.FromSeconds((total - have) / s))); }
        return string.Join(" · ", parts);
    }
    /// <summary>
    /// Example: 3700 s is 1:01:40, which reads "1 h 1 min left".
    /// </summary>
    private static string Left(TimeSpan t) => t.TotalSeconds < 60 ? "under a minute left"
        : t.TotalMinutes < 60 ? $"{Math.Ceiling(t.TotalMinutes)} min left" : $"{Math.Floor(t.TotalHours)} h {t.Minutes} min left";
    /// <summary>
    /// Invariant culture keeps the decimal point a dot. Example: 2.5 reads "2.5 MB/s" and 12.3
    /// reads "12 MB/s".
    /// </summary>
    private static string Speed(double bytesPerSecond) { var m = bytesPerSecond / MB; return m.ToString(m >= 10 ? "0" : "0.0", CultureInfo.InvariantCulture) + " MB/s"; }
    // With a scale, the number is put in the scale's unit and left without a suffix,
    // so "x of y" reads in one unit.
    private static string Size(long bytes, long? scale = null)
    {
        // Without a scale, KB uses integer division, so 1536 bytes reads "1 KB" and 500 bytes
        // reads "0 KB".
        var size = scale ?? bytes;
        return size >= GB ? $"{bytes / (double)GB:0.0}{(scale is null ? " GB" : "")}"
            : size >= MB ? $"{bytes / (double)MB:0.0}{(scale is null ? " MB" : "")}"
            : $"{Math.Max(0, bytes / KB)}{(scale is null ? " KB" : "")}";
    }
    /// <summary>
    /// Gives the last folder name, for example "Files" for D:\Files\a.zip. An empty last part falls
    /// back to the whole folder, and a null path or a path without a directory gives "the folder
    /// you chose".
    /// </summary>
    private static string FolderName(string? path)
    {
        var folder = path is null ? null : Path.GetDirectoryName(path);
        return folder is null ? "the folder you chose" : Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } name ? name : folder;
    }

    /// <summary>
    /// A value that isn't a JSON string counts as missing.
    /// </summary>
    private static string? Str(JsonElement m, string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Missing, non-numeric, NaN and infinite values all give 0. Negative values clamp to 0, and
    /// fractions are truncated by the cast.
    /// </summary>
    private static long Num(JsonElement m, string name) => m.TryGetProperty(name, out var v) && v.TryGetDouble(out var d) && double.IsFinite(d) ? (long)Math.Max(0, d) : 0;
}
