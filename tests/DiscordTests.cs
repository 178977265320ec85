/*
 * Drives the desktop program end to end against a separate Discord process started from
 * stubs/discord, checking the activities it sets, the party and join secret it advertises, and how
 * it answers join requests and joins. Each test starts a HubProcess and a DiscordStandIn that
 * share one TMPDIR, so the program's pipe client finds that process. The tests then send page
 * events and flip Preferences switches, and poll the commands.jsonl file that Commands reads.
 * WaitActivity looks only at the newest SET_ACTIVITY, so each step waits for the state it expects
 * rather than counting commands.
 */
using System.Diagnostics;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;
using static HubDesktop.Tests.DiscordTests;

namespace HubDesktop.Tests;

/// <summary>Issue 8's jobs: Discord presence, parties and joins, against the Discord client stand-in.</summary>
public class DiscordTests
{
    /// <summary>
    /// The steps depend on their order, because each switch is turned off before the next item is
    /// sent and would otherwise hide it.
    /// </summary>
    [Fact]
    public void A_film_YouTube_and_music_show_with_their_times_and_each_switch_takes_away_what_it_covers()
    {
        // The DiscordStandIn is made before Start because OwnTmp writes TMPDIR into hub.Env, and
        // Run copies Env into the environment only at launch.
        using var hub = new HubProcess();
        using var discord = new DiscordStandIn(hub);
        // Set posts to the settings page, so the settings window must be open before any switch is
        // flipped.
        hub.Start("--preferences").WaitReady();
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")), "Preferences");

        // A ten-minute film in the server's data, opened as the page opens it: with the server's description.
        var dir = Directory.CreateDirectory(Path.Combine(hub.ServerData, "films", "heat")).FullName;
        // Generates a 600-second test pattern at one frame per second and 64x36, so it is written
        // quickly; WaitForExit makes sure the file is complete before the server is asked for it.
        using (var ffmpeg = Process.Start("ffmpeg", $"-nostdin -v error -f lavfi -i testsrc=size=64x36:rate=1:duration=600 -pix_fmt yuv420p {dir}/film.mp4")!)
            ffmpeg.WaitForExit();
        // The title, subtitle and duration here become the activity's details, its state and its
        // 600-second span.
        File.WriteAllText(Path.Combine(dir, "info.json"), """{"title":"Heat","subtitle":"1995","duration":600}""");
        using (var http = new HttpClient())
        {
            // The server's reply for the film is itself sent as the player-open event, with ev and
            // session added.
            var open = JsonSerializer.Deserialize<Dictionary<string, object>>(http.GetStringAsync(new Uri(hub.Server, "/api/films/heat")).Result)!;
            open["ev"] = "player-open";
            open["session"] = 1;
            hub.Event(open);
        }
        // In Discord's activity types 3 is Watching, 2 Listening and 0 Playing.
        var film = discord.WaitActivity(a => Type(a) == 3 && Text(a, "details") == "Heat", "the film");
        Assert.Equal("1995", Text(film, "state"));
        // Span is end minus start in seconds, so 600 matches the duration in info.json.
        Assert.Equal(600, Span(film));

        // Turning DiscordWatching off must clear the activity (a JSON null) while the film is
        // still open.
        Set(hub, "DiscordWatching", false);
        discord.WaitActivity(a => a.ValueKind == JsonValueKind.Null, "the film to go");
        // The player is closed and its closed state awaited before the next event, so the film is
        // no longer what is playing.
        hub.Event(new { ev = "player-command", cmd = "close" });
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "player-state") && m.TryGetProperty("closed", out var c) && c.GetBoolean()), "the film to close");
        // A live video: the page knows no length.
        hub.Event(new { ev = "now-playing", kind = "youtube", title = "Cats", subtitle = "A channel", durationMs = (double?)null, positionMs = 5000 });
        // durationMs is null here, so the timestamps carry a start and no end.
        var video = discord.WaitActivity(a => Type(a) == 3 && Text(a, "details") == "Cats", "the video");
        Assert.False(video.GetProperty("timestamps").TryGetProperty("end", out _));
        Set(hub, "DiscordYouTube", false);
        discord.WaitActivity(a => a.ValueKind == JsonValueKind.Null, "the video to go");

        // A duration of 448000 ms gives an end 448 s after the start.
        hub.Event(new { ev = "now-playing", kind = "music", title = "Blue Monday", subtitle = "New Order", durationMs = 448000, positionMs = 30000 });
        var song = discord.WaitActivity(a => Type(a) == 2 && Text(a, "details") == "Blue Monday", "the song");
        Assert.Equal("New Order", Text(song, "state"));
        Assert.Equal(448, Span(song));
        // DiscordTimes off drops the timestamps but keeps the song showing.
        Set(hub, "DiscordTimes", false);
        discord.WaitActivity(a => Type(a) == 2 && !a.TryGetProperty("timestamps", out _), "the song without times");
        // DiscordTitles off replaces the title and artist with the fixed "Music" and "Music
        // Player".
        Set(hub, "DiscordTitles", false);
        discord.WaitActivity(a => Type(a) == 2 && Text(a, "details") == "Music" && Text(a, "state") == "Music Player", "the song without its title");
        // DiscordMusic off clears the activity; turning it back on must bring the song back with
        // no new now-playing event.
        Set(hub, "DiscordMusic", false);
        discord.WaitActivity(a => a.ValueKind == JsonValueKind.Null, "the song to go");
        Set(hub, "DiscordMusic", true);
        discord.WaitActivity(a => Type(a) == 2, "the song again");

        // Off clears the profile and lets go of Discord: a new track sends nothing more.
        Set(hub, "DiscordPresence", false);
        // DiscordPresence off must first set a null activity, and only then write the log line.
        discord.WaitActivity(a => a.ValueKind == JsonValueKind.Null, "the status to clear");
        WaitFor(() => hub.Log.Contains("discord: status cleared"), "the log");
        // Counts the SET_ACTIVITY commands sent so far, so the check below can see whether any
        // more are sent.
        var sent = discord.Commands("SET_ACTIVITY").Count;
        hub.Event(new { ev = "now-playing", kind = "music", title = "Atmosphere", positionMs = 0 });
        // A command that is never sent cannot be waited for, so a fixed pause gives the program
        // time to send one if it would.
        Thread.Sleep(3000);
        Assert.Equal(sent, discord.Commands("SET_ACTIVITY").Count);
    }

    /// <summary>Only the Hub's own games (the launcher's, Hub: true) go to the profile: Discord finds the
    /// programs on this PC itself, so a game of the games list doesn't take the place of the music.</summary>
    [Fact]
    public void A_game_of_the_games_list_is_left_to_Discord_and_the_music_keeps_showing()
    {
        using var hub = new HubProcess();
        using var discord = new DiscordStandIn(hub);
        // RunGame copies /bin/sleep under Home and runs it for 300 s; the finally kills it because
        // HubProcess.Dispose does not.
        using var game = hub.RunGame(Path.Combine("Games", "racer"));
        try
        {
            // This goes into settings.json before Start, so the program knows the game from its
            // first run.
            hub.WriteSettings(new() { ["RegisteredGames"] = new[] { new { Exe = game.StartInfo.FileName, Name = "racer" } } });
            hub.Start().WaitReady();
            // The song is sent only after the log shows the game being played, so the check covers
            // a game that is running.
            WaitFor(() => hub.Log.Contains("playing racer"), "the game to be played");
            hub.Event(new { ev = "now-playing", kind = "music", title = "Blue Monday", positionMs = 0 });
            discord.WaitActivity(a => Type(a) == 2, "the song");
            // Checks every SET_ACTIVITY sent, not only the last, for type 0.
            Assert.DoesNotContain(discord.Commands("SET_ACTIVITY"), c => Type(c.GetProperty("args").GetProperty("activity")) == 0);
        }
        finally { game.Kill(); }
    }

    /// <summary>A game the launcher plays is "Playing ..." with its system's badge; the page's party adds its size
    /// and the join code the server gave; the switches take away what they cover, and the game's end all of it.</summary>
    [Fact]
    public void A_launched_game_shows_as_playing_with_its_party_and_the_servers_join_code()
    {
        // discord is set in the callback given to GamesTests.Hub; standIn then owns its disposal.
        DiscordStandIn? discord = null;
        using var games = GamesTests.Hub(hub => discord = new DiscordStandIn(hub));
        using var standIn = discord!;
        File.WriteAllText(Path.Combine(games.ServerData, "parties.json"), """{"r-1":{"members":["demo","guest"],"max":4}}""");
        GamesTests.ServerFile(games, "games/gc1/Game.iso", GamesTests.Disc);
        var start = GamesTests.Gc("gc1");
        start["name"] = "Pikmin";
        GamesTests.Play(games, "start", start);
        // Waits up to 60 s instead of WaitActivity's default 30.
        var playing = standIn.WaitActivity(a => Type(a) == 0, "the game", 60);
        Assert.Equal("Pikmin", Text(playing, "details"));
        Assert.Equal("GameCube · Dolphin", Text(playing, "state"));
        // The large image's URL ends with the system's badge.
        Assert.EndsWith("/discord/gamecube.png", Text(playing.GetProperty("assets"), "large_image"));
        // A room that can't be a path segment is no party: nothing is asked of the server.
        games.Event(new { ev = "party-state", room = "../r-1", size = 2, max = 4 });
        // The same room with a valid name and a gameId is the one that must produce the party.
        games.Event(new { ev = "party-state", room = "r-1", size = 2, max = 4, gameId = "gc1" });
        // The activity counts as the party once it carries secrets.
        var party = standIn.WaitActivity(a => a.TryGetProperty("secrets", out _), "the party and its join secret");
        // The party size is the JSON array [size, max], so 2 of 4 reads as "[2,4]".
        Assert.Equal("[2,4]", party.GetProperty("party").GetProperty("size").GetRawText());
        var parties = JsonDocument.Parse(File.ReadAllText(Path.Combine(games.ServerData, "parties.json"))).RootElement;
        // The join secret must be the discordCode the server stored for r-1 in parties.json.
        Assert.Equal(Text(parties.GetProperty("r-1"), "discordCode"), Text(party.GetProperty("secrets"), "join"));
        Assert.DoesNotContain("no join code", games.Log);
        // Opens Preferences from the menu, because Set posts to the settings page.
        games.Event(new { ev = "menu-click", id = "preferences" });
        WaitFor(() => games.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")), "Preferences");
        // DiscordJoin off keeps the game showing but drops its secrets.
        Set(games, "DiscordJoin", false);
        standIn.WaitActivity(a => Type(a) == 0 && !a.TryGetProperty("secrets", out _), "the party without its join secret");
        // DiscordGames off clears the activity, and turning it back on restores the game while it
        // still runs.
        Set(games, "DiscordGames", false);
        standIn.WaitActivity(a => a.ValueKind == JsonValueKind.Null, "the game to go");
        Set(games, "DiscordGames", true);
        standIn.WaitActivity(a => Type(a) == 0, "the game again");
        // Stopping the game clears the whole status.
        GamesTests.Play(games, "stop");
        standIn.WaitActivity(a => a.ValueKind == JsonValueKind.Null, "the status to clear");
    }

    [Fact]
    public void Without_Discord_the_program_goes_on_and_connects_once_Discord_runs()
    {
        using var hub = new HubProcess();
        // Only the TMPDIR is set, so the program starts with no Discord process on its pipe path.
        DiscordStandIn.OwnTmp(hub);
        hub.Start().WaitReady();
        hub.Event(new { ev = "now-playing", kind = "music", title = "Blue Monday", positionMs = 0 });
        // The first look for Discord is 5 s after start; the page is still answered meanwhile.
        Thread.Sleep(8000);
        // A menu click that is answered shows the program is not held up by the missing Discord.
        hub.Event(new { ev = "menu-click", id = "toggle-sidebar" });
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "toggle-sidebar")), "the menu to work");
        Assert.DoesNotContain("discord: connected", hub.Log);
        // Starts Discord late; the program must find it on a later retry, within 40 s, and send
        // the song it was given earlier.
        using var discord = new DiscordStandIn(hub);
        discord.WaitActivity(a => Text(a, "details") == "Blue Monday", "the retry to find Discord", 40);
    }

    /// <summary>
    /// Returns null for a null activity or one with no type, so comparisons such as Type(a) == 2
    /// are false instead of throwing.
    /// </summary>
    private static int? Type(JsonElement a) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty("type", out var t) ? t.GetInt32() : null;
    /// <summary>
    /// Returns null when the element is not an object or the property is missing or not a string.
    /// </summary>
    internal static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Expects both timestamps to be present; it is only called on activities that have an end.
    /// </summary>
    private static long Span(JsonElement a) =>
        a.GetProperty("timestamps").GetProperty("end").GetInt64() - a.GetProperty("timestamps").GetProperty("start").GetInt64();
    /// <summary>
    /// Reads the count from the newest join-requests message, or -1 before any has come, so a wait
    /// for 0 cannot pass too early.
    /// </summary>
    internal static int Waiting(HubProcess hub) =>
        hub.Received().LastOrDefault(m => Is(m, "type", "join-requests")) is { ValueKind: JsonValueKind.Object } m ? m.GetProperty("count").GetInt32() : -1;

    /// <summary>Flips a switch in Preferences, as its page does.</summary>
    private static void Set(HubProcess hub, string key, bool value)
    {
        // The browser process writes its control port to this file under the program's data dir.
        var port = File.ReadAllText(Path.Combine(hub.DataDir, "Browser", "port")).Trim();
        using var http = new HttpClient();
        // EnsureSuccessStatusCode fails the test if the reply is not a success.
        http.PostAsync($"http://127.0.0.1:{port}/page/settings", new StringContent(JsonSerializer.Serialize(new { type = "set", key, value }))).Result.EnsureSuccessStatusCode();
    }

    /// <summary>stubs/discord on the program's own TMPDIR, where its pipe client looks, so runs side by side don't meet.</summary>
    internal sealed class DiscordStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly string _dir;

        public DiscordStandIn(HubProcess hub)
        {
            // Lives under Home, so the directory goes when HubProcess.Dispose deletes Home.
            _dir = Path.Combine(hub.Home, "discord");
            // Runs with the program's own TMPDIR, where the program's pipe client looks.
            var tmp = OwnTmp(hub);
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "stubs", "discord", "bin", "Debug", "net48", "Discord.exe")}\" --dir \"{_dir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            _process = Process.Start(psi)!;
            // The process writes its port file once it is ready to take /dispatch posts.
            WaitFor(() => File.Exists(Path.Combine(_dir, "port")), "the Discord stand-in");
        }

        /// <summary>Gives the program its own TMPDIR; set before it starts.</summary>
        public static string OwnTmp(HubProcess hub) =>
            hub.Env["TMPDIR"] = Directory.CreateDirectory(Path.Combine(hub.Home, "tmp")).FullName;

        public List<JsonElement> Commands(string cmd)
        {
            var path = Path.Combine(_dir, "commands.jsonl");
            // Before the first command the file does not exist, and that reads as no commands.
            if (!File.Exists(path)) return [];
            // FileShare.ReadWrite lets this read go on while the process keeps appending to the
            // file.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return JsonLines(new StreamReader(file).ReadToEnd()).Where(c => Text(c, "cmd") == cmd).ToList();
        }

        /// <summary>Waits until the last activity set is the one asked for.</summary>
        public JsonElement WaitActivity(Func<JsonElement, bool> match, string what, int seconds = 30)
        {
            // last is assigned inside the predicate, so what is returned is the activity that
            // matched.
            JsonElement last = default;
            // Only the newest SET_ACTIVITY is tested, so a matching activity that was later
            // replaced does not count.
            WaitFor(() => Commands("SET_ACTIVITY").LastOrDefault() is { ValueKind: JsonValueKind.Object } c
                && match(last = c.GetProperty("args").GetProperty("activity")), what, seconds);
            return last;
        }

        public void Dispatch(string evt, object data)
        {
            using var http = new HttpClient();
            // Posts the event name and its data, which the process then sends to the program as if
            // it came from Discord.
            http.PostAsync($"http://127.0.0.1:{File.ReadAllText(Path.Combine(_dir, "port"))}/dispatch",
                new StringContent(JsonSerializer.Serialize(new { evt, data }))).Result.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has already exited; the wait
            // then allows up to 5 s for it to end.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.WaitForExit(5000);
        }
    }
}

/// <summary>Issue 8's jobs that show notices: they share the screen with the other pop-up tests.</summary>
[Collection("notification popups")]
public class DiscordNoticeTests
{
    [Fact]
    public void A_join_request_pops_up_a_notice_whose_Accept_invites_and_the_party_ending_declines_the_rest()
    {
        using var hub = new HubProcess();
        using var discord = new DiscordStandIn(hub);
        hub.Start("--background").WaitReady();
        // A party of one in room r-1 gives the join request something to ask for.
        hub.Event(new { ev = "party-state", room = "r-1", size = 1, max = 4 });
        // The request is sent only after the program's log shows it connected to Discord.
        WaitFor(() => hub.Log.Contains("discord: connected"), "Discord");
        // With a global_name given, the notice title uses "Bob"; the second request has only a
        // username, so its title is "cy".
        discord.Dispatch("ACTIVITY_JOIN_REQUEST", new { user = new { id = "4242", username = "bob", global_name = "Bob" } });
        WaitFor(() => Waiting(hub) == 1, "the count of waiting requests");
        // button: true clicks the notice's bottom row, which is its Accept.
        ClickNotice("Bob wants to join on Discord", button: true);
        WaitFor(() => discord.Commands("SEND_ACTIVITY_JOIN_INVITE").Any(c => Text(c.GetProperty("args"), "user_id") == "4242"), "the invite");
        WaitFor(() => Waiting(hub) == 0, "no waiting requests");

        // A click on the notice's text only brings the app forward; the party ending declines the request.
        discord.Dispatch("ACTIVITY_JOIN_REQUEST", new { user = new { id = "77", username = "cy" } });
        WaitFor(() => Waiting(hub) == 1, "the second request");
        ClickNotice("cy wants to join on Discord", button: false);
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the app to come forward");
        // A party-state event with no room ends the party, which must decline the waiting request.
        hub.Event(new { ev = "party-state" });
        WaitFor(() => discord.Commands("CLOSE_ACTIVITY_REQUEST").Any(c => Text(c.GetProperty("args"), "user_id") == "77"), "the request to close");
        WaitFor(() => Waiting(hub) == 0, "no waiting requests");
        // Clicking the second notice's text must not have sent an invite.
        Assert.Single(discord.Commands("SEND_ACTIVITY_JOIN_INVITE"));
    }

    [Fact]
    public void Preferences_list_the_join_requests_whose_Decline_closes_one_and_Accept_invites_the_other()
    {
        using var hub = new HubProcess();
        using var discord = new DiscordStandIn(hub);
        hub.Start("--preferences").WaitReady();
        hub.Event(new { ev = "party-state", room = "r-1", size = 1, max = 4 });
        WaitFor(() => hub.Log.Contains("discord: connected"), "Discord");
        discord.Dispatch("ACTIVITY_JOIN_REQUEST", new { user = new { id = "4242", username = "bob", global_name = "Bob" } });
        discord.Dispatch("ACTIVITY_JOIN_REQUEST", new { user = new { id = "77", username = "cy" } });
        // Both requests are listed in the order they arrived.
        WaitFor(() => Requests(hub).SequenceEqual(["Bob", "cy"]), "both requests in Preferences");
        WaitFor(() => Xdo("search --onlyvisible --name \"^Bob wants to join on Discord$\"").Length > 0, "Bob's notice");

        // Declining from Preferences must close the request and also take down its notice.
        hub.Page("settings", new { type = "discord-join", id = "4242", accept = false });
        WaitFor(() => discord.Commands("CLOSE_ACTIVITY_REQUEST").Any(c => Text(c.GetProperty("args"), "user_id") == "4242"), "Bob's request to close");
        WaitFor(() => Requests(hub).SequenceEqual(["cy"]), "cy left listed");
        WaitFor(() => Xdo("search --onlyvisible --name \"^Bob wants to join on Discord$\"").Length == 0, "Bob's notice to close");

        // An id that no request has must send nothing; the single invite and single close at the
        // end confirm it.
        hub.Page("settings", new { type = "discord-join", id = "999", accept = true });
        hub.Page("settings", new { type = "discord-join", id = "77", accept = true });
        WaitFor(() => discord.Commands("SEND_ACTIVITY_JOIN_INVITE").Any(c => Text(c.GetProperty("args"), "user_id") == "77"), "cy's invite");
        WaitFor(() => Requests(hub).Count == 0, "nobody waiting");
        Assert.Single(discord.Commands("SEND_ACTIVITY_JOIN_INVITE"));
        Assert.Single(discord.Commands("CLOSE_ACTIVITY_REQUEST"));
    }

    /// <summary>The names Preferences' newest state lists as asking to join.</summary>
    private static List<string> Requests(HubProcess hub) => hub.Received()
        .Where(m => Is(m, "cmd", "window-post") && Is(m, "id", "settings"))
        .Select(m => JsonDocument.Parse(m.GetProperty("json").GetString()!).RootElement)
        .LastOrDefault(s => Is(s, "type", "state")) is { ValueKind: JsonValueKind.Object } state
        ? [.. state.GetProperty("discord").GetProperty("requests").EnumerateArray().Select(r => Text(r, "name")!)] : [];

    [Fact]
    public void A_join_secret_is_redeemed_at_the_server_and_takes_the_user_into_the_room_and_a_bad_one_cannot_join()
    {
        using var hub = new HubProcess();
        using var discord = new DiscordStandIn(hub);
        File.WriteAllText(Path.Combine(hub.ServerData, "parties.json"), """{"r-2":{"members":["demo"],"max":4,"discordCode":"s3cret"}}""");
        hub.Start("--background").WaitReady();
        // Signs in as demo before any join secret arrives.
        hub.SignIn();
        WaitFor(() => hub.Log.Contains("discord: connected"), "Discord");
        // A secret that matches no room must show a "Couldn't join" notice.
        discord.Dispatch("ACTIVITY_JOIN", new { secret = "wrong" });
        WaitFor(() => Xdo("search --onlyvisible --name \"^Couldn't join$\"").Length > 0, "the notice that it couldn't join");
        discord.Dispatch("ACTIVITY_JOIN", new { secret = "s3cret" });
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "join-party")), "the join");
        // Exactly one join-party, for room r-2, so the wrong secret caused none.
        Assert.Equal(["r-2"], hub.Received().Where(m => Is(m, "type", "join-party")).Select(m => Text(m, "room")));
        Assert.Contains(hub.Received(), m => Is(m, "cmd", "main-show"));
    }

    /// <summary>Clicks the notice with this title: its button (the pop-up's bottom row) or its text.</summary>
    private static void ClickNotice(string title, bool button)
    {
        var shell = "";
        // getwindowgeometry --shell prints X=, Y=, WIDTH= and HEIGHT= lines; the wait goes on
        // until the notice is shown and HEIGHT is printed.
        WaitFor(() => (shell = Xdo($"search --onlyvisible --name \"^{title}$\" getwindowgeometry --shell")).Contains("HEIGHT="), "the notice " + title, 20);
        var g = shell.Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
        // Clicks at the middle of the width, 27 px above the bottom for the button or 20 px below
        // the top for the text: Y=100 and HEIGHT=120 give y 193 or 120.
        Xdo($"mousemove {g["X"] + g["WIDTH"] / 2} {g["Y"] + (button ? g["HEIGHT"] - 27 : 20)} click 1");
    }

    private static string Xdo(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // All output is read before WaitForExit, so a full pipe cannot hold up the tool; only
        // stdout is returned.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
