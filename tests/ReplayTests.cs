/*
 * Checks the background recorder, the saving of clips and the clip library by running the program
 * on the test X display. Each test writes settings into a fresh data dir, starts the program, and
 * watches its log, its page posts, its replay folder and its ffmpeg child processes. The recorder
 * keeps a rolling set of 2-second segments listed in segments.csv; saving joins whole segments
 * into an mp4 in the Videos clips folder. Quit ends each test the way a person would and reports
 * how many ffmpeg processes were left. The screen collection keeps these tests from running
 * alongside others that use the same display.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 12's jobs: the background recorder (ffmpeg's x11grab of the test run's X screen through the
/// ffmpeg stand-in), saved clips, away time, and the clip library. The screen and its idle time are the whole
/// X display's, so these run beside nothing else.</summary>
[Collection("screen")]
public class ReplayTests
{
    /// <summary>Light settings for a shared CI machine: H.264 at 720p and 30 fps. Never away (AwayAfterMinutes 0), as the
    /// test display may have had no input for the default 10 minutes, which would leave a clip short or empty.</summary>
    private static readonly Dictionary<string, object?> Light = new()
    {
        ["ReplayCodec"] = "H.264", ["ReplayResolution"] = "720p", ["ReplayFps"] = 30, ["ReplaySeconds"] = 15, ["AwayAfterMinutes"] = 0,
    };

    /// <summary>
    /// Starts with the recorder off, so the menu's Save item starts greyed out, and switches it on
    /// through Preferences.
    /// </summary>
    [Fact]
    public void Preferences_turns_the_recorder_on_and_the_menu_and_Preferences_say_what_it_records()
    {
        using var hub = new HubProcess();
        hub.WriteSettings(Light);
        try
        {
            hub.Start("--background").WaitReady();
            Assert.False(ReplaySaveEnabled(hub));
            // A second launch with --preferences, which the running program answers by opening its
            // settings window.
            hub.Run(["--preferences"]);
            WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")) || hub.Log.Contains("SettingsWindow.Open"), "Preferences");
            hub.Page("settings", new { type = "set", key = "ReplayEnabled", value = true });

            // At least two non-empty segment files show ffmpeg is actually writing, not just
            // started.
            WaitFor(() => Segments(hub).Count(f => new FileInfo(f).Length > 0) >= 2, "ffmpeg's rolling segments");
            WaitFor(() => ReplaySaveEnabled(hub), "the menu's Save instant replay");
            // The width is left open (\d+) because it follows the screen's aspect ratio; the
            // height comes from the 720p setting.
            Assert.Matches(@"instant replay: recording \d+×720 at 30 fps, H.264, the last 15 s", hub.Log);
            // The stand-in Windows has no global shortcut to give; Preferences says why.
            Assert.Contains("replay shortcut Alt+Shift+R: Windows or another program already uses that shortcut", hub.Log);
            // The settings page shows both what the recorder does and why the shortcut wasn't
            // given.
            WaitFor(() => hub.Posts("settings").Any(p => p.GetProperty("replay").GetProperty("describe").GetString()!.StartsWith("recording ")
                && p.GetProperty("replayHotkeyError").GetString() == "Windows or another program already uses that shortcut"), "Preferences to say so");
        }
        finally { Quit(hub); }
    }

    [Fact]
    public void Saving_from_the_menu_puts_about_the_last_N_seconds_in_the_clips_folder()
    {
        using var hub = new HubProcess();
        // Copies the light settings with the recorder switched on from the start.
        hub.WriteSettings(new(Light) { ["ReplayEnabled"] = true });
        try
        {
            hub.Start("--background").WaitReady();
            // Enough is recorded for the 15 s asked once nine segments are listed.
            WaitFor(() => Listed(hub) >= 9, "18 s of recording", 120);
            hub.Event(new { ev = "menu-click", id = "replay-save" });
            var clip = WaitForClip(hub);
            Assert.Matches(@"^Replay \d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d\.mp4$", Path.GetFileName(clip));
            // Whole 2-s segments: 15 s asked for gives 16.
            Assert.InRange(Duration(clip), 14.5, 18.5);
            Assert.Contains("instant replay: saved 16 s", hub.Log);
            // The notice is a window titled "Replay saved"; xdotool's exit code 0 means it was
            // found.
            WaitFor(() => X("xdotool", "search --name \"^Replay saved$\"").Code == 0, "the notice", 15);
        }
        finally { Quit(hub); }
    }

    [Fact]
    public void A_recorder_that_dies_is_started_again()
    {
        using var hub = new HubProcess();
        hub.WriteSettings(new(Light) { ["ReplayEnabled"] = true });
        try
        {
            hub.Start("--background").WaitReady();
            WaitFor(() => hub.Log.Contains("instant replay: recording"), "the recorder");
            // Single also checks that only one ffmpeg runs under the program before it is killed.
            var first = Ffmpegs(hub).Single();
            Process.GetProcessById(first).Kill();
            WaitFor(() => hub.Log.Contains("starting it again"), "the restart");
            // A different pid together with a second "recording" line in the log shows a true
            // restart and not the old process.
            WaitFor(() => Ffmpegs(hub).Any(p => p != first) && Regex(hub.Log, "instant replay: recording") == 2, "a new ffmpeg");
            // Quitting ends it with the program.
            Assert.Equal(0, Quit(hub));
        }
        finally { Quit(hub); }
    }

    [Fact]
    public void A_clip_saved_after_being_away_leaves_the_away_time_out()
    {
        using var hub = new HubProcess();
        // A 60 s buffer and a one-minute away time, so a whole minute of no input falls inside
        // what the clip could hold.
        hub.WriteSettings(new(Light) { ["ReplayEnabled"] = true, ["ReplaySeconds"] = 60, ["AwayAfterMinutes"] = 1 });
        try
        {
            hub.Start("--background").WaitReady();
            // A mouse move starts the idle clock from a known moment.
            X("xdotool", "mousemove 20 20");
            // A minute without input, then a move of the mouse: about 60 s were recorded before, 6 after.
            WaitFor(() => hub.Log.Contains("instant replay: away"), "the user to be away", 120);
            X("xdotool", "mousemove 200 200");
            WaitFor(() => hub.Log.Contains("instant replay: back"), "the user to be back", 20);
            Thread.Sleep(6000);
            hub.Event(new { ev = "menu-click", id = "replay-save" });
            // Without the away time the clip could reach 60 s; with it dropped, only about 6 s
            // after coming back remain, and the 2–13 s range allows for whole segments.
            Assert.InRange(Duration(WaitForClip(hub)), 2, 13);
        }
        finally { Quit(hub); }
    }

    [Fact]
    public void The_clip_library_lists_renames_sends_shows_and_deletes_clips()
    {
        using var hub = new HubProcess();
        var opened = Path.Combine(hub.Home, "opened");
        Directory.CreateDirectory(Path.Combine(hub.Home, "bin"));
        // An xdg-open script under the home's bin that appends its argument to the opened file, so
        // revealing the folder can be checked.
        File.WriteAllText(Path.Combine(hub.Home, "bin", "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        Process.Start("chmod", "+x " + Path.Combine(hub.Home, "bin", "xdg-open"))!.WaitForExit();
        var folder = Directory.CreateDirectory(Path.Combine(hub.Home, "Videos", "AC-Server Hub")).FullName;
        var clip = Path.Combine(folder, "Replay 2024-05-01 20.15.07.mp4");
        // A 3-second 320x240 clip, already in the clips folder before the program starts.
        X("ffmpeg", $"-v error -f lavfi -i testsrc2=size=320x240:rate=30 -t 3 -c:v libx264 -pix_fmt yuv420p \"{clip}\"");
        File.SetLastWriteTimeUtc(clip, DateTime.UtcNow.AddMinutes(-1));
        hub.Start("--clips").WaitReady();
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "clips")), "the clips window");
        hub.Page("clips", new { type = "ready" });

        // Waits for a state whose clip has a thumbnail name, then requires exactly one clip.
        var listed = WaitState(hub, s => s.Clips().Any(c => c.GetProperty("thumb").ValueKind == JsonValueKind.String)).Clips().Single();
        Assert.Equal(3, listed.GetProperty("duration").GetDouble(), 1);
        Assert.Equal(320, listed.GetProperty("width").GetInt32());
        Assert.Equal(new FileInfo(clip).Length, listed.GetProperty("size").GetInt64());
        using (var web = new System.Net.WebClient())
        {
            // The program's local web server writes its port into Browser/port.
            var port = File.ReadAllText(Path.Combine(hub.DataDir, "Browser", "port")).Trim();
            // The first two bytes of a JPEG are FF D8, so this checks that a real JPEG is served
            // at the thumbnail URL.
            Assert.Equal(0xFF_D8, web.DownloadData($"http://127.0.0.1:{port}/media/clips/thumbs/{listed.GetProperty("thumb").GetString()}") is var jpg ? jpg[0] << 8 | jpg[1] : 0);
        }

        var name = Path.GetFileName(clip);
        // The slash in "a/b" is one of the characters a file name can't have.
        hub.Page("clips", new { type = "rename", name, title = "a/b" });
        WaitState(hub, s => s.GetProperty("message").GetString() == "A name can't have any of these: \\ / : * ? \" < > |");
        hub.Page("clips", new { type = "rename", name, title = "Best lap" });
        WaitState(hub, s => s.Clips().Any(c => c.GetProperty("name").GetString() == "Best lap.mp4"));
        // Renaming renames the file on disk and keeps the .mp4 extension.
        Assert.True(File.Exists(Path.Combine(folder, "Best lap.mp4")));

        // Through the Explorer stand-in ("Open the folder" is Mono's shell-open, which fails: README).
        hub.Page("clips", new { type = "reveal", name = "Best lap.mp4" });
        WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == folder, "the folder to be shown");
        hub.Page("clips", new { type = "send", name = "Best lap.mp4" });
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "send")), "the Send window");
        hub.Page("send", new { type = "ready" });
        WaitFor(() => hub.Posts("send").Any(p => p.GetProperty("files").EnumerateArray().Any(f => f.GetProperty("name").GetString() == "Best lap.mp4")), "the Send window with the clip");
        hub.Page("clips", new { type = "delete", name = "Best lap.mp4" });
        // The state list empties once the clip is deleted.
        WaitState(hub, s => !s.Clips().Any());
        Assert.False(File.Exists(Path.Combine(folder, "Best lap.mp4")));

        // The menu, a second launch's --clips and Preferences bring the open window forward.
        hub.Event(new { ev = "menu-click", id = "clips" });
        hub.Run(["--clips"]);
        hub.Run(["--preferences"]);
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")) || hub.Log.Contains("SettingsWindow.Open"), "Preferences");
        hub.Page("settings", new { type = "show-clips" });
        // The menu click, the second --clips launch and the settings page's show-clips each bring
        // the open window forward, giving three focus commands.
        WaitFor(() => hub.Received().Count(m => Is(m, "cmd", "window-focus") && Is(m, "id", "clips")) == 3, "the clips window to come forward three times");
    }

    private static JsonElement WaitState(HubProcess hub, Func<JsonElement, bool> match)
    {
        JsonElement found = default;
        // Looks only at the latest clips state, and keeps the matched state in found so it can be
        // returned.
        WaitFor(() => hub.Posts("clips").Where(p => Is(p, "type", "state")).LastOrDefault() is { ValueKind: JsonValueKind.Object } s && match(found = s), "the clips window's state");
        return found;
    }

    /// <summary>Whether the menu's "Save instant replay" can be clicked.</summary>
    private static bool ReplaySaveEnabled(HubProcess hub)
    {
        // Reads the latest menu and flattens its submenus, so the Save item is found at any depth.
        var item = hub.Received().Last(m => Is(m, "type", "menu")).GetProperty("items").EnumerateArray()
            .SelectMany(Items).First(i => Is(i, "id", "replay-save"));
        // An item without an enabled field counts as clickable.
        return !item.TryGetProperty("enabled", out var enabled) || enabled.GetBoolean();
    }

    /// <summary>
    /// An object that has items is replaced by its children, taken recursively; anything else is
    /// kept as a leaf.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("items", out var sub) ? sub.EnumerateArray().SelectMany(Items) : [e];

    /// <summary>
    /// An empty list until the replay folder exists, so polling can start before ffmpeg does.
    /// </summary>
    private static string[] Segments(HubProcess hub) =>
        Directory.Exists(Path.Combine(hub.DataDir, "replay")) ? Directory.GetFiles(Path.Combine(hub.DataDir, "replay"), "seg*.ts", SearchOption.AllDirectories) : [];

    /// <summary>
    /// Adds up the lines of every segments.csv; one line is taken as one listed segment, which
    /// gives the count of 2-second pieces.
    /// </summary>
    private static int Listed(HubProcess hub) =>
        Directory.Exists(Path.Combine(hub.DataDir, "replay"))
            ? Directory.GetFiles(Path.Combine(hub.DataDir, "replay"), "segments.csv", SearchOption.AllDirectories).Sum(f => File.ReadAllLines(f).Length) : 0;

    private static string WaitForClip(HubProcess hub)
    {
        var folder = Path.Combine(hub.Home, "Videos", "AC-Server Hub");
        // Exactly one mp4 together with the "saved" log line means the clip is finished, not still
        // being written.
        WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.mp4").Length == 1 && hub.Log.Contains("instant replay: saved"), "the clip", 30);
        return Directory.GetFiles(folder, "*.mp4").Single();
    }

    private static double Duration(string file) =>
        double.Parse(X("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"").Output.Trim(), CultureInfo.InvariantCulture);

    private static int Regex(string text, string pattern) => System.Text.RegularExpressions.Regex.Matches(text, pattern).Count;

    /// <summary>The program's ffmpeg processes (the stand-in becomes ffmpeg in the same process).</summary>
    private static List<int> Ffmpegs(HubProcess hub) => Directory.GetDirectories("/proc")
        .Select(d => int.TryParse(Path.GetFileName(d), out var id) ? id : 0).Where(id => id > 0)
        .Where(id =>
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{id}/stat");
                // In /proc/id/stat the name in parentheses is followed by the state and then the
                // parent pid. Cutting at the last ')' plus 2 skips a name that holds ')' itself.
                // For "812 (ffmpeg) S 700 ...", the rest is "S 700 ...", and field 1 is "700",
                // which must be the program's pid.
                return stat.Contains("(ffmpeg)") && stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1] == hub.Process!.Id.ToString();
            }
            catch (IOException) { return false; }
        }).ToList();

    /// <summary>Quits as a person would, which ends ffmpeg with the recorder; the ffmpegs left running are
    /// ended here and counted.</summary>
    private static int Quit(HubProcess hub)
    {
        // Nothing to do when the program never started or has already exited; this lets the
        // finally blocks call Quit again.
        if (hub.Process is not { HasExited: false }) return 0;
        // The ffmpeg processes are taken before quitting, since they can't be found by their
        // parent once it has gone.
        var ffmpegs = Ffmpegs(hub);
        hub.Event(new { ev = "menu-click", id = "quit" });
        hub.Process.WaitForExit(30000);
        var left = 0;
        foreach (var id in ffmpegs)
            try { Process.GetProcessById(id).Kill(); left++; } catch (ArgumentException) { } catch (InvalidOperationException) { }
        return left;
    }

    private static (int Code, string Output) X(string file, string args)
    {
        // Only standard output is redirected; the exit code is returned as well, for callers that
        // test whether something was found.
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}

/// <summary>
/// Lets the clip tests write state.Clips() for the clips array of a clips window state.
/// </summary>
internal static class ClipsState
{
    public static IEnumerable<JsonElement> Clips(this JsonElement state) => state.GetProperty("clips").EnumerateArray();
}
