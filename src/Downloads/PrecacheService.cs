/*
 * Keeps a saved list of video files to copy from the server into a local folder, and downloads
 * them one at a time over HTTP, resuming from a ".part" file. Add and SetPass take JSON messages
 * from the page, check them and queue items. Pump claims the single running slot for the first
 * queued item, runs DownloadAsync on a worker thread and turns its Outcome into the item's next
 * state before calling itself again. The reading loop publishes its byte count through an
 * interlocked field, which a Windows Forms timer reads for progress and a smoothed speed. State
 * changes are written to precache.json by Save and announced through Changed, and a ten-minute
 * timer runs Cleanup, which deletes due files and defers any the player still holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WF = System.Windows.Forms;

namespace HubDesktop.Downloads;

// Films and episodes kept on disk: one download at a time, resumed from the .part file,
// removed again once the keep window is over.
sealed class PrecacheService : IDisposable
{
    /// <summary>
    /// One shared client for every download; with the overall timeout switched off, DownloadAsync
    /// times the connect (30 s) and each read (60 s) through linked tokens instead.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10), // so a new network reaches a new address
    })
    {
        Timeout = Timeout.InfiniteTimeSpan, // a film takes time; each read is what gets timed out
    };

    /// <summary>
    /// Only these extensions are taken from the page's fileName; any other extension, or none,
    /// becomes ".mkv".
    /// </summary>
    static readonly string[] VideoExtensions =
        { ".mkv", ".mp4", ".m4v", ".avi", ".ts", ".m2ts", ".webm", ".mov", ".wmv", ".mpg" };

    /// <summary>
    /// 2 GiB; Pump refuses to start an item unless free space covers the bytes still missing plus
    /// this, so 3 GB left needs 5 GB free.
    /// </summary>
    const long SpareBytes = 2L << 30;                 // never let a download leave the disk this empty

    /// <summary>
    /// States are plain strings because they go into precache.json and out to the page exactly as
    /// they are.
    /// </summary>
    const string Queued = "queued";
    const string Downloading = "downloading";
    const string Waiting = "waiting";
    const string Done = "done";
    const string Failed = "failed";

    /// <summary>
    /// The settable properties are saved in the index; the JsonIgnore ones are rebuilt after a
    /// load, with Received taken from the .part file's length.
    /// </summary>
    public sealed class Item
    {
        public string FileId { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Episode { get; set; }
        public string Path { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string State { get; set; } = Queued;   // queued, downloading, waiting, done or failed
        public DateTime AddedUtc { get; set; }
        public DateTime? DoneUtc { get; set; }
        public string? Error { get; set; }
        // progress (not saved):
        [JsonIgnore] public long Received { get; set; }
        [JsonIgnore] public double? Speed { get; set; }
        /// <summary>
        /// Counts consecutive Retry outcomes; Add (on a failed item) and SetPass reset it, and
        /// since it isn't saved, a restart also starts it again at zero.
        /// </summary>
        [JsonIgnore] public int Tries { get; set; }

        [JsonIgnore] public string Title => string.IsNullOrEmpty(Episode) ? Name : Name + " · " + Episode;
    }

    /// <summary>
    /// DownloadAsync's verdict, which Pump maps: Done renames the part file, NeedsPass waits for a
    /// new link, Retry backs off, Unreachable tries the public address first, Failed stops, Stopped
    /// re-queues.
    /// </summary>
    enum Outcome { Done, NeedsPass, Retry, Unreachable, Failed, Stopped }

    private readonly HubApp _app;
    private readonly string _indexPath;
    private readonly List<Item> _items = new();
    /// <summary>
    /// Runs only while an item downloads; Pump starts it before the download and stops it
    /// afterwards.
    /// </summary>
    private readonly WF.Timer _tick = new() { Interval = 500 }; // progress + speed
    /// <summary>
    /// Ten minutes between Cleanup runs.
    /// </summary>
    private readonly WF.Timer _cleanup = new() { Interval = 10 * 60_000 };
    private readonly List<string> _deleteLater = new();  // files the player hadn't let go of when they came due
    /// <summary>
    /// The item holding the single download slot; while it is set, Pump returns at once, and Pump
    /// also keeps it set through a retry pause.
    /// </summary>
    private Item? _running;
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Written by the worker thread with Interlocked.Exchange and read on the timer side with
    /// Interlocked.Read, because a long can't be shared between threads with plain reads and
    /// writes.
    /// </summary>
    private long _receivedNow;                         // byte count the reading loop works on
    /// <summary>
    /// Byte count and time of the last speed sample; OnTick measures the next sample against them.
    /// </summary>
    private long _speedBytes;
    private DateTime _speedAt;
    private bool _disposed;
    private string? _playing;                          // the file the player has open; never deleted under it

    public PrecacheService(HubApp app)
    {
        _app = app;
        _indexPath = System.IO.Path.Combine(app.Options.DataDir, "precache.json");
        // Load runs first so that Cleanup and the state reset below see the saved items.
        Load();
        _tick.Tick += (_, _) => OnTick();
        _cleanup.Tick += (_, _) => Cleanup();
        _cleanup.Start();
        Cleanup();                                     // once at start: a process that died mid-write
        // An item saved as downloading belonged to a process that ended mid-transfer; putting it
        // back in the queue lets Pump resume it.
        foreach (var i in _items.Where(i => i.State == Downloading))
        {
            i.State = Queued;                          // .part + Range means the bytes so far count
        }
        _app.RunOnUi(Pump);
    }

    public event Action? Changed;                      // UI re-draws

    public string DefaultFolder => System.IO.Path.Combine(_app.Options.DataDir, "Precache");
    /// <summary>
    /// The Path of an item is fixed when Add creates it, so changing the folder setting only
    /// affects items added afterwards.
    /// </summary>
    public string Folder => string.IsNullOrEmpty(_app.Settings.PrecacheFolder) ? DefaultFolder : _app.Settings.PrecacheFolder!;
    public IReadOnlyList<Item> Items => _items;
    public Item? Find(string fileId) => _items.FirstOrDefault(i => i.FileId == fileId);

    public string? Playing                             // set while something plays
    {
        get => _playing;
        // Clearing Playing retries deferred deletions right away, since the file the player held
        // may now be free.
        set { _playing = value; if (value is null) DeleteLeftovers(); }
    }

    /// <summary>
    /// A file that's on disk whole, or null.
    /// </summary>
    public string? LocalPathFor(string? fileId, long size)
    {
        // Only a finished item whose recorded size equals the size asked for qualifies, and only
        // if the file on disk has that exact length; any error while reading the file info gives
        // null.
        if (fileId is not null && Find(fileId) is { State: Done } item && item.Size == size)
        {
            try
            {
                var info = new FileInfo(item.Path);
                if (info is not null && info.Exists && info.Length == size)
                {
                    return item.Path;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// When it leaves disk: the keep window after it arrived. Null = no limit.
    /// </summary>
    public DateTime? RemoveAtUtc(Item item) =>
        item.DoneUtc is { } done && _app.Settings.PrecacheKeepHours > 0
            ? done.AddHours(_app.Settings.PrecacheKeepHours)
            : null;

    public void Add(JsonElement msg)
    {
        // one film's file, refused for anything else the page might have sent down
        var fileId = Str(msg, "fileId");
        var size = Num(msg, "size");
        string? url;
        // A missing or non-numeric size is null, which fails "not > 0"; the URL is only resolved
        // once the id and size pass, and a link ResolvePass rejects drops the message.
        if (!IsFileId(fileId) || size is not > 0 or >= (1L << 42) // 4 TB at most, whatever the page says
            || (url = ResolvePass(Str(msg, "url"))) is null)
        {
            return;
        }
        // A fileId that is already listed never gets a second row; only a failed item is re-queued
        // with the new link, and any other state is just shown.
        if (Find(fileId) is { } existing)
        {
            if (existing.State == Failed)              // pressed once more: fresh pass and fresh count
            {
                existing.Url = url;
                existing.State = Queued;
                existing.Error = null;
                existing.Tries = 0;
                Save();
                Changed?.Invoke();
                Pump();
            }
            _app.Downloads.ShowPrecache(existing);
            return;
        }
        var name = Clean(Str(msg, "name"), 200) ?? "Video";
        var episode = Clean(Str(msg, "episode"), 200);
        // Only the extension of the page's fileName is kept; the rest of the file name comes from
        // name and episode.
        var ext = System.IO.Path.GetExtension(Str(msg, "fileName") ?? "").ToLowerInvariant();
        if (!VideoExtensions.Contains(ext))
        {
            ext = ".mkv";
        }
        // Example: name "Film", episode "S01E02", fileId "ab12", extension ".mkv" gives "Film -
        // S01E02 [ab12].mkv" in Folder; the bracketed id keeps two copies of one title apart.
        var item = new Item
        {
            FileId = fileId,
            Size = size.Value,
            Name = name,
            Episode = episode,
            // movie title first, then the episode, then which copy it is - there's one folder
            Path = System.IO.Path.Combine(Folder, SafeFileName(episode is null ? name : name + " - " + episode) + " [" + fileId + "]" + ext),
            Url = url,
            AddedUtc = DateTime.UtcNow,
        };
        _items.Add(item);
        Save();
        // Size shown in whole MiB, rounded down.
        Log.Info($"precache: {item.Title} ({size / 1048576} MB) queued");
        Changed?.Invoke();
        _app.Downloads.ShowPrecache(item);
        Pump();
    }

    public void SetPass(JsonElement msg)
    {
        // The message is ignored unless it names a listed item and carries a link ResolvePass
        // accepts.
        if (Str(msg, "fileId") is not { } fileId || Find(fileId) is not { } item
            || ResolvePass(Str(msg, "url")) is not { } url)
        {
            return;
        }
        // The link is replaced in any state; a running download keeps the one it started with, and
        // only a later try reads item.Url again.
        item.Url = url;
        if (item.State == Waiting)                     // the next episode needed the next pass
        {
            item.State = Queued;
            item.Tries = 0;
            Save();
            Changed?.Invoke();
            Pump();
        }
    }

    /// <summary>
    /// Done items are ignored here.
    /// </summary>
    public void Cancel(string fileId)                  // the X in the downloads popup
    {
        var item = Find(fileId);
        if (item is null || item.State == Done)        // those leave through Remove, confirmed
        {
            return;
        }
        Remove(fileId);
    }

    public void Remove(string fileId)                  // gone: stop, drop the row and the bytes
    {
        var item = Find(fileId);
        if (item is null)
        {
            return;
        }
        // Cancelling alone doesn't end the run; Pump's await returns later, finds the item gone
        // from the list and starts the next one.
        if (ReferenceEquals(_running, item))
        {
            _cancel?.Cancel();                         // Pump sees it's gone and moves on
        }
        // The writer opens the .part file without delete sharing, so deleting it during a run may
        // fail and be deferred; Pump's removed-while-running branch calls DeleteLeftovers once the
        // stream has closed.
        _items.Remove(item);
        DeleteFile(item.Path);
        DeleteFile(item.Path + ".part");
        Save();
        Log.Info($"precache: {item.Title} removed");
        Changed?.Invoke();
    }

    public void RemoveAll()
    {
        // The ids are copied first because Remove changes _items while the loop runs.
        foreach (var id in _items.Select(i => i.FileId).ToList())
        {
            Remove(id);
        }
    }

    public void PostState()
    {
        // A finished item reports its full Size as received; removeAt uses the round-trip "o"
        // format, or is null when there is no limit.
        _app.Main.PostPlayer("precache-state", new Dictionary<string, object?>
        {
            ["items"] = _items.Select(i => new
            {
                fileId = i.FileId,
                state = i.State,
                received = i.State == Done ? i.Size : i.Received,
                size = i.Size,
                speed = i.Speed,
                error = i.Error,
                removeAt = RemoveAtUtc(i)?.ToString("o"),
            }).ToList(),
            ["folder"] = Folder,
        });
    }

    /// <summary>
    /// What the downloads take on disk: finished ones whole, partial ones counted at what's there.
    /// </summary>
    public long BytesOnDisk => _items.Sum(i => i.State == Done ? i.Size : i.Received);

    public long? FreeBytes                             // the drive hosting the folder, when it can be asked
    {
        // The drive is found from the full path, so a relative folder setting resolves against the
        // current directory; any error gives null.
        get { try { return new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(Folder))!).AvailableFreeSpace; } catch { return null; } }
    }

    public void OnSettingsChanged()
    {
        Cleanup();                                     // lowering the window takes effect now
        Changed?.Invoke();
        PostState();
    }

    private async void Pump()                          // one at a time; the next picks up on its own
    {
        // Only one download runs at a time; later calls return here until the running item
        // releases _running.
        if (_running is not null || _disposed)
        {
            return;
        }
        var item = _items.FirstOrDefault(i => i.State == Queued);
        if (item is null)
        {
            PostTaskbar();
            return;
        }
        _running = item;
        item.State = Downloading;
        item.Error = null;
        var part = item.Path + ".part";
        try
        {
            // Received starts at the .part length so progress and speed continue from the bytes
            // already there; if the length can't be read it starts at zero.
            item.Received = File.Exists(part) ? new FileInfo(part).Length : 0;
        }
        catch
        {
            item.Received = 0;
        }
        // The speed baseline starts at the resumed count, so earlier bytes don't inflate the first
        // sample.
        _receivedNow = item.Received;
        _speedBytes = item.Received;
        _speedAt = DateTime.UtcNow;
        item.Speed = null;
        var cancel = new CancellationTokenSource();
        _cancel = cancel;
        _tick.Start();
        Changed?.Invoke();
        PostState();
        string? error = null;
        Outcome outcome;
        // When free space can't be read, FreeBytesAt returns null and the check is skipped;
        // otherwise the download runs on the thread pool, away from the UI thread.
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(item.Path)!);
            var left = item.Size - item.Received;
            if (FreeBytesAt(item.Path) is { } free && free < left + SpareBytes)
            {
                // Example: 3 GB still missing needs 5 GB free, and the item fails at once without
                // a retry.
                error = $"Not enough room on {System.IO.Path.GetPathRoot(item.Path)} - it needs {Gb(left + SpareBytes)} free, and there's {Gb(free)}.";
                outcome = Outcome.Failed;
            }
            else
            {
                (outcome, error) = await Task.Run(() => DownloadAsync(item.Url, part, item.Size, cancel.Token));
            }
        }
        catch (OperationCanceledException)
        {
            // Raised by a Remove or Dispose cancellation that DownloadAsync lets through.
            outcome = Outcome.Stopped;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a failure creating the folder or opening the part file,
            // is treated as worth another try.
            error = ex.Message;
            outcome = Outcome.Retry;
        }
        // The slot is released before the checks below, so the Pump calls at the end of this
        // method can start the next item.
        _tick.Stop();
        _running = null;
        _cancel = null;
        cancel.Dispose();
        // After Dispose the item and the index are left as they are.
        if (_disposed)
        {
            return;
        }
        if (!_items.Contains(item))                    // removed while it ran: nothing left to record
        {
            DeleteLeftovers();
            Pump();
            return;
        }
        // The final count comes from the reading loop, since the last timer tick may be up to 500
        // ms old.
        item.Received = Interlocked.Read(ref _receivedNow);
        item.Speed = null;
        switch (outcome)
        {
            case Outcome.Done:
                try
                {
                    // The finished bytes take over the final name only when the run ended at
                    // exactly Size; if the rename fails the item becomes failed with the
                    // exception's message.
                    File.Move(part, item.Path, overwrite: true);
                    item.State = Done;
                    item.DoneUtc = DateTime.UtcNow;
                    item.Received = item.Size;
                    Log.Info($"precache: {item.Title} done");
                }
                catch (Exception ex)
                {
                    item.State = Failed;
                    item.Error = ex.Message;
                }
                break;
            case Outcome.NeedsPass:                    // later in the series: wait for the next pass
                item.State = Waiting;
                break;
            case Outcome.Unreachable:
                // PublicFallback returns null when the link is already on the server's own host;
                // in that case this counts as an ordinary retry.
                if (PublicFallback(item.Url) is { } other)
                {
                    item.Url = other;                  // the LAN name failed, never the file: straight on
                    item.State = Queued;
                    Log.Info($"precache: {item.Title} - the LAN address didn't answer ({error}); on the public one now");
                    break;
                }
                goto case Outcome.Retry;
            case Outcome.Retry:
                if (++item.Tries <= 4)                 // a pause, then another go
                {
                    item.State = Queued;
                    item.Error = error;
                    Log.Info($"precache: {item.Title} stopped ({error}) - trying again");
                    Save();
                    Changed?.Invoke();
                    // The pause grows with the square of the try count: 10, 40, 90 and 160 seconds
                    // for tries one to four; a fifth failure falls through to Failed. The item holds
                    // the one running place through it, so a Pump meanwhile doesn't start it early.
                    _running = item;
                    await Task.Delay(TimeSpan.FromSeconds(10 * item.Tries * item.Tries));
                    // The pause is over; the item is queued again, and the Pump call below starts
                    // it.
                    _running = null;
                    break;
                }
                goto case Outcome.Failed;
            case Outcome.Failed:
                item.State = Failed;
                item.Error = error ?? "It stopped.";
                Log.Info($"precache: {item.Title} failed: {item.Error}");
                break;
            case Outcome.Stopped:
                // Only an item still marked downloading goes back to the queue; the next Pump
                // resumes from its .part file.
                if (item.State is Downloading)
                {
                    item.State = Queued;               // the part file keeps the bytes
                }
                break;
        }
        // Every outcome path ends here except a disposed service or a removed item: save,
        // announce, then start whatever is queued next.
        Save();
        Changed?.Invoke();
        PostState();
        Pump();
    }

    /// <summary>
    /// Runs on the thread pool and touches no shared state except _receivedNow; it returns the
    /// outcome with a message, and lets only the caller's own cancellation escape as an exception.
    /// </summary>
    private async Task<(Outcome, string?)> DownloadAsync(string url, string part, long size, CancellationToken cancel)
    {
        long got = 0;
        try
        {
            got = File.Exists(part) ? new FileInfo(part).Length : 0;
        }
        catch
        {
        }
        // A part file longer than the expected size can't be a prefix of it, so it is deleted and
        // the download starts from zero.
        if (got > size)
        {
            File.Delete(part);                         // longer than the file: start again
            got = 0;
        }
        // A complete part file needs no request; Pump then does the rename.
        if (got == size)
        {
            return (Outcome.Done, null);               // has been all along (a process died between write and move)
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, AsDownload(url));
        request.Headers.UserAgent.ParseAdd("AC-Server Hub");
        // Example: 1,000,000 bytes on disk asks for "bytes=1000000-", the rest of the file.
        if (got > 0)
        {
            request.Headers.Range = new RangeHeaderValue(got, null);
        }
        HttpResponseMessage response;
        try
        {
            // The 30-second limit lasts only until response headers arrive; a cancellation from
            // Remove or Dispose fails the when-filter below and reaches Pump as Stopped.
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            connect.CancelAfter(TimeSpan.FromSeconds(30));
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connect.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return (Outcome.Unreachable, "The server didn't answer.");
        }
        catch (HttpRequestException ex)
        {
            return (Outcome.Unreachable, ex.Message);
        }
        using (response)
        {
            switch (response.StatusCode)
            {
                // These statuses mean the link no longer works for this file; the item waits until
                // SetPass brings a fresh one.
                case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone:
                    return (Outcome.NeedsPass, null);  // ticket used, or not this one's - the page sends another
                // The server refused the range, so the part file is deleted and the next try asks
                // for the whole file.
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    File.Delete(part);                 // the file changed on the server; begin clean
                    return (Outcome.Retry, "The file changed on the server.");
                default:
                    // 5xx answers are retried; any other non-success status fails the item without
                    // a retry.
                    if ((int)response.StatusCode >= 500)
                    {
                        return (Outcome.Retry, $"The server answered {(int)response.StatusCode}.");
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        return (Outcome.Failed, $"The server answered {(int)response.StatusCode}.");
                    }
                    break;
            }
            // A 200 answer to a range request carries the whole file, so the count goes back to
            // zero and FileMode.Create truncates the old part file.
            if (got > 0 && response.StatusCode != HttpStatusCode.PartialContent)
            {
                got = 0;                               // they don't honour ranges; start the spool clean
            }
            // Published before reading so the timer shows a reset to zero right away.
            Interlocked.Exchange(ref _receivedNow, got);
            using var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            // Append continues a resumed file and Create starts one fresh; other processes may
            // read it while it is written.
            using var file = new FileStream(part, got > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
            var buffer = new byte[1 << 20];
            while (true)
            {
                int n;
                try
                {
                    using var read = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    // Each read gets its own 60 seconds; a read that produces nothing in that time
                    // counts as a stall and is retried, resuming from the bytes on disk.
                    read.CancelAfter(TimeSpan.FromSeconds(60));
                    n = await body.ReadAsync(buffer, read.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    return (Outcome.Retry, "The download stalled.");
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException)
                {
                    return (Outcome.Retry, ex.Message);
                }
                if (n == 0)
                {
                    // End of stream is a success only at exactly the expected size; a short body
                    // is retried and resumed from the part file.
                    return got == size ? (Outcome.Done, null) : (Outcome.Retry, "The connection closed early.");
                }
                await file.WriteAsync(buffer.AsMemory(0, n), cancel).ConfigureAwait(false);
                got += n;
                Interlocked.Exchange(ref _receivedNow, got);
                // The bytes past the expected size are already written; the item fails, and the
                // oversized part file is deleted on the next run.
                if (got > size)
                {
                    return (Outcome.Failed, "The file is bigger than the library says.");
                }
            }
        }
    }

    private void OnTick()
    {
        // Ticks that arrive after the download has ended do nothing.
        if (_running is not { } item)
        {
            return;
        }
        var now = DateTime.UtcNow;
        var bytes = Interlocked.Read(ref _receivedNow);
        item.Received = bytes;
        var seconds = (now - _speedAt).TotalSeconds;
        if (seconds >= 1)
        {
            // Speed is a moving average: with 10 MB/s before and 4 MB/s measured now it becomes 10
            // × 0.7 + 4 × 0.3 = 8.2 MB/s; the first sample is used as it is, and a count that went
            // backwards counts as zero.
            item.Speed = item.Speed is { } speed ? speed * 0.7 + Math.Max(0, bytes - _speedBytes) / seconds * 0.3 : Math.Max(0, bytes - _speedBytes) / seconds;
            _speedBytes = bytes;
            _speedAt = now;
        }
        Changed?.Invoke();
        PostState();
        PostTaskbar();
    }

    public void PostTaskbar()                          // the all-list figures: bytes across files still moving
    {
        // Only queued and downloading items count, together with active encode jobs; waiting,
        // failed and done items are left out of the totals.
        var active = _items.Where(i => i.State is Queued or Downloading).ToList();
        var encodes = _app.Encodes?.Jobs.Where(j => j.Active).ToList() ?? new List<EncodeDownloadService.Job>();
        _app.Browser.Send(new
        {
            type = "precache-progress",
            total = active.Count + encodes.Count,
            totalBytes = active.Sum(i => i.Size) + encodes.Sum(j => j.Total),
            receivedBytes = active.Sum(i => i.Received) + encodes.Sum(j => j.Received),
            paused = false,                            // these don't pause
        });
    }

    // Keep window over: finished files leave the disk, unfinished ones after at least 48 hours.
    private void Cleanup()
    {
        if (_disposed)
        {
            return;
        }
        var keep = _app.Settings.PrecacheKeepHours;
        var now = DateTime.UtcNow;
        var changed = false;
        foreach (var item in _items.ToList())
        {
            // A keep setting of 0 or below turns removal off. Done items go keep hours after
            // DoneUtc, and others keep hours after AddedUtc but never sooner than 48 hours; with
            // 12 hours, that is 12 hours after finishing or 48 hours after adding. The running
            // item is skipped.
            if (keep > 0 && !ReferenceEquals(item, _running)
                && (item.State == Done ? item.DoneUtc?.AddHours(keep) <= now : item.AddedUtc.AddHours(Math.Max(keep, 48)) <= now))
            {
                _items.Remove(item);
                DeleteFile(item.Path);
                DeleteFile(item.Path + ".part");
                Log.Info($"precache: {item.Title} removed ({keep} hours are up)");
                changed = true;
            }
        }
        // Deferred deletions are retried on every run, whether or not anything came due.
        DeleteLeftovers();
        if (!changed)
        {
            return;
        }
        Save();
        Changed?.Invoke();
        PostState();
    }

    // A file the player has open, or that can't be deleted yet, is deleted later.
    private void DeleteFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        // The path comparison ignores case, so a differently cased path still matches the file the
        // player has open.
        if (string.Equals(path, _playing, StringComparison.OrdinalIgnoreCase))
        {
            _deleteLater.Add(path);
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _deleteLater.Add(path);                    // whoever reads it lets go in a moment
        }
    }

    private void DeleteLeftovers()
    {
        foreach (var path in _deleteLater.ToList())
        {
            // The file still open in the player stays on the list until Playing is cleared.
            if (string.Equals(path, _playing, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                _deleteLater.Remove(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // still open somewhere - the next pass has another go
            }
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_indexPath))
            {
                return;
            }
            var saved = JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(_indexPath));
            if (saved is null)
            {
                return;
            }
            // Entries with a bad id, a size of zero or less, or a path that isn't absolute are
            // dropped.
            foreach (var item in saved.Where(i => IsFileId(i.FileId) && i.Size > 0 && System.IO.Path.IsPathFullyQualified(i.Path)))
            {
                if (item.State == Done && !File.Exists(item.Path))
                {
                    continue;                          // deleted by hand
                }
                try
                {
                    // Received is taken from the part file, so progress shows correctly before
                    // anything runs; if the length can't be read it stays zero.
                    item.Received = File.Exists(item.Path + ".part") ? new FileInfo(item.Path + ".part").Length : 0;
                }
                catch
                {
                }
                _items.Add(item);
            }
        }
        catch (Exception ex)
        {
            // A read or parse error leaves only the entries added before it; the next Save
            // overwrites the file with that list.
            Log.Error("reading precache.json", ex);
        }
    }

    private void Save()
    {
        try
        {
            // Writing to a temporary file and moving it over the index means a crash mid-write
            // leaves the previous index whole.
            var tmp = _indexPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _indexPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error("saving precache.json", ex);
        }
    }

    // Ours only: a link to this server's file route, made absolute against the server address.
    private string? ResolvePass(string? url)
    {
        // A relative link is resolved against the server address, so "/api/media/file/x" becomes
        // an absolute URL on that server; it is accepted only if IsServerLink agrees and the path
        // is under the file route.
        if (url is null || !Uri.TryCreate(_app.Settings.ServerUri, url, out var uri) || !_app.Settings.IsServerLink(uri)
            || !uri.AbsolutePath.StartsWith("/api/media/file/", StringComparison.Ordinal))
        {
            return null;
        }
        return uri.AbsoluteUri;
    }

    // Adds download=1 to the query, once.
    internal static string AsDownload(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return url;
        }
        // Example: "?t=1" becomes "?t=1&download=1", and an empty query, which splits into one
        // empty string, becomes "?download=1"; an existing "download=1" is left alone.
        var query = uri.Query.TrimStart('?').Split('&');
        if (query.Contains("download=1"))
        {
            return url;
        }
        var built = new UriBuilder(uri);
        built.Query = query is [ "" ] ? "download=1" : built.Query.TrimStart('?') + "&download=1";
        return built.Uri.AbsoluteUri;
    }

    // When the LAN name doesn't answer, the same file on the public address.
    private string? PublicFallback(string url)
    {
        // A link already on the configured server host has no other address to try; anything else
        // is rewritten through Settings.PublicLink.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host == _app.Settings.ServerUri.Host)
        {
            return null;
        }
        return _app.Settings.PublicLink(uri).AbsoluteUri;
    }

    /// <summary>
    /// One to 40 characters of lowercase ASCII letters and digits, so the id goes into the file
    /// name and the "[id]" brackets unchanged.
    /// </summary>
    private static bool IsFileId(string? id) => id is { Length: > 0 and <= 40 } && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9'));

    private static string? Clean(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        // Control characters are removed before trimming; a result that ends up empty becomes
        // null, and a longer one is cut to max characters.
        s = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length <= max ? s.Length == 0 ? null : s : s[..max];
    }

    private static string SafeFileName(string name)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        // Characters the file system refuses become '_', and '·' becomes '-'; trailing dots are
        // trimmed, so "A: B." becomes "A_ B".
        var safe = new string(name.Select(c => bad.Contains(c) || c == '·' ? c == '·' ? '-' : '_' : c).ToArray()).Trim().TrimEnd('.');
        // An empty result falls back to "Video"; longer names are cut to 120 characters and any
        // space left at the end is trimmed.
        return safe.Length == 0 ? "Video" : safe.Length > 120 ? safe[..120].TrimEnd() : safe;
    }

    private static long? FreeBytesAt(string path)
    {
        try { return new DriveInfo(System.IO.Path.GetPathRoot(path)!).AvailableFreeSpace; } catch { return null; }
    }

    /// <summary>
    /// Example: 5,368,709,120 bytes gives "5.0 GB", and 500,000 bytes gives "1 MB" because the MB
    /// figure never goes below one.
    /// </summary>
    public static string Gb(long bytes) => bytes < (1L << 30) ? $"{Math.Max(1L, bytes >> 20)} MB" : $"{bytes / (double)(1L << 30):0.0} GB";

    /// <summary>
    /// A missing property or one of the wrong JSON kind gives null rather than an exception; Num
    /// also gives null for numbers that don't fit a long.
    /// </summary>
    private static string? Str(JsonElement m, string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static long? Num(JsonElement m, string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : null;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Cancelling ends the running download; its Pump returns after the await because _disposed
        // is already set.
        _cancel?.Cancel();
        _tick.Dispose();
        _cleanup.Dispose();
    }
}
