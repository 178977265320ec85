// The hub server stand-in's media doors, from its data folder:
// - media/<path>: the films. GET /api/media/file/<path>?pass=<pass> serves one with Range, for the pass that
//   media.json names for it ({"passes": {"<pass>": {"file": "<path>", "expires": "<ISO time>"}},
//   "bytesPerSecond": N}); no pass 401, another file's pass 403, an expired one 410, no such film 404.
//   Each request is written to media-requests.log.
// - encjobs.json + encodes/<id>/: smaller copies made by real ffmpeg, one job at a time. POST
//   /api/media/encjob {file, height} (what the web page asks) queues one; GET /api/media/encjob/<id> says
//   where it is, DELETE drops it, GET /api/media/encfile/<id> serves the copy as it grows. An encode that
//   starts again (the server died under it) gets a new generation, sent with every piece of the copy as
//   the X-Encode-Generation header, and writes a new file, so no two generations mix.
// - /api/media/lan and /api/media/direct: this server has neither door, so they answer 404.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    private const string Jobs = "encjobs.json";
    private readonly Dictionary<string, JsonObject> _encodeStats = [];
    private Thread? _encoder;
    private Process? _ffmpeg;

    [Route("GET", "/api/media/file/*")]
    private void MediaFile(Call call)
    {
        var file = call["*"];
        var request = call.Context.Request;
        File.AppendAllText(Path.Combine(Data, "media-requests.log"),
            $"{DateTime.UtcNow:o} GET {file} Range: {request.Headers["Range"] ?? "-"}\n");
        var path = Path.GetFullPath(Path.Combine(Data, "media", file));
        var config = Read<JsonObject>("media.json");
        if (!path.StartsWith(Path.Combine(Data, "media") + "/", StringComparison.Ordinal) || !File.Exists(path))
            call.Status(404, "no such film");
        else if (request.QueryString["pass"] is not { } pass) call.Status(401, "a pass is needed");
        else if (config["passes"]?[pass] is not JsonObject granted || (string?)granted["file"] != file)
            call.Status(403, "not a pass for this film");
        else if (DateTime.Parse((string)granted["expires"]!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) < DateTime.UtcNow)
            call.Status(410, "the pass has expired");
        else call.File(path, "video/x-matroska", (long?)config["bytesPerSecond"] ?? 0);
    }

    [Route("GET", "/api/media/lan")]
    [Route("GET", "/api/media/direct")]
    private void NoDoor(Call call) => call.Status(404, "this server has no such door");

    [Route("POST", "/api/media/encjob")]
    private void EncodeStart(Call call)
    {
        var body = call.Json();
        var file = (string?)body?["file"] ?? "";
        if (!File.Exists(Path.Combine(Data, "media", file)) || file.Contains("..")) { call.Status(404, "no such film"); return; }
        var id = Guid.NewGuid().ToString("N").Substring(0, 12);
        Update<JsonArray>(Jobs, jobs =>
        {
            jobs.Add(new JsonObject
            {
                ["id"] = id, ["file"] = file, ["height"] = (int?)body?["height"] ?? 360, ["state"] = "queued",
                ["generation"] = 1, ["created"] = DateTime.UtcNow.ToString("o"),
            });
            return jobs;
        });
        StartEncoder();
        call.Send(new JsonObject { ["jobId"] = id, ["url"] = "/api/media/encfile/" + id });
    }

    [Route("GET", "/api/media/encjob/{id}")]
    private void EncodeJob(Call call)
    {
        StartEncoder();
        var jobs = Read<JsonArray>(Jobs).OfType<JsonObject>().ToList();
        if (jobs.FirstOrDefault(j => (string?)j["id"] == call["id"]) is not { } job) { call.Status(404, "no such job"); return; }
        var state = (string)job["state"]!;
        var height = (int)job["height"]!;
        const int videoKbps = 600, audioKbps = 96;
        var duration = Duration(Path.Combine(Data, "media", (string)job["file"]!));
        var copy = CopyPath(job);
        var bytes = File.Exists(copy) ? new FileInfo(copy).Length : 0;
        JsonObject stats;
        lock (_encodeStats) stats = _encodeStats.TryGetValue(call["id"], out var s) ? (JsonObject)s.DeepClone() : [];
        var done = state == "ready" ? 1 : Math.Min(1, ((double?)stats["outSeconds"] ?? 0) / Math.Max(duration, 0.1));
        var answer = new JsonObject
        {
            ["state"] = state,
            ["position"] = jobs.TakeWhile(j => j != job).Count(j => (string?)j["state"] is "queued" or "encoding"),
            ["progress"] = done,
            ["dataStart"] = state is "encoding" or "ready" ? DataStart(copy) : null,
            ["size"] = job["size"]?.DeepClone(),
            ["sha256"] = job["sha256"]?.DeepClone(),
            ["estimate"] = (long)(duration * (videoKbps + audioKbps) * 1000 / 8),
            ["generation"] = ((int)job["generation"]!).ToString(CultureInfo.InvariantCulture),
            ["problem"] = job["problem"]?.DeepClone(),
            ["fps"] = stats["fps"]?.DeepClone(),
            ["speed"] = stats["speed"]?.DeepClone(),
            ["etaSeconds"] = stats["speed"] is { } speed && (double)speed > 0 ? (1 - done) * duration / (double)speed : null,
            ["bytes"] = bytes,
            ["plan"] = new JsonObject
            {
                ["width"] = height * 16 / 9, ["height"] = height, ["label"] = height + "p",
                ["videoKbps"] = videoKbps, ["audioKbps"] = audioKbps, ["audioTracks"] = 1,
            },
        };
        call.Send(answer);
    }

    [Route("DELETE", "/api/media/encjob/{id}")]
    private void EncodeDelete(Call call)
    {
        JsonObject? gone = null;
        Update<JsonArray>(Jobs, jobs =>
        {
            gone = jobs.OfType<JsonObject>().FirstOrDefault(j => (string?)j["id"] == call["id"]);
            if (gone != null) jobs.Remove(gone);
            return jobs;
        });
        if (gone is null) { call.Status(404, "no such job"); return; }
        lock (_encodeStats) if ((string?)gone["state"] == "encoding") try { _ffmpeg?.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Path.Combine(Data, "encodes", call["id"]), true); } catch (IOException) { }
        call.Send(new JsonObject());
    }

    [Route("GET", "/api/media/encfile/{id}")]
    private void EncodeFile(Call call)
    {
        if (Read<JsonArray>(Jobs).OfType<JsonObject>().FirstOrDefault(j => (string?)j["id"] == call["id"]) is not { } job)
        { call.Status(404, "no such job"); return; }
        call.Context.Response.AddHeader("X-Encode-Generation", ((int)job["generation"]!).ToString(CultureInfo.InvariantCulture));
        call.File(CopyPath(job), "video/x-matroska", (long?)Read<JsonObject>("media.json")["bytesPerSecond"] ?? 0);
    }

    private string CopyPath(JsonObject job) => Path.Combine(Data, "encodes", (string)job["id"]!, $"copy-{job["generation"]}.mkv");

    /// <summary>Where the first cluster starts: the bytes from there on are written once, while the header
    /// before them is rewritten when the encode ends.</summary>
    private static long? DataStart(string copy)
    {
        if (!File.Exists(copy)) return null;
        using var file = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = new byte[Math.Min(file.Length, 1 << 16)];
        var n = file.Read(head, 0, head.Length);
        for (var i = 0; i + 3 < n; i++)
            if (head[i] == 0x1F && head[i + 1] == 0x43 && head[i + 2] == 0xB6 && head[i + 3] == 0x75) return i;
        return null;
    }

    private static double Duration(string film)
    {
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{film}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var text = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>The encoder thread, once per server run. Jobs it finds still encoding were cut off by the
    /// last run's end: their ffmpeg is stopped and they start again as a new generation.</summary>
    private void StartEncoder()
    {
        lock (_encodeStats)
        {
            if (_encoder != null) return;
            Update<JsonArray>(Jobs, jobs =>
            {
                foreach (var job in jobs.OfType<JsonObject>().Where(j => (string?)j["state"] == "encoding"))
                {
                    if ((int?)job["pid"] is { } pid) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
                    job["state"] = "queued";
                    job["generation"] = (int)job["generation"]! + 1;
                }
                return jobs;
            });
            _encoder = new Thread(Encode) { IsBackground = true };
            _encoder.Start();
        }
    }

    private void Encode()
    {
        while (true)
        {
            JsonObject? job = null;
            Update<JsonArray>(Jobs, jobs =>
            {
                job = jobs.OfType<JsonObject>().FirstOrDefault(j => (string?)j["state"] == "queued");
                if (job != null) job["state"] = "encoding";
                return jobs;
            });
            if (job is null) { Thread.Sleep(300); continue; }
            var id = (string)job["id"]!;
            var copy = CopyPath(job);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // Real time, in short clusters flushed as they close, so the copy grows the way a server's does.
            var ffmpeg = new Process { StartInfo = new ProcessStartInfo("ffmpeg",
                $"-hide_banner -nostdin -loglevel error -y -readrate 1 -i \"{Path.Combine(Data, "media", (string)job["file"]!)}\" "
                + $"-map 0:v:0 -map 0:a? -vf scale=-2:{job["height"]} -c:v libx264 -preset veryfast -b:v 600k -c:a aac -b:a 96k "
                + $"-cluster_time_limit 1000 -flush_packets 1 -f matroska \"{copy}\" -progress pipe:1")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            lock (_encodeStats) { _ffmpeg = ffmpeg; ffmpeg.Start(); }
            // A job deleted before its ffmpeg began has no one to stop that ffmpeg but this.
            Update<JsonArray>(Jobs, jobs =>
            {
                if (Find(jobs, id) is { } j) j["pid"] = ffmpeg.Id;
                else try { ffmpeg.Kill(); } catch (InvalidOperationException) { }
                return jobs;
            });
            var problem = ffmpeg.StandardError.ReadToEndAsync();
            var stats = new JsonObject();
            while (ffmpeg.StandardOutput.ReadLine() is { } line)
            {
                var pair = line.Split(['='], 2);
                if (pair.Length < 2) continue;
                if (pair[0] == "out_time_us" && long.TryParse(pair[1], out var us)) stats["outSeconds"] = us / 1e6;
                else if (pair[0] == "fps" && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fps)) stats["fps"] = fps;
                else if (pair[0] == "speed" && double.TryParse(pair[1].TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out var speed)) stats["speed"] = speed;
                lock (_encodeStats) _encodeStats[id] = (JsonObject)stats.DeepClone();
            }
            ffmpeg.WaitForExit();
            var ok = ffmpeg.ExitCode == 0;
            string? sha = null;
            if (ok) using (var sha256 = SHA256.Create()) using (var read = File.OpenRead(copy))
                sha = string.Concat(sha256.ComputeHash(read).Select(b => b.ToString("x2")));
            Update<JsonArray>(Jobs, jobs =>
            {
                // A job deleted while it encoded is gone from the list, and stays gone.
                if (Find(jobs, id) is not { } j) return jobs;
                j["state"] = ok ? "ready" : "failed";
                if (ok) { j["size"] = new FileInfo(copy).Length; j["sha256"] = sha; }
                else j["problem"] = "ffmpeg: " + problem.Result.Trim();
                return jobs;
            });
        }
    }

    private static JsonObject? Find(JsonArray jobs, string id) => jobs.OfType<JsonObject>().FirstOrDefault(j => (string?)j["id"] == id);
}
