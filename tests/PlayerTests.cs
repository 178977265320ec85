/*
 * Checks the film player from outside, through the program's own messages and the X screen. Each
 * test starts a hub, puts a generated film into the server data, opens it with a page-style
 * "player-open" event, and then waits on the "player-state" messages the hub sends back. Tests
 * that use the controls find the player window with xdotool and work out where to click from its
 * bottom and right edges. The pixel sampling in Colourful shows whether a picture is on screen.
 * Each test owns its hub and disposes it, so the only thing tests share is the generated media
 * folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 10's jobs: films opened from the page play in the player (libmpv, in its helper process or
/// in the hub), with its controls on both sides.</summary>
public class PlayerTests
{
    /// <summary>A 12-second film with two sound tracks, made once with ffmpeg, and a sheet of six seek thumbnails.</summary>
    private static readonly Lazy<string> Media = new(() =>
    {
        // The folder is keyed by this test process's id, so parallel test runs don't overwrite
        // each other's files, and Lazy means the ffmpeg work happens once per run.
        var dir = Path.Combine(Path.GetTempPath(), "hubtest-film-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(dir);
        // Makes a 640x360, 25 fps, 12-second test pattern with two sine-wave sound tracks, mapped
        // as inputs 0, 1 and 2, so the film has one picture and two audio tracks to choose
        // between.
        Sh("ffmpeg", $"-v error -y -f lavfi -i testsrc2=size=640x360:rate=25:duration=12 -f lavfi -i sine=duration=12 -f lavfi -i sine=frequency=880:duration=12 -map 0 -map 1 -map 2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest {dir}/film.mp4");
        // fps=1/2 keeps one frame every 2 s, and those frames are tiled 3x2 into one
        // 160x90-per-tile sheet: 12 s / 2 s = 6 tiles. This matches the interval, columns, rows
        // and tiles that AddFilm writes into trickplay.json.
        Sh("ffmpeg", $"-v error -y -i {dir}/film.mp4 -vf fps=1/2,scale=160:90,tile=3x2 -frames:v 1 {dir}/sheet0.jpg");
        return dir;
    });

    /// <summary>
    /// Runs a program without a shell and waits for it; a non-zero exit fails the calling test at
    /// once.
    /// </summary>
    private static void Sh(string program, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>The film in the server stand-in's data: English subtitles, an intro to skip, seek thumbnails
    /// and a quality menu.</summary>
    private static void AddFilm(HubProcess hub, string id)
    {
        // Lays out the film's folder as the server reads it: the video, a subs folder, a trickplay
        // folder, segment times and info.json.
        var dir = Path.Combine(hub.ServerData, "films", id);
        Directory.CreateDirectory(Path.Combine(dir, "subs"));
        Directory.CreateDirectory(Path.Combine(dir, "trickplay"));
        File.Copy(Path.Combine(Media.Value, "film.mp4"), Path.Combine(dir, "film.mp4"));
        File.Copy(Path.Combine(Media.Value, "sheet0.jpg"), Path.Combine(dir, "trickplay", "sheet0.jpg"));
        File.WriteAllText(Path.Combine(dir, "trickplay", "trickplay.json"), """{"interval":2,"width":160,"height":90,"columns":3,"rows":2,"tiles":6}""");
        File.WriteAllText(Path.Combine(dir, "subs", "English.en.vtt"), "WEBVTT\n\n00:00:00.000 --> 00:00:12.000\nHello from the subtitles\n");
        // The intro runs from 0 to 6 s, so a skip lands at 6 and a start time of 1 or 3 falls
        // inside the intro.
        File.WriteAllText(Path.Combine(dir, "segments.json"), """{"intro":{"start":0,"end":6}}""");
        File.WriteAllText(Path.Combine(dir, "info.json"), """
            {"title":"Test Film","subtitle":"Episode 1","quality":{"current":"original","custom":{"minKbps":500,"maxKbps":8000},
             "options":[{"id":"original","size":"360p","mbps":0.8},{"id":"t720m","size":"720p","tier":"Medium","mbps":3},{"id":"t720l","size":"720p","tier":"Low","mbps":1.5}]}}
            """);
    }

    /// <summary>What the page sends: the server's description of the film, with the viewer's own fields.</summary>
    private static void Open(HubProcess hub, string id, object extra)
    {
        using var http = new HttpClient();
        // Takes the film's description from the server exactly as the page would receive it,
        // before any viewer fields are added.
        var info = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(http.GetStringAsync(new Uri(hub.Server, "/api/films/" + id)).Result)!;
        // Fields from extra replace any server field of the same name, so a test can set session,
        // start, next or paused.
        foreach (var p in JsonSerializer.SerializeToElement(extra).EnumerateObject()) info[p.Name] = p.Value;
        info["ev"] = JsonSerializer.SerializeToElement("player-open");
        hub.Event(info);
    }

    /// <summary>
    /// Every player-state message received so far, oldest first; the tests index into this list by
    /// count.
    /// </summary>
    private static List<JsonElement> States(HubProcess hub) => hub.Received().Where(m => Is(m, "type", "player-state")).ToList();

    /// <summary>
    /// The after argument skips states that were already seen, so a match from before the last
    /// action can't satisfy the wait.
    /// </summary>
    private static JsonElement WaitState(HubProcess hub, Func<JsonElement, bool> match, string what, int after = 0)
    {
        WaitFor(() => States(hub).Skip(after).Any(match), what, 40);
        // Reads the list again after the wait, because more states may have arrived in between. It
        // still returns the first match that comes after the skipped states.
        return States(hub).Skip(after).First(match);
    }

    private static double Num(JsonElement m, string key) => m.GetProperty(key).GetDouble();
    /// <summary>
    /// Compares the text of both values as JsonElements, so booleans and strings match on their
    /// values. A number matches on its raw JSON text, so 7.0 would not equal 7.
    /// </summary>
    private static bool Has(JsonElement m, string key, object value) =>
        m.TryGetProperty(key, out var v) && v.ToString() == JsonSerializer.SerializeToElement(value).ToString();

    private static string X(string args)
    {
        // Standard error is redirected but never read; only standard output is returned.
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>The player window's place on screen (there is no window manager, so it is the client area).</summary>
    private static Rectangle Window(string title)
    {
        // The ^ anchors the title at the start of the window name, and only the first matching
        // window id is used.
        var id = X($"search --onlyvisible --name \"^{title}\"").Split('\n')[0];
        var lines = X("getwindowgeometry " + id).Split('\n');
        // getwindowgeometry prints a Position line as "x,y (screen: n)" and a Geometry line as
        // "WxH"; these two lines are split apart for the four numbers.
        var at = lines[1].Split(':')[1].Trim().Split(' ')[0].Split(',');
        var size = lines[2].Split(':')[1].Trim().Split('x');
        return new Rectangle(int.Parse(at[0]), int.Parse(at[1]), int.Parse(size[0]), int.Parse(size[1]));
    }

    private static void Click(int x, int y)
    {
        X($"mousemove {x} {y} click 1");
        // Waits 700 ms after each click so the player has time to act before the next click or
        // check.
        Thread.Sleep(700);
    }

    /// <summary>A pill's width as the bar measures it: its text in the bar's font, and its padding.</summary>
    private static int PillWidth(string label, bool arrow)
    {
        // A 1x1 bitmap is enough, because only its Graphics is needed to measure text.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var font = new Font("Segoe UI", 12.5f, GraphicsUnit.Pixel);
        // Adds 2 px to the measured text width, plus 34 px of padding for a pill with a dropdown
        // arrow or 24 px without one. For example, text measuring 100.4 px in a pill with an arrow
        // gives (int)136.4 = 136.
        return (int)(g.MeasureString(label, font).Width + 2 + (arrow ? 34 : 24));
    }

    /// <summary>How much of the area is vivid colour: the test film is bars of it.</summary>
    private static double Colourful(Rectangle area)
    {
        using var shot = new Bitmap(area.Width, area.Height);
        // Copies the screen itself, so whatever lies over the area is counted too.
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
        int vivid = 0, all = 0;
        // Samples every 8th pixel in each direction. A 640x278 area gives 80 x 35 = 2800 samples.
        for (var y = 0; y < area.Height; y += 8)
            for (var x = 0; x < area.Width; x += 8, all++)
                if (shot.GetPixel(x, y) is var c && Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 100) vivid++;
        return (double)vivid / all;
    }

    [Fact]
    public void Opening_a_film_downloads_the_player_and_plays_it_in_the_helper_process_from_its_start_time()
    {
        using var hub = new HubProcess().Start().WaitReady();
        AddFilm(hub, "f1");
        Open(hub, "f1", new { session = 7, start = 3 });
        // A duration of 12 matches the generated film, which shows the player has loaded it.
        var known = WaitState(hub, m => Num(m, "duration") == 12, "the film's duration");
        Assert.True(Has(known, "paused", false) && Has(known, "session", 7));
        WaitState(hub, m => Num(m, "time") > 5, "the film to play on");
        // With start = 3, no state may ever report an earlier time, which shows the player never
        // played from 0.
        Assert.All(States(hub), m => Assert.True(Num(m, "time") >= 3));
        Assert.True(hub.HasReceived(m => Is(m, "type", "player-download") && Has(m, "progress", 1)));
        Assert.Contains("player process started", hub.Log);
        Assert.True(File.Exists(Path.Combine(hub.DataDir, "player", "libmpv-2.dll")));
        var window = Window("Test Film");
        // The bottom 82 px, where the seek bar and the control row sit, are left out, so only the
        // picture is sampled and more than half of it must be vivid.
        Assert.True(Colourful(new Rectangle(window.X, window.Y, window.Width, window.Height - 82)) > 0.5, "the picture is on screen");
    }

    [Fact]
    public void The_controls_reach_the_page()
    {
        using var hub = new HubProcess().Start().WaitReady();
        AddFilm(hub, "f1");
        // Opens paused at 1 s, inside the 0–6 s intro, with next set so the next control is there
        // to click.
        Open(hub, "f1", new { session = 1, start = 1, next = true, paused = true });
        WaitState(hub, m => Has(m, "loaded", true), "the film to load");
        var w = Window("Test Film");
        // row is the y of the control row, 53 px below the top of the 82 px bottom strip; n is how
        // many states were seen before the first click.
        int row = w.Bottom - 82 + 53, n = States(hub).Count;
        // Waits for a state newer than n, then moves n up to the current count so the next wait
        // only sees later states.
        JsonElement After(Func<JsonElement, bool> match, string what) { var m = WaitState(hub, match, what, n); n = States(hub).Count; return m; }
        // Opens the pill's menu at x, presses the keys, and then moves n past the matching state
        // as After does.
        void Pick(int x, string keys, Func<JsonElement, bool> match, string what) { PickFromMenu(x, row, 1, keys, () => States(hub).Skip(n).Any(match), what); After(match, what); }

        var skip = new Point(w.Right - 32 - 20, w.Bottom - 82 - 28 - 22);   // the skip button, in the intro
        // The skip button is a separate window 44 px tall; waiting until one covers the point
        // means the click goes to the button and not to the picture.
        WaitFor(() => ShownWindows().Any(b => b.Bounds.Height == 44 && b.Bounds.Contains(skip)), "the skip button");
        Click(skip.X, skip.Y);
        // The intro ends at 6, so skipping moves the time to 6.
        After(m => Has(m, "action", "skip") && Has(m, "to", 6), "skip intro");
        Click(w.X + 37, row);
        After(m => Has(m, "paused", false), "play");
        Click(w.X + 37, row);
        After(m => Has(m, "paused", true), "pause");
        Click(w.X + 81, row);
        // From 6 s, going back 10 s stops at 0, which is why the check is a time below 0.1.
        After(m => Num(m, "time") < 0.1, "back 10 seconds");
        Click(w.X + 125, row);
        // From 0, going forward 10 s gives 10.
        After(m => Math.Abs(Num(m, "time") - 10) < 0.1, "forward 10 seconds");
        Click(w.X + w.Width / 2, w.Bottom - 82 + 19);   // the middle of the seek bar
        // Half of the 12-second bar is 6 s; the 0.5 s tolerance covers the pixel rounding.
        After(m => Math.Abs(Num(m, "time") - 6) < 0.5, "seek by the bar");
        Click(w.Right - 196 + 45, row);   // the middle of the volume slider
        // The middle of the slider means half volume, 0.5.
        After(m => m.TryGetProperty("volume", out var v) && Math.Abs(v.GetDouble() - 0.5) < 0.05, "volume");
        Click(w.Right - 81, row);
        After(m => Has(m, "action", "next"), "next");
        // Counts main-show commands before the invite, so the wait below needs one more than this.
        var shown = hub.Received().Count(m => Is(m, "cmd", "main-show"));
        Click(w.Right - 221, row);
        After(m => Has(m, "action", "invite"), "invite");
        WaitFor(() => hub.Received().Count(m => Is(m, "cmd", "main-show")) > shown, "the hub to come forward for the invitation");
        // The pills are placed right to left: Stats ends 252 px in from the right edge, and each
        // pill to its left ends 6 px before the next one starts. Each click lands 20 px in from a
        // pill's right end.
        int stats = w.Right - 252, quality = stats - PillWidth("Stats for Nerds", false) - 6, subtitles = quality - PillWidth("Original", true) - 6;
        Click(stats - 20, row);
        // The listed options are original, t720m and t720l; the expected result is the 720p Medium
        // one.
        Pick(quality - 20, "Down Down Return", m => Has(m, "action", "quality") && Has(m, "quality", "t720m"), "a listed quality");
        bool Box() => X("search --onlyvisible --name \"^Custom quality$\"").Length > 0;
        // The third step down opens a window titled "Custom quality" instead of sending a state,
        // so the wait is for that window.
        PickFromMenu(quality - 20, row, 1, "Down Down Down Return", Box, "the custom bitrate box");
        // The box's Watch, at its own bitrate.
        Retry(() => { if (Box()) X("key Return"); }, () => States(hub).Skip(n).Any(m => Has(m, "quality", "custom:720p:3000")), "the custom bitrate");
        // 3000 kbps is the 3 Mbps of the 720p option picked just before.
        After(m => Has(m, "quality", "custom:720p:3000"), "the custom bitrate");
        Pick(subtitles - 20, "Down Down Return", m => Has(m, "subtitles", 1), "subtitles on");
        // Turning subtitles off sends subtitles as JSON null, not as a missing field.
        Pick(subtitles - 20, "Down Return", m => m.TryGetProperty("subtitles", out var s) && s.ValueKind == JsonValueKind.Null, "subtitles off");
        Click(w.Right - 37, row);
        After(m => Has(m, "fullscreen", true), "full screen");
        // In full screen the title strip is a 92 px tall window at the top left, and its close
        // button is at (37, 33).
        WaitFor(() => ShownWindows().Any(b => b.Bounds.Height == 92 && b.Bounds.Contains(37, 33)), "the title strip");
        Click(37, 33);   // the close button of the title strip
        After(m => Has(m, "closed", true), "close");
    }

    [Fact]
    public void Commands_from_the_page_reach_the_player_and_come_back_as_state()
    {
        using var hub = new HubProcess().Start().WaitReady();
        AddFilm(hub, "f1");
        // Starts at 8 s, so the seek to 2 below is a real move backwards.
        Open(hub, "f1", new { session = 2, start = 8 });
        WaitState(hub, m => Has(m, "loaded", true), "the film to load");
        // Same counting as in the controls test: each command waits only for states that came
        // after the one before it.
        var n = States(hub).Count;
        void Command(object cmd, Func<JsonElement, bool> answer, string what)
        {
            // Boxing each JsonElement as object lets the plain string "player-command" be added to
            // the same dictionary.
            var message = JsonSerializer.SerializeToElement(cmd).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
            message["ev"] = "player-command";
            hub.Event(message);
            WaitState(hub, answer, what, n);
            n = States(hub).Count;
        }
        Command(new { cmd = "pause" }, m => Has(m, "paused", true), "pause");
        Command(new { cmd = "seek", value = 2 }, m => Math.Abs(Num(m, "time") - 2) < 0.1, "seek");
        Command(new { cmd = "skip" }, m => Has(m, "action", "skip"), "skip intro");
        Command(new { cmd = "volume", value = 0.25 }, m => Has(m, "volume", 0.25), "volume");
        Command(new { cmd = "mute", value = 1 }, m => Has(m, "muted", true), "mute");
        Command(new { cmd = "audio", value = 2 }, m => Has(m, "audio", 2), "audio track");
        Command(new { cmd = "subtitles", value = 1 }, m => Has(m, "subtitles", 1), "subtitles on");
        // A subtitles command without a value turns subtitles off, which is reported as null.
        Command(new { cmd = "subtitles" }, m => m.TryGetProperty("subtitles", out var s) && s.ValueKind == JsonValueKind.Null, "subtitles off");
        // Adds the film's own VTT file by its server path. The state then reports track 2, next to
        // the track already listed from the film's subs folder.
        Command(new { cmd = "sub-add", text = "/api/films/f1/subs/English.en.vtt" }, m => Has(m, "subtitles", 2), "a file from the list");
        Command(new { cmd = "fullscreen", value = 1 }, m => Has(m, "fullscreen", true), "full screen");
        Command(new { cmd = "play" }, m => Has(m, "paused", false), "play");
        // Closing also carries the session back, so the page can tell which open it belongs to.
        Command(new { cmd = "close" }, m => Has(m, "closed", true) && Has(m, "session", 2), "close");
    }

    [Fact]
    public void A_precached_copy_plays_from_disk()
    {
        // Not started yet, so the data files below are in place before the hub first reads them.
        using var hub = new HubProcess();
        AddFilm(hub, "f2");
        var copy = Path.Combine(hub.DataDir, "Precache", "Test Film.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(Path.Combine(Media.Value, "film.mp4"), copy);
        var size = new FileInfo(copy).Length;
        // One finished precache entry that points at the copied file, with its size and the server
        // URL it came from.
        File.WriteAllText(Path.Combine(hub.DataDir, "precache.json"), JsonSerializer.Serialize(new[]
        {
            new { FileId = "f2", Name = "Test Film", Path = copy, Url = new Uri(hub.Server, "/api/media/file/f2").ToString(), Size = size, State = "done", AddedUtc = DateTime.UtcNow, DoneUtc = DateTime.UtcNow },
        }));
        hub.Start().WaitReady();
        using var http = new HttpClient();
        // Takes the film's description while the server still has the file, because it is about to
        // be deleted.
        var open = http.GetStringAsync(new Uri(hub.Server, "/api/films/f2")).Result;
        // With the server's copy gone, playback can only succeed from the precached file.
        File.Delete(Path.Combine(hub.ServerData, "films", "f2", "film.mp4"));   // the server has it no more
        // Merges the server's fields with ev and session into the event, much as Open does, but
        // without the viewer fields.
        hub.Event(JsonSerializer.Deserialize<Dictionary<string, object>>(open)!.Concat([new("ev", "player-open"), new("session", 3)]).ToDictionary(p => p.Key, p => p.Value));
        WaitState(hub, m => Num(m, "time") > 1, "the copy to play");
        Assert.Contains("player: playing a precached file", hub.Log);
        Assert.DoesNotContain(hub.Received(), m => Is(m, "type", "player-error"));
    }

    [Fact]
    public void When_the_helper_cannot_connect_the_film_plays_in_the_hub()
    {
        using var hub = new HubProcess().Start().WaitReady();
        AddFilm(hub, "f1");
        // The helper is stopped as soon as it starts, before it can connect back.
        var helper = 0;
        // Polls /proc every 10 ms on a background thread, so the helper's pid is found as soon as
        // the helper exists and the thread can't keep the test process alive.
        var watch = new Thread(() => { while ((helper = Helper(hub)) == 0) Thread.Sleep(10); }) { IsBackground = true };
        watch.Start();
        Open(hub, "f1", new { session = 4, start = 2 });
        // Gives up after 30 s if no helper process ever shows up.
        Assert.True(watch.Join(30000), "the helper started");
        // SIGSTOP freezes the helper before it can connect back, so the hub has to fall back to
        // playing in its own process.
        Sh("kill", "-STOP " + helper);
        try
        {
            WaitState(hub, m => Num(m, "time") > 3, "the film to play in the hub");
            Assert.Contains("starting the player's process", hub.Log);
            // The helper was started but never reported in, so there is a start message and no
            // "started" message.
            Assert.DoesNotContain("player process started", hub.Log);
        }
        finally { Sh("kill", "-KILL " + helper); }
    }

    private static int Helper(HubProcess hub) => Directory.GetDirectories("/proc")
        .Select(d => int.TryParse(Path.GetFileName(d), out var id) ? id : 0).FirstOrDefault(id =>
        {
            // /proc/id/cmdline holds the arguments separated by NUL bytes, so the \0 on both sides
            // match whole arguments: a --player argument, and this hub's own data directory. A
            // process that ends while being read raises IOException and is skipped.
            try { return id > 0 && File.ReadAllText($"/proc/{id}/cmdline") is var c && c.Contains("\0--player\0") && c.Contains("\0" + hub.DataDir + "\0"); }
            catch (IOException) { return false; }
        });

    [Fact]
    public void A_foreign_link_or_a_film_the_server_lacks_ends_in_an_error_and_no_window()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // A full URL on another host, which isn't a path on the server.
        hub.Event(new { ev = "player-open", url = "https://films.example.org/f1.mp4", title = "Elsewhere", session = 5 });
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "player-error") && Has(m, "session", 5) && Is(m, "message", "The player couldn't start: that isn't a link to the server's films")), "the foreign link's error");
        // A path of the right shape for a film id the server has no folder for.
        hub.Event(new { ev = "player-open", url = "/api/films/nothere/stream", title = "Missing", session = 6 });
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "player-error") && Has(m, "session", 6) && Is(m, "message", "This film couldn't be played.")), "the missing film's error");
        // The second open made a window before it failed, and that window reports itself closed
        // under session 6.
        WaitState(hub, m => Has(m, "closed", true) && Has(m, "session", 6), "the window to close");
        // No visible window with either title may remain.
        Assert.Equal("", X("search --onlyvisible --name \"^Missing\"").Trim());
        Assert.Equal("", X("search --onlyvisible --name \"^Elsewhere\"").Trim());
    }
}
