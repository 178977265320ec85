using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace HubDesktop.Replay;

// The library of saved replay clips.
//
// Clips pile up in one folder under file names that say little about what is in them. So the hub keeps its own
// list of them: named, dated, with a picture of each one taken from the clip itself, and a length.
//
// The folder is the library. There is no second copy of a video and no database of where they live, because
// the instant there is, the two disagree: a clip moved or deleted in Explorer would still show here, and a clip
// Explorer renamed would show everywhere but here. So it is watched, and the list is simply what is there.
// What the window keeps beside the clips is only the picture out of each clip and an index of what is known
// about it, in the hub's own data folder.
//
// The picture is cut a second in rather than at zero, and an HDR clip's picture is tone-mapped. The cost of that
// is a slow first open of the window (one seek and one decoded frame per clip) and it happens once per clip, off
// the window's thread, and the window is told only when there is something to say.
//
// Deleting sends to the Recycle Bin and never permanently: a clip of a crash is the one file nobody should be
// able to lose by misreading a dialog.
internal sealed class ClipsWindow : PageWindow
{
    private static readonly string[] VideoExtensions = new[] { ".mp4", ".mkv", ".mov", ".webm", ".m4v" };

    // A clip is not read until it has stopped changing for this long: a picture cut out of a file while it is
    // still being written is a frame of a half-written file.
    private static readonly TimeSpan Settling = TimeSpan.FromSeconds(3);

    private static readonly Regex DurationRx = new(@"Duration: (\d+):(\d\d):(\d\d(?:\.\d+)?)", RegexOptions.Compiled);
    private static readonly Regex VideoRx = new(@"Stream #\d+:\d+.*?: Video: (\w+)(.*)", RegexOptions.Compiled);
    private static readonly Regex SizeRx = new(@", (\d{2,5})x(\d{2,5})", RegexOptions.Compiled);

    private readonly string _folder;
    private readonly string _thumbs;                 // where the pictures live
    private readonly string _indexPath;              // each clip's picture and length, keyed by the file

    // The index keeps each clip between runs under a key, never the path: moving the folder keeps the pictures.
    // The key is the file's size and modification time, which change when the file is rewritten rather than on
    // every scan, so a renamed clip keeps its picture.
    private static string KeyOf(long size, DateTime modifiedUtc) =>
        Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                Encoding.UTF8.GetBytes($"{size}|{modifiedUtc.Ticks}"))).Substring(0, 20).ToLowerInvariant();
    private readonly Dictionary<string, ClipInfo> _index;

    private readonly System.Windows.Forms.Timer _refresh = new System.Windows.Forms.Timer { Interval = 600 };    // a folder rarely changes once, it changes twice or twenty times a second
    private System.IO.FileSystemWatcher? _watcher;
    private readonly CancellationTokenSource _closing = new();

    private List<Clip> _clips = new();
    private string? _select;                         // the clip to scroll to and settle on, by file name: not its path, so a watcher's rename can keep it
    private string? _message;
    private bool _thumbing;
    private bool _ready;
    private sealed record ClipInfo(double? Duration, int Width = 0, int Height = 0, string? Codec = null,
        bool Hdr = false, bool Thumb = false);
    private sealed record Clip(string Name, string Path, long Size, DateTime Modified, string Key);

    public ClipsWindow(HubApp app) : base(app, "clips")
    {
        _folder = app.Replay.ClipsFolder;
        _thumbs = Path.Combine(app.Options.DataDir, "clip-thumbs");
        _indexPath = Path.Combine(_thumbs, "clips.json");
        _index = LoadIndex();
        _refresh.Tick += (_, _) => { _refresh.Stop(); Rescan(); };
    }

    // `select` is a clip to show and scroll to when the window is already open.
    public void Open(string? select = null)
    {
        // Only the file name is kept, so a full path passed in still matches the names in the
        // list.
        _select = select == null ? null : Path.GetFileName(select);
        // A folder that does not exist yet is the normal state of a machine that has never made a clip, not a fault.
        Directory.CreateDirectory(_folder);
        Directory.CreateDirectory(_thumbs);
        Open("clips.html", "Clips - AC-Server Hub", 1040, 700, resizable: true, minWidth: 640, minHeight: 440,
            media: new { folder = _folder, thumbs = _thumbs });
    }

    public void Show(string? select = null)
    {
        _select = select == null ? null : Path.GetFileName(select);
        Focus();
        Rescan();
    }

    protected override void OnClosing()
    {
        // The token is cancelled first, so a queued timer tick or a delayed rescan that arrives
        // after this returns without touching the disposed timer.
        _closing.Cancel();
        _refresh.Dispose();
        _watcher?.Dispose();
        _watcher = null;
    }

    protected override void OnMessage(JsonElement msg)
    {
        var type = msg.TryGetProperty("type", out var t) ? t.GetString() : null;
        var name = msg.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        // A message is cleared before every command, so a result is shown once, in the next state
        // sent, and then dropped.
        _message = null;
        switch (type)
        {
            case "ready": _ready = true; Watch(); Rescan(); break;
            case "open-folder":
            {
                Directory.CreateDirectory(_folder);
                var psi = new ProcessStartInfo(_folder) { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
                break;
            }
            case "reveal" when PathOf(name) is { } p:
            {
                var psi = new ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"") { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
                break;
            }
            case "send" when PathOf(name) is { } p: App.SendFiles.Add(new[] { p }); break;
            case "rename":
            {
                var title = msg.TryGetProperty("title", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                if (PathOf(name) is { } p) _message = Rename(p, title ?? "");
                PostState();
                break;
            }
            case "delete":
            {
                if (PathOf(name) is { } p) _message = Recycle(p);
                // The list is rescanned whether or not the recycle worked, so a clip that had
                // already disappeared also drops out of the list.
                Rescan();
                break;
            }
            // Remembered so that the next state sent to the window keeps the clip being looked at selected.
            case "selected": _select = name; break;
        }
    }

    // A name is a FILE NAME from this window, and nowhere else: one found here is always in the clips folder.
    // Anything else, a backslash or a rooted path among it, is rejected, because the window never sends it and
    // because one that did is up to no good.
    private string? PathOf(string? name)
    {
        // A name that Path.GetFileName changes carries a directory part, and it is refused before
        // it is ever combined with the folder.
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) return null;
        var path = Path.Combine(_folder, name);
        return File.Exists(path) ? path : null;
    }

    private string? Rename(string path, string title)
    {
        // Trailing dots are removed because Windows drops them from file names, and a name made
        // only of dots trims to empty.
        title = title.Trim().TrimEnd('.');
        if (title.Length == 0) return "A clip needs a name.";
        if (title.Length > 120) return "That name's too long.";
        if (title.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "A name can't have any of these: \\ / : * ? \" < > |";
        var to = Path.Combine(_folder, title + Path.GetExtension(path));
        // The same name exactly means there is nothing to do. A change only of capitals still goes
        // to File.Move.
        if (string.Equals(to, path, StringComparison.Ordinal)) return null;

        // Windows compares file names without case, and so may its filesystem, so the same name in different
        // capitals is not a collision; only a different file is.
        if (!string.Equals(to, path, StringComparison.OrdinalIgnoreCase) && File.Exists(to))
            return "There's already a clip called that.";
        try
        {
            File.Move(path, to);
            // The selection is kept by name, and the one it has may have just stopped existing.
            if (string.Equals(_select, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))
                _select = Path.GetFileName(to);
            Log.Info("clips: renamed one");
            Rescan();
            return null;
        }
        catch (Exception e)
        {
            Log.Error("renaming a clip", e);
            return "It couldn't be renamed: " + e.Message;
        }
    }

    private static string? Recycle(string path)
    {
        try
        {
            // OnlyErrorDialogs so that choosing not to, at the dialog the shell draws when the recycle bin is
            // configured or full, is a no-op and not an exception to report.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            Log.Info("clips: moved one to the Recycle Bin");
            return null;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception e)
        {
            Log.Error("moving a clip to the Recycle Bin", e);
            return "It couldn't be moved to the Recycle Bin: " + e.Message;
        }
    }

    // The folder is both watched and rescanned, because folders will not be trusted alone: a write coalesced by
    // the buffer is reported once and missed, and a clip appearing behind the window while it is hidden has
    // nobody watching. The rescan on show is the actual guarantee; the watcher only makes it timely.
    private void Watch()
    {
        if (_watcher != null) return;
        try
        {
            _watcher = new FileSystemWatcher(_folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // The watcher raises its events on a pool thread; every one is handed to the window's
            // thread, where the timer and the clip list live.
            FileSystemEventHandler ev = (_, _) => App.RunOnUi(QueueRescan);
            _watcher.Created += ev; _watcher.Deleted += ev; _watcher.Changed += ev;
            _watcher.Renamed += (_, _) => App.RunOnUi(QueueRescan);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) { Log.Error("watching the clips folder", e); }
    }

    private void QueueRescan()
    {
        if (_closing.IsCancellationRequested) return;
        // Stopping and restarting the timer pushes the scan back 600 ms after the latest event, so
        // a burst of events yields one scan.
        _refresh.Stop();
        _refresh.Start();
    }

    private void Rescan()
    {
        if (_closing.IsCancellationRequested) return;
        var found = new List<Clip>();
        try
        {
            foreach (var f in new DirectoryInfo(_folder).EnumerateFiles())
            {
                // Only video is shown: anything else that sits in the folder is not a clip.
                if (!VideoExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)) continue;
                found.Add(new Clip(f.Name, f.FullName, f.Length, f.LastWriteTimeUtc, KeyOf(f.Length, f.LastWriteTimeUtc)));
            }
        }
        catch (DirectoryNotFoundException) { /* the folder was deleted under us; empty is the right answer */ }
        catch (Exception e) { Log.Error("listing the clips", e); }
        // A listing that failed partway still shows what was found before the failure.
        _clips = found.OrderByDescending(c => c.Modified).ToList();
        PostState();
        _ = MakeThumbnailsAsync();

        // A clip settles 3 seconds after its last write, but nothing may happen in the folder after that to cause
        // another scan, and the newest clip would wait for its picture forever. So a scan that found an unsettled
        // clip asks for another once it has had a chance to settle.
        if (_clips.Any(c => DateTime.UtcNow - c.Modified < Settling))
            _ = Task.Delay(Settling + TimeSpan.FromMilliseconds(200)).ContinueWith(_ => App.RunOnUi(QueueRescan), TaskScheduler.Default);
    }

    private void PostState()
    {
        // Nothing is sent until the page has said it is ready; its "ready" message triggers a full
        // scan that sends the state then.
        if (!_ready) return;
        var hasFfmpeg = Streaming.FfmpegTool.Find(App.Options.DataDir) != null;
        Post(new
        {
            type = "state",
            folder = _folder,
            hasFfmpeg,
            selected = _select,
            message = _message,
            clips = _clips.Select(c =>
            {
                _index.TryGetValue(c.Key, out var info);
                return new
                {
                    name = c.Name, title = Path.GetFileNameWithoutExtension(c.Name),
                    size = c.Size, modified = new DateTimeOffset(c.Modified).ToUnixTimeMilliseconds(),
                    duration = info?.Duration, width = info?.Width ?? 0, height = info?.Height ?? 0,
                    codec = info?.Codec, hdr = info?.Hdr ?? false,
                    // Only offered when the picture is a file.
                    thumb = info?.Thumb == true ? c.Key + ".jpg" : null,
                    // A recent clip with nothing known about it yet is still being worked on.
                    making = info == null && DateTime.UtcNow - c.Modified < TimeSpan.FromMinutes(10),
                };
            }),
        });
    }

    // Works through the clips with nothing known about them yet, off the window's thread, and tells the window as
    // it goes. One at a time, the newest first: a backlog of old clips must not be read all at once when what is
    // wanted right now is the one just saved.
    private async Task MakeThumbnailsAsync()
    {
        // This flag and everything it guards run on the window's thread, since each await resumes
        // there, so two scans in quick succession start one worker and the second returns at once;
        // the running loop picks up the new list because it rereads _clips each pass.
        if (_thumbing) return;
        _thumbing = true;
        try
        {
            var ffmpeg = Streaming.FfmpegTool.Find(App.Options.DataDir);
            if (ffmpeg == null) return;
            var lastPost = DateTime.UtcNow;
            while (!_closing.IsCancellationRequested)
            {
                // The list is ordered newest first, so the first clip with no entry is the newest
                // one unread. A clip still inside the settling time is passed over here and is
                // picked up by the scan that Rescan schedules after it settles.
                var clip = _clips.FirstOrDefault(c =>
                        !_index.ContainsKey(c.Key) && DateTime.UtcNow - c.Modified >= Settling && File.Exists(c.Path));
                if (clip == null) break;
                var info = await Task.Run(() => Describe(ffmpeg, clip), _closing.Token);
                // Remembered whether or not there is anything to remember, because a clip with no length worth
                // showing must not be asked about again every time the window is opened.
                _index[clip.Key] = info ?? new ClipInfo(null);
                // Rate-limited rather than per clip, because a backlog being worked through would otherwise be a
                // storm of refreshes.
                if (DateTime.UtcNow - lastPost > TimeSpan.FromMilliseconds(400)) { PostState(); lastPost = DateTime.UtcNow; }
            }
            // The index is saved only after the whole backlog is worked through, and pruning it
            // against the current list happens there too, so a window closed partway through a
            // backlog leaves those clips to be read again next time.
            SaveIndex();
            PostState();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Error("making clip pictures", e); }
        finally { _thumbing = false; }
    }

    private ClipInfo? Describe(string ffmpeg, Clip clip)
    {
        // ffmpeg with nothing but an input prints the file's streams and their lengths and then errors out, which
        // is the cheapest way there is to get this information out of it.
        var info = RunFfmpeg(ffmpeg, new[] { "-hide_banner", "-i", clip.Path }, TimeSpan.FromSeconds(15));
        double? duration = null;
        var length = DurationRx.Match(info);
        if (length.Success)
            duration = int.Parse(length.Groups[1].Value) * 3600 + int.Parse(length.Groups[2].Value) * 60
                       + double.Parse(length.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

        var video = VideoRx.Match(info);
        if (!video.Success) return null;        // Audio only, or nothing at all: there is no picture to be had
        var stream = video.Groups[2].Value;
        // Codec names not listed here are shown in capitals as ffmpeg prints them, so "mpeg4"
        // becomes "MPEG4".
        var codec = video.Groups[1].Value switch { "hevc" => "H.265", "h264" => "H.264", "av1" => "AV1", "vp9" => "VP9", var c => c.ToUpperInvariant() };
        // Whether a clip is HDR comes out of the file's own stream line rather than out of this machine's settings,
        // because a clip made elsewhere is still what it is.
        var hdr = stream.Contains("smpte2084", StringComparison.Ordinal) || stream.Contains("arib-std-b67", StringComparison.Ordinal);
        var size = SizeRx.Match(stream);
        var width = size.Success ? int.Parse(size.Groups[1].Value) : 0;
        var height = size.Success ? int.Parse(size.Groups[2].Value) : 0;

        // A second in, not at zero, because the first frame of a replay is a worse picture than what follows.
        // A clip of two seconds or less, or of no known length, is taken from its start.
        var seek = duration is > 2 ? "1" : "0";
        var scale = hdr
            ? "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p,scale=480:-2"
            : "scale=480:-2:flags=bicubic";
        var pic = Path.Combine(_thumbs, clip.Key + ".jpg");
        // The picture is written to a separate file and moved into place only if it is non-empty,
        // so a killed or failed ffmpeg run never replaces an existing picture with a broken one.
        var taking = pic + ".tmp.jpg";
        RunFfmpeg(ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-ss", seek, "-i", clip.Path,
            "-frames:v", "1", "-vf", scale, "-q:v", "4", "-y", taking }, TimeSpan.FromSeconds(30));
        var thumbed = false;
        try
        {
            // The Move overwrites, so a clip whose picture is cut again takes the new one.
            if (File.Exists(taking) && new FileInfo(taking).Length > 0) { File.Move(taking, pic, overwrite: true); thumbed = true; }
        }
        catch (Exception e) { Log.Error("keeping a clip's picture", e); }      // The picture is not worth a clip's place in the list
        finally { try { File.Delete(taking); } catch { } }
        return new ClipInfo(duration, width, height, codec, hdr, thumbed);
    }

    // Output is drained while waiting for it to exit rather than after, because a full pipe would stall ffmpeg.
    private static string RunFfmpeg(string ffmpeg, IEnumerable<string> args, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi); if (p == null) return "";
        // Only standard error is redirected, because both the stream listing and the errors come
        // out there.
        var err = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit((int)timeout.TotalMilliseconds))
        {
            // After a timeout the process is killed; the read is then given two seconds to finish,
            // and if it does not, an empty string stands in for the output, which Describe reads
            // as having no video stream.
            try { p.Kill(entireProcessTree: true); } catch { }
        }
        return err.Wait(2000) ? err.Result : "";
    }

    private Dictionary<string, ClipInfo> LoadIndex()
    {
        try
        {
            if (File.Exists(_indexPath))
                return JsonSerializer.Deserialize<Dictionary<string, ClipInfo>>(File.ReadAllText(_indexPath)) ?? new();
        }
        catch (Exception e) { Log.Error("reading the clips' pictures list", e); }
        return new();
    }

    private void SaveIndex()
    {
        try
        {
            // Kept to the clips that are there, and only those: a clip deleted in Explorer must not leave its
            // picture (and its entry) behind forever.
            var keep = _clips.Select(c => c.Key).ToHashSet();
            foreach (var dead in _index.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _index.Remove(dead);
                try { File.Delete(Path.Combine(_thumbs, dead + ".jpg")); } catch { }
            }
            Directory.CreateDirectory(_thumbs);
            var tmp = _indexPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_index));
            File.Move(tmp, _indexPath, overwrite: true);
        }
        catch (Exception e) { Log.Error("saving the clips' pictures list", e); }
    }
}
