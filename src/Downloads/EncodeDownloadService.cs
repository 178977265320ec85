using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace HubDesktop.Downloads;

/// <summary>The client's own downloads of smaller copies that the server encodes. It asks where to
/// save, follows the encode job as the copy fills, and fetches the copy. It checks the copy
/// before it gets the file's name.</summary>
sealed partial class EncodeDownloadService : IDisposable
{
    /// <summary>The most rows kept; finished ones are dropped first.</summary>
    const int Capacity = 20;

    /// <summary>
    /// There is no overall timeout, because a download can run for a long time. Each job request
    /// sets its own limit with a linked token. The pooled-connection lifetime makes long-lived
    /// connections reopen now and then.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    }) { Timeout = Timeout.InfiniteTimeSpan };

    readonly HubApp _app;
    /// <summary>
    /// This is set from background tasks and read on the UI timer, which is why it is volatile.
    /// </summary>
    volatile bool _dirty;
    bool _disposed;
    readonly List<Job> _jobs = new();
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 500 };

    public event Action? Changed;

    public EncodeDownloadService(HubApp app)
    {
        _app = app;
        _tick.Tick += (_, _) => OnTick();
        _tick.Start();
    }

    /// <summary>One in flight, in the order shown; finished ones stay with their state.</summary>
    public sealed class Job
    {
        public string Id = "";
        public string FileUrl = "";
        public string JobUrl = "";
        public string Name = "";
        public string Path = "";
        public string State = "starting";
        public double Progress;
        public int Ahead;
        public long Received, Estimate;
        public long? Size;
        public double? Speed;
        public string? Error;
        public DateTime StartedUtc = DateTime.UtcNow;
        public DateTime? FinishedUtc;

        // What the server says of the encode: its rate, speed and time left, the copy's size so
        // far, and its plan.
        public double? EncodeFps, EncodeSpeed, EncodeEta;
        public long EncodedBytes;
        public string? Label;

        internal long SpeedBytes;
        internal DateTime SpeedAt = DateTime.UtcNow;
        internal readonly CancellationTokenSource Cancel = new();

        public bool Active => State is "starting" or "queued" or "encoding" or "finishing" or "checking";
        /// <summary>
        /// Until the server gives a size, the total is the larger of its estimate and what has
        /// arrived. This keeps progress from passing 100%.
        /// </summary>
        public long Total => Size ?? Math.Max(Estimate, Received);
    }

    sealed record View(string State, int Position, double Progress,
        long? DataStart, long? Size, string? Sha256, long Estimate, string? Generation, string? Problem);

    sealed class Problem(string text) : Exception(text);

    /// <summary>The save dialog's owner: whatever window is in the foreground.</summary>
    sealed class ForegroundOwner : System.Windows.Forms.IWin32Window
    {
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// The handle is taken when the owner is made, so it is the window in front just before the
        /// dialog opens.
        /// </summary>
        public IntPtr Handle { get; } = GetForegroundWindow();
    }

#pragma warning disable CA1416

    public IReadOnlyList<Job> Jobs => _jobs;
    public Job? Find(string id) => _jobs.FirstOrDefault(j => j.Id == id);

    /// <summary>The page's "Save smaller copy". The address must be the server's own encode route
    /// for this job. The save dialog asks where to put the copy first.</summary>
    public void Start(JsonElement msg)
    {
        var id = Str(msg, "jobId");
        var raw = Str(msg, "url");
        // The id must be 1 to 80 ASCII letters, digits, '-' or '_', and the address must resolve
        // against the server, stay on it, use the encode-file route and end with "/" plus that id.
        // Anything else is dropped without a word, so a page can't point the download at another
        // job or host.
        if (id is null or { Length: 0 or > 80 } || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || raw is null || !Uri.TryCreate(_app.Settings.ServerUri, raw, out var url)
            || !_app.Settings.IsServerLink(url)
            || !url.AbsolutePath.StartsWith("/api/media/encfile/", StringComparison.Ordinal)
            || !url.AbsolutePath.EndsWith("/" + id, StringComparison.Ordinal))
            return;

        // A download of this job already in flight is shown instead of starting another.
        var running = Find(id);
        if (running is { Active: true })
        {
            _app.Downloads.Show(false, null);
            return;
        }

        // The file's address without its query, and the job's address beside it.
        var fileUri = new UriBuilder(url) { Query = "" }.Uri;
        // The job's address is the file's address with one route segment swapped. For example,
        // "/api/media/encfile/abc" becomes "/api/media/encjob/abc". The query was cleared just
        // above, so it can't carry into either address.
        var jobUri = new Uri(fileUri.AbsoluteUri
            .Replace("/api/media/encfile/", "/api/media/encjob/", StringComparison.Ordinal));

        var suggested = Str(msg, "name");
        var name = SafeFileName(suggested is { Length: > 0 } ? suggested : "Video (smaller).mkv");
        if (!name.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase)) name += ".mkv";
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Save the smaller copy",
            FileName = name,
            InitialDirectory = LastFolder(),
            Filter = "Matroska video (*.mkv)|*.mkv|All files (*.*)|*.*",
            OverwritePrompt = true, AddExtension = true, DefaultExt = "mkv",
        };
        if (dialog.ShowDialog(new ForegroundOwner()) != System.Windows.Forms.DialogResult.OK
            || string.IsNullOrEmpty(dialog.FileName))
        {
            // No file was chosen, so nobody will fetch this copy. The server job is dropped
            // straight away rather than left to encode.
            DeleteJobAsync(jobUri);
            return;
        }
        var full = Path.GetFullPath(dialog.FileName);
        RememberFolder(Path.GetDirectoryName(full));

        // A finished row for the same id is replaced, so an id is never listed twice.
        _jobs.RemoveAll(j => j.Id == id);
        var job = new Job { Id = id, FileUrl = fileUri.AbsoluteUri, JobUrl = jobUri.AbsoluteUri,
            Name = Path.GetFileName(full), Path = full };
        _jobs.Add(job);
        // Only finished rows are dropped, oldest first. If every row is still active, the list is
        // left above Capacity.
        while (_jobs.Count > Capacity)
        {
            var ended = _jobs.FirstOrDefault(j => !j.Active);
            if (ended is null) break;
            _jobs.Remove(ended);
        }
        Log.Info($"encode download: {job.Name} (job {id})");
        Changed?.Invoke();

        _app.Downloads.Show(true, job.Name);
        _ = Task.Run(() => RunAsync(job));
    }

    /// <summary>The X on the row: stops the download.</summary>
    public void Cancel(string id)
    {
        var job = Find(id);
        if (job is not { Active: true }) return;
        job.State = "cancelled";
        job.Cancel.Cancel();   // the read or the write under it comes back
        _dirty = true;
    }

    public bool Busy => _jobs.Any(j => j.Active);

    /// <summary>One download: wait for the copy, follow it as it fills, and once it's all here
    /// check it against the server's size and checksum. Only then does it become the file on
    /// disk. A damaged copy is downloaded once more in one piece.</summary>
    async Task RunAsync(Job job)
    {
        var part = job.Path + ".part";
        var ct = job.Cancel.Token;
        try
        {
            // FileMode.Create empties any ".part" left from before. FileShare.Read lets others
            // read the partial file but not write to it.
            using var file = new FileStream(part, FileMode.Create, FileAccess.ReadWrite,
                FileShare.Read, 1 << 20, useAsync: true);
            var view = await WaitForCopyAsync(job, ct);
            // This is not awaited. It runs beside the download and stops by itself once the state
            // leaves starting, queued and encoding.
            _ = PollAsync(job, ct);
            var dataStart = view.DataStart!.Value;
            var generation = view.Generation!;
            var pos = dataStart;

            while (true)
            {
                (pos, var sameGeneration) = await FollowAsync(job, file, pos, dataStart, generation, ct);
                view = await GetJobAsync(job, ct) ?? throw new Problem("The copy isn't on the server any more.");
                // A new generation means the server began the copy again. Bytes already written
                // belong to the old one and can't be mixed with the new.
                if (!sameGeneration || view.Generation != generation)
                {
                    Log.Info($"encode download {job.Id}: the copy was started again");
                    view = await WaitForCopyAsync(job, ct);
                    dataStart = view.DataStart!.Value; generation = view.Generation!;
                    pos = dataStart;
                    file.SetLength(0);   // nothing of the last copy is ours to keep
                    continue;
                }
                if (view.State == "failed") throw new Problem(view.Problem ?? "The server couldn't make the copy.");

                // "ready" with bytes still unreceived: a drop mid-stream - ask again.
                if (view.State == "ready" && view.Size is { } size && pos >= size) break;
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }

            // The part before the data's start, which following the copy didn't fetch.
            job.State = "finishing"; _dirty = true;
            // Following began at the data start, so the bytes before it are fetched only now. They
            // may change until the copy is ready.
            await RangeAsync(job, file, 0, dataStart, ct);

            job.State = "checking"; _dirty = true;
            // A wrong size, or a 64-character checksum that differs, leads to one full download
            // from zero. A second mismatch is a failure.
            if (!await MatchesAsync(file, view.Size!.Value, view.Sha256, ct))
            {
                Log.Info($"encode download {job.Id}: didn't match - downloading it whole");
                job.State = "finishing";
                file.SetLength(0);
                await RangeAsync(job, file, 0, view.Size!.Value, ct);
                job.State = "checking";
                if (!await MatchesAsync(file, view.Size!.Value, view.Sha256, ct))
                    throw new Problem("The copy came down damaged.");
            }
            // The stream must be closed before the move, or Windows refuses to move the file while
            // it is still open.
            await file.DisposeAsync();
            File.Move(part, job.Path, overwrite: true);
            job.Size = new FileInfo(job.Path).Length; job.Received = job.Size.Value;
            job.State = "done";
            Log.Info($"encode download {job.Id}: done ({(job.Size / (1 << 20))} MB)");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            job.State = "cancelled";
            Log.Info($"encode download {job.Id}: cancelled");
        }
        catch (Exception ex)
        {
            job.State = "failed";
            job.Error = ex is Problem ? ex.Message : "The download stopped: " + ex.Message;
            Log.Info($"encode download {job.Id} failed: {job.Error}");
        }
        // The encode figures only mean something while encoding, so every ending clears them.
        job.FinishedUtc = DateTime.UtcNow; job.EncodeFps = job.EncodeSpeed = job.EncodeEta = null;
        // Only a finished download keeps a file. Cancelled or failed ones lose their ".part".
        if (job.State != "done") TryDelete(part);
        // The server job is dropped in every outcome, done included.
        await DeleteJobAsync(new Uri(job.JobUrl));
        _dirty = true;
        _app.RunOnUi(() => _app.Downloads.OnEncodeFinished(job));
    }

    /// <summary>Waits until the copy has a data start and is encoding or ready, asking every two
    /// seconds. A failed copy throws.</summary>
    async Task<View> WaitForCopyAsync(Job job, CancellationToken ct)
    {
        while (true)
        {
            var view = await GetJobAsync(job, ct) ?? throw new Problem("The copy isn't on the server any more.");
            if (view.State == "failed") throw new Problem(view.Problem ?? "The server couldn't make the copy.");
            // A data start of zero or none means the server can't yet say where to begin
            // following, so waiting goes on.
            if (view.DataStart is > 0 && view.State is "encoding" or "ready") return view;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>Keeps asking where the encode is while it's queued or encoding, so the row's
    /// numbers move.</summary>
    async Task PollAsync(Job job, CancellationToken ct)
    {
        try
        {
            // Once RunAsync moves on to finishing, checking or an end state, this loop stops by
            // itself.
            while (job.State is "starting" or "queued" or "encoding")
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                // Passing once: true means one try with no back-off, since the next turn of the
                // loop asks again anyway.
                try { await GetJobAsync(job, ct, once: true); }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
                    && !ct.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task<View?> GetJobAsync(Job job, CancellationToken ct, bool once = false)
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, job.JobUrl);
                request.Headers.UserAgent.ParseAdd("AC-Server Hub");
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(TimeSpan.FromSeconds(30));
                using var response = await Http.SendAsync(request, wait.Token);
                // Forbidden and NotFound both mean the job is gone for us. Callers treat null as
                // "not on the server any more".
                if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(wait.Token));
                var root = doc.RootElement;
                var view = new View(Str(root, "state") ?? "queued", (int)(Num(root, "position") ?? 0),
                    Num(root, "progress") ?? 0, (long?)Num(root, "dataStart"),
                    (long?)Num(root, "size"), Str(root, "sha256"), (long)(Num(root, "estimate") ?? 0),
                    Str(root, "generation"), Str(root, "problem"));
                // A ready copy is all there; before that, the server's own progress.
                job.Progress = view.State == "ready" ? 1 : Math.Clamp(view.Progress, 0, 1);
                job.Ahead = view.Position;
                job.Estimate = view.Size ?? view.Estimate;
                if (view.Size is { } size) job.Size = size;
                var working = view.State == "encoding";
                job.EncodeFps = working && Num(root, "fps") is > 0 and var fps ? fps : null;
                job.EncodeSpeed = working && Num(root, "speed") is > 0 and var speed ? speed : null;
                job.EncodeEta = working && Num(root, "etaSeconds") is >= 0 and var eta ? eta : null;
                job.EncodedBytes = (long?)Num(root, "bytes") ?? job.EncodedBytes;
                if (root.TryGetProperty("plan", out var plan) && plan.ValueKind == JsonValueKind.Object)
                    job.Label = PlanLabel(plan);
                // The row's state only moves while it is still in an early state. Server "ready"
                // shows as "encoding", because the client is still following the copy; later
                // states are left to RunAsync.
                if (job.State is "starting" or "queued" or "encoding")
                    job.State = view.State == "queued" ? "queued"
                        : view.State is "encoding" or "ready" ? "encoding" : job.State;
                _dirty = true;
                return view;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                && !ct.IsCancellationRequested && !once && tries < 6)
            {
                // Back-off of 5, 10, 15, 20, 25 and 30 seconds, 105 seconds in all. The seventh
                // failure, or any failure after cancelling, passes up.
                await Task.Delay(TimeSpan.FromSeconds(5 * (tries + 1)), ct);
            }
        }
    }

    static async Task<bool> MatchesAsync(FileStream file, long size, string? sha256, CancellationToken ct)
    {
        if (file.Length != size) return false;
        if (sha256 is not { Length: 64 }) return true;   // no checksum: the size has to do
        file.Position = 0;
        using var sha = SHA256.Create();
        return string.Equals(Convert.ToHexString(await sha.ComputeHashAsync(file, ct)), sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    async Task DeleteJobAsync(Uri jobUrl)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, _app.Settings.PublicLink(jobUrl));
            request.Headers.UserAgent.ParseAdd("AC-Server Hub");
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await Http.SendAsync(request, wait.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    void OnTick()
    {
        var now = DateTime.UtcNow;
        foreach (var job in _jobs.Where(j => j.Active))
        {
            // Speed is taken over at least a second and smoothed. For example, an old 10 MB/s and
            // a new 20 MB/s give 0.7×10 + 0.3×20 = 13 MB/s.
            var span = (now - job.SpeedAt).TotalSeconds;
            if (span < 1) continue;
            // The floor at zero keeps the speed from going negative when Received falls, as it
            // does when a copy restarts.
            var speed = Math.Max(0, job.Received - job.SpeedBytes) / span;
            job.Speed = job.Speed is { } old ? old * 0.7 + speed * 0.3 : speed;
            job.SpeedBytes = job.Received; job.SpeedAt = now;
            _dirty = true;
        }
        // Listeners and the taskbar are told at most twice a second, and only after something
        // changed.
        if (!_dirty) return;
        _dirty = false;
        Changed?.Invoke();
        _app.Precache.PostTaskbar();
    }

    /// <summary>The file that remembers the last save folder. Without a folder in it, the user's
    /// Downloads folder is offered.</summary>
    string FolderFile => Path.Combine(_app.Options.DataDir, "Browser", "download-folder.json");

    string LastFolder()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(FolderFile));
            if (Str(doc.RootElement, "dir") is { } dir && Path.IsPathRooted(dir) && Directory.Exists(dir))
                return dir;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // This fallback is used when the folder file is missing, unreadable, or names a folder
        // that is gone or not absolute.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    void RememberFolder(string? dir)
    {
        if (dir is null) return;
        try { File.WriteAllText(FolderFile, JsonSerializer.Serialize(new { dir })); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>What the copy is: its width×height and the plan's label. Then the video bitrate in
    /// Mbps, and the audio as tracks × kbps.</summary>
    static string? PlanLabel(JsonElement p)
    {
        var parts = new List<string>();
        if (Num(p, "width") is > 0 and var width && Num(p, "height") is > 0 and var height)
            parts.Add(width.ToString("0", CultureInfo.InvariantCulture) + "×"
                + height.ToString("0", CultureInfo.InvariantCulture));
        if (Str(p, "label") is { Length: > 0 } label) parts.Add(label);
        // Kbps is shown as Mbps. For example, 2500 becomes "video 2.5 Mbps".
        if (Num(p, "videoKbps") is > 0 and var video) parts.Add("video " + (video / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " Mbps");
        if (Num(p, "audioKbps") is > 0 and var audio)
        {
            var trackCount = Num(p, "audioTracks");
            // The track count is shown only when there is more than one. For example, "audio 2 ×
            // 128 kbps", but just "audio 128 kbps" for one track.
            var tracks = trackCount is > 1 ? trackCount.Value.ToString("0", CultureInfo.InvariantCulture) + " × " : "";
            parts.Add("audio " + tracks + audio.ToString("0", CultureInfo.InvariantCulture) + " kbps");
        }
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    public string DownloadsFolder => LastFolder();

    static string SafeFileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Windows drops trailing dots from file names, so they are trimmed here and the name shown
        // matches the file on disk.
        var clean = new string(name.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.');
        // A name made only of bad characters, spaces or dots ends up empty, so the default is used
        // instead.
        if (clean == "") clean = "Video (smaller).mkv";
        // The name is cut to 180 characters. ".mkv" is added after this, and only if missing.
        return clean.Length <= 180 ? clean : clean[..180];
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static string? Str(JsonElement m, string n) => m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Missing keys, values of the wrong kind, NaN and infinities all come back as null.
    /// </summary>
    static double? Num(JsonElement m, string n) => m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
#pragma warning restore CA1416

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tick.Dispose();
        // Stop every live download and ask the server to drop its jobs, waiting a few seconds at most.
        var live = _jobs.Where(j => j.Active).ToList();
        foreach (var job in live) job.Cancel.Cancel();
        // Each delete has its own 15-second limit, but closing waits no more than 3 seconds in
        // all. Deletes still running after that are left behind.
        try { Task.WaitAll(live.Select(j => DeleteJobAsync(new Uri(j.JobUrl))).ToArray(), TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { }
    }
}
