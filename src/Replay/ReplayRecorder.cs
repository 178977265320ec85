using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HubDesktop.Streaming;
namespace HubDesktop.Replay;

/// <summary>Keeps the last couple of minutes of the screen + audio going in ffmpeg segments, so the last minute can be cut out instantly.</summary>
internal sealed class ReplayRecorder : IDisposable
{
    public const double SegmentSeconds = 2;

    public string Description { get; }
    public DateTime StartedUtc { get; private set; }
    public bool HasExited => _ffmpeg == null || _ffmpeg.HasExited;
    /// <summary>Why the recording stopped, or null while it's still going.</summary>
    public string? Error { get; private set; }
    /// <summary>The stream is HEVC (the driver's encoder), so the saved clip is tagged hvc1 to play in browsers.</summary>
    public bool IsHevc { get; private set; }

    public event Action<ReplayRecorder>? Exited;

    private readonly string _folder;
    private readonly int _keep;
    private Process? _ffmpeg;
    private AudioCapturePipe? _audio;
    private DirectReplaySource? _direct;
    private Task? _feed;
    private volatile string? _feedError;
    private readonly CancellationTokenSource _feedCts = new();
    private System.Threading.Timer? _poll;
    private string? _listText;

    private readonly List<Segment> _segments = new();
    private readonly List<(DateTime from, DateTime? to)> _away = new();
    private readonly object _lock = new();
    private bool _disposed;

    public ReplayRecorder(string folder, int keepSegments, string description)
    {
        _folder = folder;
        _keep = keepSegments;
        Description = description;
    }

    /// <summary>The capture monitor the source owns, or null when ffmpeg is recording it. For naming clips.</summary>
    public int? DirectMonitor => _direct?.MonitorIndex;

    public async Task<bool> StartAsync(string ffmpegPath, string videoInput, DirectReplaySource? direct,
        IReadOnlyList<string> encoderArgs, bool hubAudio, CancellationToken ct)
    {
        Directory.CreateDirectory(_folder);
        _direct = direct;
        // Driver input is always HEVC. Otherwise an encoder argument starting with "hevc" or equal
        // to "libx265" marks it, and SaveClipAsync then tags the MP4 hvc1.
        IsHevc = direct != null
                 || encoderArgs.Any(a => a.StartsWith("hevc", StringComparison.Ordinal) || a == "libx265");
        // With hub audio off, the pipe is created even when no device is present, so ffmpeg still
        // has its 1:a input to map.
        _audio = await AudioCapturePipe.CreateAsync(deviceId: "", excludeHub: !hubAudio);
        var fmt = _audio.Format;

        var args = new List<string>
        {
            "-hide_banner", "-nostats", "-loglevel", "error",
        };
        if (direct != null)
        {
            // Already-encoded HEVC from the driver, in, with the hub's own audio: copy, timestamp by arrival so the
            // playback clock runs like the screen.
            args.AddRange(new[] { "-f", "hevc", "-use_wallclock_as_timestamps", "1",
                "-probesize", "1M", "-analyzeduration", "500000", "-thread_queue_size", "1024", "-i", "pipe:0" });
        }
        else
        {
            args.AddRange(new[] { "-f", "lavfi", "-i", videoInput });
        }
        args.AddRange(new[] { "-thread_queue_size", "1024",
            "-f", fmt.IsFloat ? "f32le" : "s16le",
            "-ar", fmt.SampleRate.ToString(CultureInfo.InvariantCulture),
            "-ac", fmt.Channels.ToString(CultureInfo.InvariantCulture),
            "-i", _audio.PipePath });
        // Input 0 is always the video and input 1 the audio pipe, whichever video source is used.
        args.AddRange(new[] { "-map", "0:v", "-map", "1:a" });
        args.AddRange(direct != null ? new[] { "-c:v", "copy" } : encoderArgs);
        args.AddRange(new[]
        {
            "-af", "aresample=async=1", "-c:a", "aac", "-b:a", "160k", "-ar", "48000", "-ac", "2",
            "-f", "segment",
            "-segment_time", SegmentSeconds.ToString(CultureInfo.InvariantCulture),
            "-segment_format", "mpegts",
            "-segment_wrap", _keep.ToString(CultureInfo.InvariantCulture),
            "-segment_list", Path.Combine(_folder, "segments.csv"),
            "-segment_list_type", "csv",
            "-segment_list_size", _keep.ToString(CultureInfo.InvariantCulture),
            "-reset_timestamps", "0",
            Path.Combine(_folder, "seg%03d.ts")
        });

        // Our own argv so a path or name with a quote in it can never get quoted into the command wrongly.
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        var errors = new StringBuilder();
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null && e.Data.Length > 0)
                lock (errors) { if (errors.Length < 4000) errors.AppendLine(e.Data); }
        };
        process.Start();
        process.BeginErrorReadLine();
        _ffmpeg = process;
        StartedUtc = DateTime.UtcNow;

        try
        {
            await _audio.StartAsync(ct);
        }
        catch (Exception e)
        {
            Error = FirstLine(errors) ?? e.Message;
            Kill();
            return false;
        }

        if (direct != null)
        {
            var input = process.StandardInput.BaseStream;
            // LongRunning puts the blocking Run loop on its own thread. Closing stdin afterwards
            // gives ffmpeg end of input.
            _feed = Task.Factory.StartNew(() =>
            {
                try { direct.Run(input, _feedCts.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failure after Dispose is expected teardown and is not reported as the
                    // error.
                    if (!_disposed) _feedError = ex.Message;
                }
                finally { try { input.Close(); } catch {} }
            }, TaskCreationOptions.LongRunning);
        }

        // ffmpeg opens the pipe ahead of time, so the first segment exists ~2 s later; if it never does, the capture
        // device wasn't there (a VM with no display asked for, etc.) and the error is on ffmpeg's stderr.
        var first = Path.Combine(_folder, "seg000.ts");
        // Waits at most 40 × 250 ms = 10 s for the first segment to hold data, stopping early if
        // ffmpeg exits.
        for (var i = 0; i < 40 && !process.HasExited; i++)
        {
            if (File.Exists(first) && new FileInfo(first).Length > 0) break;
            await Task.Delay(250, ct);
        }
        // Extra wait so a startup failure that shows up just after the first segment is still
        // caught here.
        await Task.Delay(500, ct);
        if (process.HasExited || !File.Exists(first))
        {
            Error = _feedError ?? FirstLine(errors) ?? $"ffmpeg stopped (code {(process.HasExited ? process.ExitCode : 0)})";
            Kill();
            return false;
        }

        int exitedOnce = 0;
        void RaiseExited()
        {
            // Runs at most once, whether it comes from the Exited event or the check just below.
            // Nothing is raised after Dispose.
            if (_disposed || Interlocked.Exchange(ref exitedOnce, 1) == 1) return;
            Error = _feedError ?? FirstLine(errors) ?? $"ffmpeg stopped (code {SafeExitCode(process)})";
            Exited?.Invoke(this);
        }
        process.Exited += (_, _) => RaiseExited();
        // The process may already have exited before the handler was attached, so it is checked
        // directly.
        if (process.HasExited) RaiseExited();

        _poll = new System.Threading.Timer(_ => Poll(), null, 250, 250);
        return true;
    }

    private static string? FirstLine(StringBuilder errors)
    {
        lock (errors)
        {
            var text = errors.ToString().Trim();
            return text.Length == 0 ? null : text.Split('\n')[0].Trim();
        }
    }

    private static int SafeExitCode(Process p)
    {
        try { return p.ExitCode; } catch { return -1; }
    }

    /// <summary>Minutes away (or the desktop asleep) don't belong in a clip of you playing.</summary>
    public void MarkAway(DateTime fromUtc)
    {
        // A new span is opened only when none is open, so repeated MarkAway calls keep the
        // earliest start.
        lock (_lock) { if (_away.Count == 0 || _away.Last().to != null) _away.Add((fromUtc, null)); }
    }

    public void MarkBack(DateTime atUtc)
    {
        lock (_lock)
        {
            // MarkBack without an open span does nothing.
            if (_away.Count > 0 && _away.Last().to == null)
                _away[^1] = (_away[^1].from, atUtc);
        }
    }

    /// <summary>True while the desktop's away or asleep: nothing is being recorded right now.</summary>
    public bool IsAway { get { lock (_lock) return _away.Count > 0 && _away[^1].to == null; } }

    private bool OverlapsAwayUnlocked(DateTime start, DateTime end)
    {
        var margin = TimeSpan.FromSeconds(0.5);
        // An away span that is still open (to == null) extends to DateTime.MaxValue. Half a second
        // of margin on each side also taints segments that only graze the span's edges.
        return _away.Any(a => a.from - margin < end && (a.to + margin ?? DateTime.MaxValue) > start);
    }

    private void Poll()
    {
        try
        {
            var list = Path.Combine(_folder, "segments.csv");
            if (!File.Exists(list)) return;
            string text;
            using (var fs = new FileStream(list, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs)) text = sr.ReadToEnd();
            // Poll runs every 250 ms, and it only parses again when the list file has changed.
            if (text == _listText) return;
            _listText = text;
            var now = DateTime.UtcNow;
            var removedLater = new List<string>();
            lock (_lock)
            {
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var parts = line.Split(','); // csv: file,start,end (segment_list_type csv, no header)
                    if (parts.Length < 3
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var start)
                        || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var end))
                        continue;
                    var file = parts[0];
                    // The csv keeps relisting the same segments, so a stream start within 1 ms of
                    // a known one means the entry has already been taken in.
                    if (_segments.Any(s => Math.Abs(s.StreamStart - start) < 0.001)) continue;
                    // The wrapped segment names get reused: drop what this name used to point at.
                    _segments.RemoveAll(s => s.File == file);
                    // EndUtc is the time the entry was first seen, and StartUtc comes from it.
                    // With Duration 2.0 and first seen at 12:00:04, the segment covers 12:00:02 to
                    // 12:00:04. Duration is at least 0.1 so a zero-length entry still covers some
                    // time.
                    var segment = new Segment { File = file, StreamStart = start, Duration = Math.Max(0.1, end - start), EndUtc = now };
                    try { segment.Length = new FileInfo(Path.Combine(_folder, file)).Length; }
                    catch { segment.Length = -1; }
                    segment.Tainted = OverlapsAwayUnlocked(segment.StartUtc, segment.EndUtc);
                    _segments.Add(segment);
                    if (segment.Tainted) removedLater.Add(file);
                }
                while (_segments.Count > _keep * 2) _segments.RemoveAt(0);
                // Away spans that ended long ago can't touch anything any more: forget them.
                var oldest = _segments.Count > 0 ? _segments.Min(s => s.StartUtc) : now;
                // The 5 s slack keeps a span that ended just before the oldest segment, so nothing
                // still in the list can lose its taint.
                _away.RemoveAll(a => a.to != null && a.to.Value < oldest - TimeSpan.FromSeconds(5));
            }
            // Segments recorded while away never go into a clip: delete them.
            foreach (var f in removedLater)
                try { File.Delete(Path.Combine(_folder, f)); } catch {}
        }
        catch (Exception e)
        {
            Log.Error("instant replay segments", e);
        }
    }

    private sealed class Segment
    {
        public required string File;
        public required double StreamStart;
        public required double Duration;
        public long Length;
        /// <summary>
        /// First-seen time can be up to one poll interval late.
        /// </summary>
        public required DateTime EndUtc; // approximate (when we first saw it in the list); fine for whole segments
        public DateTime StartUtc => EndUtc - TimeSpan.FromSeconds(Duration);
        public bool Tainted; // desktop was away or asleep while this was recorded
    }

    /// <summary>Cuts the last <paramref name="seconds"/> out to a file. Returns the real length made, or null.</summary>
    public async Task<(string path, double seconds)?> SaveClipAsync(string ffmpegPath, int seconds, string outputPath)
    {
        var now = DateTime.UtcNow;
        // Give the segment being written up to 4 s to show up in the list, unless nothing is being recorded right now.
        if (!IsAway)
        {
            for (var i = 0; i < 16; i++)
            {
                Poll();
                bool fresh;
                // The last segment counts as fresh only if it was first listed at or after the
                // clip request, so the clip reaches up to the moment the user asked for it.
                lock (_lock) fresh = _segments.Count > 0 && _segments[^1].EndUtc >= now;
                if (fresh) break;
                await Task.Delay(250);
            }
        }

        List<Segment> chosen = new();
        lock (_lock)
        {
            var total = 0.0;
            // Works from newest to oldest until at least `seconds` are gathered. The total can go
            // over by up to one segment, for example 61 s requested gives 62 s with 2 s segments.
            for (var i = _segments.Count - 1; i >= 0 && total < seconds; i--)
            {
                var s = _segments[i];
                // Tainted segments at the newest end are skipped. Once the clip has started, a
                // tainted one ends it, so away time is never spanned.
                if (s.Tainted) { if (chosen.Count > 0) break; continue; } // recorded while away
                // Neighbouring segments sit about SegmentSeconds apart in wall time; a gap over
                // 1.5 s between one segment's end and the next one's start ends the clip, so time
                // around a pause is never stitched together.
                if (chosen.Count > 0 && Math.Abs((chosen[0].StartUtc - s.EndUtc).TotalSeconds) > 1.5) break; // a gap (pause?) is a cut
                long length;
                try { length = new FileInfo(Path.Combine(_folder, s.File)).Length; } catch { length = -2; }
                // The size must still match what Poll recorded and be positive; a file that has
                // grown or shrunk since then is probably still being written or was just
                // rewrapped, so the walk stops there.
                if (length != s.Length || length <= 0) break; // not closed/rotated yet: stop rather than read a live file
                chosen.Insert(0, s);
                total += s.Duration;
            }
        }
        if (chosen.Count == 0) return null;

        // Join the segments in stream order; one that changed size since it was listed starts the join over.
        var cat = Path.Combine(_folder, "clip.ts");
        double made = 0;
        using (var joined = new FileStream(cat, FileMode.Create, FileAccess.Write))
        {
            foreach (var s in chosen)
            {
                try
                {
                    using var fs = new FileStream(Path.Combine(_folder, s.File),
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // If any file changed size while being joined, everything already written is
                    // dropped and the join goes on from that segment. Only a contiguous tail ends
                    // up in the clip.
                    if (fs.Length != s.Length) { joined.SetLength(0); made = 0; continue; }
                    await fs.CopyToAsync(joined);
                    made += s.Duration;
                }
                catch (IOException) { joined.SetLength(0); made = 0; } // being closed underneath us, restart the join
            }
        }
        // Null when every segment was rejected during the join.
        if (made <= 0) return null;

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
        };
        // Both tracks are copied as they are; only the audio needs aac_adtstoasc to become MP4 AAC on the way.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-i", cat, "-map", "0",
                                  "-c", "copy", "-bsf:a", "aac_adtstoasc", "-avoid_negative_ts", "make_zero",
                                  "-movflags", "+faststart", })
            psi.ArgumentList.Add(a);
        // Without the hvc1 tag, browsers won't play HEVC MP4.
        if (IsHevc) { psi.ArgumentList.Add("-tag:v"); psi.ArgumentList.Add("hvc1"); }
        psi.ArgumentList.Add(outputPath);
        using var p = Process.Start(psi)!;
        var stderr = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // The joined temp file is removed whether or not the remux succeeded.
        try { File.Delete(cat); } catch {}
        if (p.ExitCode != 0 || !File.Exists(outputPath))
            throw new IOException("Making the clip failed: " + stderr.Trim().Split('\n')[0]);
        return (outputPath, made);
    }

    private void Kill()
    {
        _feedCts.Cancel();
        try { if (_ffmpeg is { HasExited: false }) _ffmpeg.Kill(entireProcessTree: true); } catch {}
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _poll?.Dispose();
        Kill();
        // The feed is stopped and the direct source disposed before waiting on ffmpeg, so ffmpeg's
        // stdin is released first.
        try { _feed?.Wait(3000); } catch {}
        _direct?.Dispose();
        try { _ffmpeg?.WaitForExit(3000); } catch {}
        try { _audio?.StopAsync().Wait(2000); } catch {}
        _audio?.Dispose();
        _ffmpeg?.Dispose();
        // Segment files exist only for the life of the recorder.
        DeleteFolder(_folder);
    }

    /// <summary>Deletes the folder, retrying a few times while ffmpeg may still hold files in it.</summary>
    public static void DeleteFolder(string folder)
    {
        for (var i = 0; i < 5; i++)
        {
            // Returns after the first attempt that doesn't throw. A folder that is already gone
            // counts as done.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); return; }
            catch { Thread.Sleep(300); }
        }
        Log.Info("couldn't delete " + folder + " yet");
    }
}
