/*
 * Drives the running desktop program through events and checks what it writes and posts back,
 * covering three areas: browser downloads, films cached ahead of time, and smaller copies that the
 * server encodes. Each test starts its own HubProcess and injects page or browser events. It then
 * polls with WaitFor until the program's posts, its JSON files under DataDir, or files in Home
 * show the expected result. The program often gets killed and restarted mid-test, so the on-disk
 * state (downloads.json, precache.json, .part files) is what carries work across runs. External
 * tools are run through Tool: xdotool answers real windows, and ffmpeg or ffprobe make and check
 * media.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 9's jobs: browser downloads in the list, pre-caching films, and smaller copies.</summary>
public class DownloadsTests
{
    /// <summary>
    /// Sends a download-progress event with a fixed total of 4,000,000 bytes, so a received value
    /// of 1,000,000 means a quarter done; the name is taken from the path.
    /// </summary>
    private static void Progress(HubProcess hub, int id, string state, long received, string path) => hub.Event(new
    {
        ev = "download-progress", id, state, name = Path.GetFileName(path), path, received, total = 4_000_000,
    });

    /// <summary>
    /// Filters everything the program has posted so far down to messages with the given type; this
    /// is re-read on every poll, so later calls see later messages too.
    /// </summary>
    private static List<JsonElement> Posted(HubProcess hub, string type) => hub.Received().Where(m => Is(m, "type", type)).ToList();

    /// <summary>
    /// Reads the persisted downloads history, treating a missing file as an empty array so a poll
    /// can run before the first write.
    /// </summary>
    private static JsonArray History(HubProcess hub) =>
        File.Exists(Path.Combine(hub.DataDir, "downloads.json")) ? JsonNode.Parse(File.ReadAllText(Path.Combine(hub.DataDir, "downloads.json")))!.AsArray() : [];

    /// <summary>Runs a tool (xdotool, ffmpeg) and gives its exit code.</summary>
    private static int Tool(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stderr is drained asynchronously while stdout is read synchronously, because a child
        // that fills one unread pipe would block and WaitForExit would never return.
        p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void Browser_download_opens_the_popup_and_goes_into_the_history()
    {
        // A fresh program per test, disposed at the end, so history and precache files never leak
        // between tests.
        using var hub = new HubProcess().Start().WaitReady();
        var path = Path.Combine(hub.Home, "report.pdf");
        // The first progress report for id 1 is what must raise the popup; xdotool exits with 0
        // only when a visible window titled exactly Downloads exists.
        Progress(hub, 1, "progressing", 1_000_000, path);
        WaitFor(() => Tool("xdotool", "search --onlyvisible --name ^Downloads$") == 0, "the downloads popup");
        // The file is written before the completed event so that the row recorded as done points
        // at a real file.
        File.WriteAllText(path, "the report");
        Progress(hub, 1, "completed", 4_000_000, path);
        // The list pattern requires exactly one row, so a duplicate row for the same id would keep
        // this waiting until it times out.
        WaitFor(() => History(hub) is [JsonObject row] && (string?)row["State"] == "done" && (string?)row["Path"] == path, "the history row");
    }

    [Fact]
    public void Browser_download_in_the_page_has_speed_a_finished_message_and_actions()
    {
        using var hub = new HubProcess().Start().WaitReady();
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the main window");
        // Tells the program its downloads page is showing before any progress arrives.
        hub.Event(new { ev = "downloads-shown" });
        var path = Path.Combine(hub.Home, "song.mp3");
        Progress(hub, 7, "progressing", 100_000, path);
        // Spaces the two progress reports about a second apart, so there is elapsed time between
        // 100,000 and 2,000,000 bytes for a speed figure.
        Thread.Sleep(1200);
        Progress(hub, 7, "progressing", 2_000_000, path);
        // Browser downloads are keyed as "b" plus the browser's id, so id 7 becomes "b7"; the row
        // must carry the latest received count and a numeric speed.
        WaitFor(() => Posted(hub, "downloads-state").Any(s => s.GetProperty("items").EnumerateArray().Any(row => Is(row, "key", "b7")
            && row.GetProperty("received").GetInt64() == 2_000_000 && row.GetProperty("speed").ValueKind == JsonValueKind.Number)), "speed and progress");
        Assert.Contains(Posted(hub, "download-started"), m => Is(m, "name", "song.mp3"));

        hub.Event(new { ev = "downloads-action", key = "b7", action = "cancel" });
        // Cancelling from the page must be relayed to the browser as download-cancel carrying the
        // original numeric id 7, not the "b7" key.
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "download-cancel") && m.GetProperty("id").GetInt32() == 7), "the cancel to the browser");

        File.WriteAllText(path, "la la");
        Progress(hub, 7, "completed", 4_000_000, path);
        WaitFor(() => Posted(hub, "download-finished").Any(m => Is(m, "name", "song.mp3")), "the finished message");
        // Single() asserts that completion left exactly one history row; its Key, not "b7", is
        // what later actions use.
        var key = (string)History(hub).Single()!["Key"]!;
        hub.Event(new { ev = "downloads-action", key, action = "folder" });
        // The folder action is checked through explorer.log in Home, which must end up holding
        // exactly the downloaded file's path.
        WaitFor(() => File.Exists(Path.Combine(hub.Home, "explorer.log")) && File.ReadAllText(Path.Combine(hub.Home, "explorer.log")).Trim() == path, "show in folder");
        hub.Event(new { ev = "downloads-action", key, action = "forget" });
        // Forgetting removes the row from downloads.json; a count of zero also covers the file
        // being absent, because History then returns an empty array.
        WaitFor(() => History(hub).Count == 0, "forget");
    }

    /// <summary>A film of random bytes in the server's media folder, and media.json with its passes.</summary>
    private static byte[] Film(HubProcess hub, long bytesPerSecond, params (string Pass, int Hours)[] passes)
    {
        // 3,000,000 bytes: at the 200,000 bytes per second used below, the whole film takes 15 s,
        // which leaves time to catch a partial .part.
        var film = new byte[3_000_000];
        // A fixed seed gives the same bytes every time, and the returned array is what the final
        // file is compared with byte for byte.
        new Random(9).NextBytes(film);
        Directory.CreateDirectory(Path.Combine(hub.ServerData, "media"));
        File.WriteAllBytes(Path.Combine(hub.ServerData, "media", "film.bin"), film);
        var granted = new JsonObject();
        foreach (var (pass, hours) in passes)
            granted[pass] = new JsonObject { ["file"] = "film.bin", ["expires"] = DateTime.UtcNow.AddHours(hours).ToString("o") };
        File.WriteAllText(Path.Combine(hub.ServerData, "media.json"), new JsonObject { ["passes"] = granted, ["bytesPerSecond"] = bytesPerSecond }.ToJsonString());
        return film;
    }

    /// <summary>
    /// Queues film f1 for pre-caching under the given pass; the size sent is what the program
    /// expects the finished file to be.
    /// </summary>
    private static void AddPrecache(HubProcess hub, string pass, long size) => hub.Event(new
    {
        ev = "precache-add", fileId = "f1", size, url = "/api/media/file/film.bin?pass=" + pass, name = "Film", fileName = "film.mkv",
    });

    /// <summary>
    /// Returns the first entry of precache.json, or null when the file or the entry is missing; the
    /// tests below use null to mean the film has left the index.
    /// </summary>
    private static JsonObject? Precached(HubProcess hub) =>
        File.Exists(Path.Combine(hub.DataDir, "precache.json")) ? JsonNode.Parse(File.ReadAllText(Path.Combine(hub.DataDir, "precache.json")))!.AsArray().OfType<JsonObject>().FirstOrDefault() : null;

    [Fact]
    public void Precache_resumes_after_an_interruption_and_leaves_after_the_keep_window()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // Slow enough that the film is still a .part some 12 s after it is half a megabyte in, even where the server
        // sends faster to catch up after a stall under load (at 1 MB/s, once in CI, half a megabyte of .part wasn't seen).
        var film = Film(hub, 200_000, ("p1", 5));
        AddPrecache(hub, "p1", film.Length);
        var target = Path.Combine(hub.DataDir, "Precache", "Film [f1].mkv");
        // Waits for more than 500,000 bytes in the .part: at 200,000 bytes/s that is about 2.5 s
        // in, with roughly 12.5 s of download still to go when the process is killed.
        WaitFor(() => File.Exists(target + ".part") && new FileInfo(target + ".part").Length > 500_000, "part of the film");
        hub.Process!.Kill();
        hub.Process.WaitForExit();

        hub.Start().WaitReady();
        WaitFor(() => (string?)Precached(hub)?["State"] == "done", "the film on disk");
        Assert.Equal(film, File.ReadAllBytes(target));
        // A nonzero range start proves the second run resumed from the kept bytes: "bytes=600000-"
        // matches, but a fresh "bytes=0-" would not.
        Assert.Matches(@"Range: bytes=[1-9]\d*-", File.ReadAllText(Path.Combine(hub.ServerData, "media-requests.log")));

        // Three days on, past the 48 hours it keeps films.
        hub.Process!.Kill();
        hub.Process.WaitForExit();
        // The index is edited only while the program is stopped, so its own writes cannot
        // overwrite the back-dated DoneUtc.
        var index = JsonNode.Parse(File.ReadAllText(Path.Combine(hub.DataDir, "precache.json")))!.AsArray();
        index[0]!["DoneUtc"] = DateTime.UtcNow.AddDays(-3).ToString("o");
        File.WriteAllText(Path.Combine(hub.DataDir, "precache.json"), index.ToJsonString());
        hub.Start().WaitReady();
        // The cached file and its index entry must both be gone after the restart.
        WaitFor(() => !File.Exists(target) && Precached(hub) is null, "the film to be removed");
    }

    [Fact]
    public void Precache_with_an_expired_pass_waits_for_a_new_one()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // The "old" pass expired an hour ago, so the first request can only fail; "new" stays
        // valid for five hours.
        var film = Film(hub, 0, ("old", -1), ("new", 5));
        AddPrecache(hub, "old", film.Length);
        // With only an expired pass, the item must settle into the waiting state rather than fail.
        WaitFor(() => (string?)Precached(hub)?["State"] == "waiting", "the item to wait");
        // A precache-pass event hands item f1 a fresh URL, and the item must resume under it and
        // finish.
        hub.Event(new { ev = "precache-pass", fileId = "f1", url = "/api/media/file/film.bin?pass=new" });
        WaitFor(() => (string?)Precached(hub)?["State"] == "done", "the film on disk");
        Assert.Equal(film, File.ReadAllBytes(Path.Combine(hub.DataDir, "Precache", "Film [f1].mkv")));
    }

    /// <summary>A film in the server's media and a job the page asked the server for, as the page's "Save
    /// smaller copy" does; the browser's download folder is where the save dialog opens.</summary>
    private static string EncodeJob(HubProcess hub)
    {
        // The source film is created only if missing, so a second EncodeJob in the same test
        // reuses the first one's file.
        var film = Path.Combine(hub.ServerData, "media", "film.mkv");
        Directory.CreateDirectory(Path.GetDirectoryName(film)!);
        // ffmpeg generates 6 s of 854x480 test video at 3 Mb/s with a sine tone; the Assert keeps
        // a failing ffmpeg from going unnoticed.
        if (!File.Exists(film))
            Assert.Equal(0, Tool("ffmpeg", $"-v error -f lavfi -i testsrc2=size=854x480:rate=25 -f lavfi -i sine -t 6 -c:v libx264 -preset ultrafast -b:v 3M -c:a aac \"{film}\""));
        using var http = new HttpClient();
        // Asks the server directly for an encode job, as the page would, and returns the jobId
        // from its JSON answer.
        var answer = http.PostAsync(new Uri(hub.Server, "/api/media/encjob"), new StringContent("{\"file\":\"film.mkv\"}")).Result;
        Directory.CreateDirectory(Path.Combine(hub.DataDir, "Browser"));
        // Points the browser's download folder at Home, which is why every copy and .part below is
        // looked for under hub.Home.
        File.WriteAllText(Path.Combine(hub.DataDir, "Browser", "download-folder.json"), JsonSerializer.Serialize(new { dir = hub.Home }));
        return (string)JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)!["jobId"]!;
    }

    /// <summary>The job as the server tells the program of it; null once it is gone.</summary>
    private static JsonObject? Job(HubProcess hub, string id)
    {
        using var http = new HttpClient();
        // Any non-success answer counts as the job being gone; the tests rely on this to see the
        // server drop the job.
        var answer = http.GetAsync(new Uri(hub.Server, "/api/media/encjob/" + id)).Result;
        return answer.IsSuccessStatusCode ? JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)!.AsObject() : null;
    }

    /// <summary>Asks for the copy, and answers the program's save dialog as a person would.</summary>
    private static void SaveCopy(HubProcess hub, string id, string key = "Return")
    {
        // Asks the program to save job id's output; the name "Film (smaller)" becomes the file
        // name Film (smaller).mkv in the chosen folder.
        hub.Event(new { ev = "encode-start", jobId = id, url = "/api/media/encfile/" + id, name = "Film (smaller)" });
        // The title is anchored at both ends, so only the program's own save dialog matches.
        const string dialog = "search --onlyvisible --name \"^Save the smaller copy$\"";
        WaitFor(() => Tool("xdotool", dialog) == 0, "the save dialog");
        // The key closes the dialog, so xdotool's key-up can find it gone: its exit code says nothing. Tried again
        // soon, as the server encodes from the job's start, for 6 s.
        Retry(() => Tool("xdotool", dialog + " windowfocus --sync key " + key), () => Tool("xdotool", dialog) != 0, "the save dialog to close", 2);
    }

    [Fact]
    public void Smaller_copy_follows_the_encode_and_is_checked_and_renamed()
    {
        using var hub = new HubProcess().Start().WaitReady();
        var id = EncodeJob(hub);
        SaveCopy(hub, id);
        var copy = Path.Combine(hub.Home, "Film (smaller).mkv");
        // All three conditions must hold in the same poll, so the file has to be growing while the
        // server still reports encoding, not only after it finishes.
        WaitFor(() => File.Exists(copy + ".part") && new FileInfo(copy + ".part").Length > 100_000 && (string?)Job(hub, id)?["state"] == "encoding", "the copy to come while it encodes");
        WaitFor(() => File.Exists(copy), "the copy");
        Assert.False(File.Exists(copy + ".part"));
        // The copy must be at least 100,000 bytes and at most half the source, so an empty file or
        // a plain copy of the original both fail.
        Assert.InRange(new FileInfo(copy).Length, 100_000, new FileInfo(Path.Combine(hub.ServerData, "media", "film.mkv")).Length / 2);
        // ffprobe exits with 0 only if it can read the renamed copy as media.
        Assert.Equal(0, Tool("ffprobe", $"-v error \"{copy}\""));
        // Once the copy has arrived and been checked, the program must have the server drop the
        // job.
        WaitFor(() => Job(hub, id) is null, "the job to be dropped on the server");
        Assert.Contains(History(hub), r => (string?)r!["Kind"] == "copy" && (string?)r["State"] == "done");
    }

    [Fact]
    public void Cancelling_a_smaller_copy_drops_the_part_and_the_server_job()
    {
        using var hub = new HubProcess().Start().WaitReady();
        var id = EncodeJob(hub);
        SaveCopy(hub, id);
        var part = Path.Combine(hub.Home, "Film (smaller).mkv.part");
        WaitFor(() => File.Exists(part) && new FileInfo(part).Length > 0, "the copy to come");
        // Encode jobs are keyed as "e" plus the job id in the downloads list, in the same way
        // browser downloads use "b".
        hub.Event(new { ev = "downloads-action", key = "e" + id, action = "cancel" });
        // A cancel must clear three things: the local .part, the job on the server, and the job's
        // encodes folder in the server's data.
        WaitFor(() => !File.Exists(part) && Job(hub, id) is null && !Directory.Exists(Path.Combine(hub.ServerData, "encodes", id)), "the part and the job to go");

        // Cancelling the save dialog drops the job straight away.
        var second = EncodeJob(hub);
        // Escape dismisses the save dialog instead of accepting it.
        SaveCopy(hub, second, "Escape");
        WaitFor(() => Job(hub, second) is null, "the job to go");
    }

    [Fact]
    public void A_copy_whose_hash_does_not_match_is_refused()
    {
        using var hub = new HubProcess().Start().WaitReady();
        var id = EncodeJob(hub);
        // Waits for ready, so the server has finished the copy before its bytes are changed.
        WaitFor(() => (string?)Job(hub, id)?["state"] == "ready", "the encode to end");
        Thread.Sleep(500);
        // The server's copy is damaged on its disk after it took the checksum.
        var stored = Path.Combine(hub.ServerData, "encodes", id, "copy-1.mkv");
        var bytes = File.ReadAllBytes(stored);
        // XOR with 0xFF flips every bit of the middle byte, so the file keeps its length but no
        // longer matches the checksum.
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(stored, bytes);
        SaveCopy(hub, id);
        // The refusal must show up as a failed history row whose error mentions "damaged".
        WaitFor(() => History(hub).Any(r => (string?)r!["State"] == "failed" && ((string?)r["Error"])!.Contains("damaged")), "the copy to be refused");
        // Neither the final name nor the .part may be left in Home after a refusal.
        Assert.False(File.Exists(Path.Combine(hub.Home, "Film (smaller).mkv")));
        Assert.False(File.Exists(Path.Combine(hub.Home, "Film (smaller).mkv.part")));
    }

    [Fact]
    public void A_copy_the_server_starts_again_is_downloaded_anew()
    {
        using var hub = new HubProcess().Start().WaitReady();
        var id = EncodeJob(hub);
        SaveCopy(hub, id);
        var copy = Path.Combine(hub.Home, "Film (smaller).mkv");
        WaitFor(() => File.Exists(copy + ".part") && new FileInfo(copy + ".part").Length > 100_000, "the copy to come");
        // The server dies mid-encode and comes back on its address; the encode begins again.
        var server = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit)).Single(p =>
        {
            // Command lines in /proc are NUL-separated, so the server is matched by its exact
            // --data argument. An IOException means the process went away between listing and
            // reading, and it is skipped.
            try { return File.ReadAllText($"/proc/{p}/cmdline").Contains("HubServer.exe\0--data\0" + hub.ServerData + "\0"); }
            catch (IOException) { return false; }
        });
        // Single() above fails the test unless exactly one server process used this data folder.
        Process.GetProcessById(int.Parse(server)).Kill();
        // The new server runs under mono with the same data folder and port, so the program's URLs
        // still point at it.
        using var again = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs", "server", "bin", "Debug", "net48", "HubServer.exe")}\" --data \"{hub.ServerData}\" --port {hub.Server.Port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            // Allows 120 s, because the encode begins again from the start on the new server.
            WaitFor(() => File.Exists(copy), "the copy", 120);
            // The program must log that it noticed the restart and downloaded anew, and the result
            // must still read as valid media.
            Assert.Contains("the copy was started again", hub.Log);
            Assert.Equal(0, Tool("ffprobe", $"-v error \"{copy}\""));
        }
        finally { again.Kill(); }
    }
}
