/*
 * Drives the Preferences window through the same HTTP endpoint settings.html posts to, on the port
 * the browser side writes into its data folder. It reads back the states sent to the window,
 * settings.json and the messages the main page received. Loaded must run before Page, since it
 * waits for the window and sends the ready that brings the first state. Tests cover opening,
 * switches and their limits, system registrations, the server address, refusal of bad input, and
 * the games list with game detection. The tray test docks the icon in trayer.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 4's jobs: the Preferences window, driven with the messages settings.html posts, and the games list.</summary>
public class SettingsTests
{
    /// <summary>Posts a message as the page's hub.post does (the browser stand-in's POST /page/settings).</summary>
    private static void Page(HubProcess hub, object message)
    {
        // The browser side writes its listening port into this file, so the test reads it on every
        // call.
        var port = File.ReadAllText(Path.Combine(hub.DataDir, "Browser", "port")).Trim();
        using var http = new HttpClient();
        // Blocks on the POST and needs 200 OK, which only shows the message was taken in, not that
        // it was applied.
        Assert.Equal(HttpStatusCode.OK, http.PostAsync($"http://127.0.0.1:{port}/page/settings", new StringContent(JsonSerializer.Serialize(message))).Result.StatusCode);
    }

    /// <summary>The states the window was sent, oldest first.</summary>
    private static List<JsonElement> States(HubProcess hub) => hub.Received()
        .Where(m => Is(m, "cmd", "window-post") && Is(m, "id", "settings"))
        .Select(m => JsonDocument.Parse(m.GetProperty("json").GetString()!).RootElement.Clone()).ToList();

    /// <summary>The newest state that matches, among those sent after the first <paramref name="after"/>.</summary>
    private static JsonElement WaitState(HubProcess hub, Func<JsonElement, bool> match, string what, int after = 0)
    {
        // Skipping the first after states keeps a state sent before some step from matching a
        // condition meant for the state after it.
        WaitFor(() => States(hub).Skip(after).Any(match), what, 30);
        return States(hub).Skip(after).Last(match);
    }

    /// <summary>
    /// Reads settings.json fresh on every call, so WaitFor can poll it until a change is written.
    /// </summary>
    private static JsonElement Saved(HubProcess hub) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(hub.DataDir, "settings.json"))).RootElement.Clone();

    /// <summary>Waits for the window the launch's --preferences opened, and loads its page.</summary>
    private static HubProcess Loaded(HubProcess hub)
    {
        hub.WaitReady();
        // The window must exist before the page's ready means anything, so the ready goes out only
        // after window-open.
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")), "the Preferences window");
        Page(hub, new { type = "ready" });
        WaitState(hub, s => Is(s, "type", "state"), "the page's state");
        return hub;
    }

    private static int Focused(HubProcess hub) => hub.Received().Count(m => Is(m, "cmd", "window-focus") && Is(m, "id", "settings"));

    /// <summary>
    /// Preferences must open one window only, whether from the launch, the menu or a second launch;
    /// repeats just focus it. The "preferences games" command must also move it to the games page.
    /// </summary>
    [Fact]
    public void Preferences_opens_once_from_the_launch_the_menu_a_second_launch_and_the_command_on_the_asked_page()
    {
        using var hub = Loaded(new HubProcess().Start("--preferences"));
        hub.Event(new { ev = "menu-click", id = "preferences" });
        WaitFor(() => Focused(hub) == 1, "the menu to focus the window");
        Assert.Equal(0, hub.Run(["--preferences"]).Process.ExitCode);
        WaitFor(() => Focused(hub) == 2, "a second launch to focus the window");
        // Sends the command text straight to the running instance for this data dir, as a second
        // launch would.
        Assert.True(SingleInstance.TrySend(hub.DataDir, "preferences games"));
        WaitState(hub, s => s.GetProperty("goTo") is { ValueKind: JsonValueKind.Object } go && Is(go, "page", "games"), "the games page");
        // After every kind of request, the window was still opened only once.
        Assert.Single(hub.Received(), m => Is(m, "cmd", "window-open") && Is(m, "id", "settings"));
        // Once the user closed it, it opens anew.
        hub.Event(new { ev = "window-closed", id = "settings" });
        hub.Event(new { ev = "menu-click", id = "preferences" });
        WaitFor(() => hub.Received().Count(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")) == 2, "the window opened again");
    }

    /// <summary>
    /// Checks that each switch is saved and reaches the page, that numbers are held in range, and
    /// that call-layout patches keep known keys only.
    /// </summary>
    [Fact]
    public void Switches_are_saved_and_applied()
    {
        using var hub = new HubProcess();
        // Written before start so there is a tab order for the reset to clear.
        hub.WriteSettings(new() { ["TabOrder"] = new[] { "music", "home" } });
        Loaded(hub.Start("--preferences"));
        Page(hub, new { type = "set", key = "AutoUpdate", value = false });
        WaitState(hub, s => !s.GetProperty("settings").GetProperty("autoUpdate").GetBoolean(), "AutoUpdate off on the page");
        Assert.False(Saved(hub).GetProperty("AutoUpdate").GetBoolean());

        Page(hub, new { type = "set-number", key = "AwayAfterMinutes", value = 5000 });
        // 5000 minutes is stored as 1440, a day, the highest allowed.
        WaitFor(() => Saved(hub).GetProperty("AwayAfterMinutes").GetInt32() == 1440, "AwayAfterMinutes held to a day");

        Page(hub, new { type = "call-layout", patch = new { layout = "grid", keys = false, nonsense = 1 } });
        // The unknown "nonsense" key is dropped and only layout and keys are saved. The main page
        // also gets a call-layout message.
        WaitFor(() => Saved(hub).GetProperty("CallLayout") is { ValueKind: JsonValueKind.Object } l && l.GetRawText().Replace(" ", "").Replace("\n", "") == "{\"layout\":\"grid\",\"keys\":false}"
            && hub.HasReceived(m => Is(m, "type", "call-layout")), "the call layout patched");
        Page(hub, new { type = "call-layout", reset = true });
        // A reset leaves resetAt as the object's only key.
        WaitFor(() => Saved(hub).GetProperty("CallLayout") is { ValueKind: JsonValueKind.Object } l && l.EnumerateObject().Select(p => p.Name).SequenceEqual(["resetAt"]), "the call layout reset");

        hub.Event(new { ev = "menu-click", id = "reset-tab-order" });
        // The reset stores null and tells the main page through a setting message naming TabOrder.
        WaitFor(() => Saved(hub).GetProperty("TabOrder").ValueKind == JsonValueKind.Null
            && hub.HasReceived(m => Is(m, "type", "setting") && Is(m, "name", "TabOrder")), "the tab order reset");

        // Closing the window ends the program once it isn't to run in the background.
        Page(hub, new { type = "set", key = "RunInBackground", value = false });
        WaitFor(() => !Saved(hub).GetProperty("RunInBackground").GetBoolean(), "RunInBackground off");
        // With RunInBackground off, closing the main window must end the process, within thirty
        // seconds.
        hub.Event(new { ev = "menu-click", id = "close" });
        Assert.True(hub.Process!.WaitForExit(30000), "the program didn't end");
    }

    [Fact]
    public void Start_with_windows_and_send_to_follow_their_switches()
    {
        // The registrations are only made for the default data dir, so the test links that path to
        // its own data dir to reach the page.
        using var hub = new HubProcess();
        // The default data dir (registrations are skipped for a custom one) is the test's own, so its page can be reached.
        var data = Path.Combine(hub.Home, ".local", "share", "AC-Server Hub");
        Directory.CreateDirectory(Path.GetDirectoryName(data)!);
        using (var ln = Process.Start("ln", $"-s \"{hub.DataDir}\" \"{data}\"")!) ln.WaitForExit();
        // Mono's file-based registry keeps the autostart Run values in this XML file, and the Send
        // To entry is a .cmd file in the user's SendTo folder.
        var run = Path.Combine(hub.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        var sendTo = Path.Combine(hub.Home, ".config", "Microsoft", "Windows", "SendTo", "AC-Server Hub.cmd");
        bool Autostart() => File.Exists(run) && File.ReadAllText(run).Contains("AC-Server Hub");
        // Started without the test's data-dir argument, so the default path and its registrations
        // are used.
        hub.Start(false, "--preferences");
        WaitFor(() => Autostart() && File.Exists(sendTo), "the registrations");
        Loaded(hub);

        Page(hub, new { type = "set", key = "StartWithWindows", value = false });
        Page(hub, new { type = "set", key = "ExplorerSendTo", value = false });
        WaitFor(() => !Autostart() && !File.Exists(sendTo), "both entries gone");
        Assert.False(Saved(hub).GetProperty("StartWithWindows").GetBoolean());
        Assert.False(Saved(hub).GetProperty("ExplorerSendTo").GetBoolean());
        Page(hub, new { type = "set", key = "StartWithWindows", value = true });
        // Turning the switch back on writes the autostart entry again.
        WaitFor(Autostart, "the autostart entry back");
    }

    /// <summary>
    /// A non-web address must be refused with a message and leave the saved address unchanged. A
    /// valid one is reduced to scheme, host and port, saved, and causes the browser to restart on
    /// it.
    /// </summary>
    [Fact]
    public void Server_address_is_checked_and_the_browser_restarts_on_a_new_one()
    {
        using var hub = Loaded(new HubProcess().Start("--preferences"));
        Page(hub, new { type = "server", value = "ftp://media.example" });
        WaitState(hub, s => Is(s, "error", "That isn't a web address - it should look like https://media.hub.example"), "the error");
        // The saved address is still the one the test's server started with.
        Assert.Equal(hub.Server.ToString(), Saved(hub).GetProperty("ServerUrl").GetString());

        var old = hub.BrowserPids().Single();
        var other = "http://localhost:" + hub.Server.Port;
        // The path and query are dropped, so only the origin is saved and handed to the browser.
        Page(hub, new { type = "server", value = other + "/some/page?x=1" });
        // A new browser process id shows a restart. /proc's cmdline separates arguments with NUL
        // bytes, so "/\0" matches the argument ending exactly with the origin and a slash.
        WaitFor(() => hub.BrowserPids() is [var pid] && pid != old
            && File.ReadAllText($"/proc/{pid}/cmdline").Contains("--hub-server=" + other + "/\0"), "the browser on the new server");
        Assert.Equal(other, Saved(hub).GetProperty("ServerUrl").GetString());
    }

    /// <summary>
    /// Each message is wrong in a different way: an unknown key, a string for a boolean, a choice
    /// that isn't offered, text for a number, and a program that doesn't exist.
    /// </summary>
    [Fact]
    public void Bad_values_change_nothing()
    {
        using var hub = Loaded(new HubProcess().Start("--preferences"));
        Page(hub, new { type = "set", key = "NoSuchSetting", value = true });
        Page(hub, new { type = "set", key = "RunInBackground", value = "no" });
        Page(hub, new { type = "set-choice", key = "ReplaySeconds", value = "45" });
        Page(hub, new { type = "set-number", key = "AwayAfterMinutes", value = "ten" });
        Page(hub, new { type = "game-add", exe = "/no/such/game" });
        // Posted last, so the state it brings back comes after all the bad messages were posted.
        Page(hub, new { type = "ready" });
        WaitFor(() => States(hub).Count >= 2, "the page's state again");
        var saved = Saved(hub);
        Assert.False(saved.TryGetProperty("NoSuchSetting", out _));
        // The values are the defaults, unchanged: RunInBackground on, ReplaySeconds 30,
        // AwayAfterMinutes 10 and no games.
        Assert.True(saved.GetProperty("RunInBackground").GetBoolean());
        Assert.Equal(30, saved.GetProperty("ReplaySeconds").GetInt32());
        Assert.Equal(10, saved.GetProperty("AwayAfterMinutes").GetInt32());
        Assert.Equal(0, saved.GetProperty("RegisteredGames").GetArrayLength());
        // At least one bad message was handled by logging an InvalidOperationException instead of
        // ending the process.
        Assert.Contains("settings window message: System.InvalidOperationException", hub.Log);
    }

    /// <summary>
    /// Follows one game through its whole life on the page: listed as running, added and played,
    /// renamed, ended, played again, switched off, and forgotten.
    /// </summary>
    [Fact]
    public void A_game_is_added_renamed_played_switched_off_and_forgotten()
    {
        using var hub = new HubProcess();
        var game = hub.RunGame(Path.Combine("Games", "Speedy Racer", "racer"));
        var exe = game.StartInfo.FileName;
        try
        {
            Loaded(hub.Start("--preferences"));
            // A state matches only when the list holds exactly one game and that entry passes the
            // check.
            bool Game(JsonElement s, Func<JsonElement, bool> match) => s.GetProperty("games") is { ValueKind: JsonValueKind.Array } games
                && games.GetArrayLength() == 1 && match(games[0]);

            Page(hub, new { type = "games-running" });
            var running = WaitState(hub, s => s.GetProperty("running").ValueKind == JsonValueKind.Array, "the running programs").GetProperty("running");
            Assert.Equal("racer", running.EnumerateArray().Single(r => Is(r, "exe", exe)).GetProperty("name").GetString());
            // Exe is the path of the process running the tests, which must not be offered as a
            // game.
            Assert.DoesNotContain(running.EnumerateArray(), r => Is(r, "exe", Exe));
            Page(hub, new { type = "game-add", exe });
            // Once added, the game is the current one, and the running list is cleared to null.
            WaitState(hub, s => Is(s, "currentGame", "racer") && Game(s, g => g.GetProperty("playing").GetBoolean()) && s.GetProperty("running").ValueKind == JsonValueKind.Null, "the game being played");

            Page(hub, new { type = "game-rename", exe, name = " Speedy Racer " });
            // The name is trimmed of spaces, marked renamed, and the detected name stays as it
            // was.
            WaitState(hub, s => Is(s, "currentGame", "Speedy Racer") && Game(s, g => g.GetProperty("renamed").GetBoolean() && Is(g, "detected", "racer")), "the new name");

            game.Kill();
            WaitState(hub, s => s.GetProperty("currentGame").ValueKind == JsonValueKind.Null && Game(s, g => g.GetProperty("lastPlayed").ValueKind == JsonValueKind.Number), "the game ended");
            // States sent after this count are the only ones that can show the game started again,
            // since earlier ones also named it.
            var ended = States(hub).Count;
            game.Dispose();
            game = Process.Start(exe, "300")!;
            WaitState(hub, s => Is(s, "currentGame", "Speedy Racer"), "the game played again", ended);

            Page(hub, new { type = "game-set", exe, off = true });
            WaitState(hub, s => s.GetProperty("currentGame").ValueKind == JsonValueKind.Null && Game(s, g => g.GetProperty("off").GetBoolean()), "the game switched off");
            Page(hub, new { type = "game-forget", exe });
            WaitState(hub, s => s.GetProperty("games").GetArrayLength() == 0, "the game forgotten");
            Assert.Equal(0, Saved(hub).GetProperty("RegisteredGames").GetArrayLength());
        }
        finally
        {
            // The game may already have ended, so the exception from Kill is swallowed and Dispose
            // still runs.
            try { game.Kill(); } catch (InvalidOperationException) { }
            game.Dispose();
        }
    }

    /// <summary>
    /// The current game reaches the main page in playing messages only while ShareGameActivity is
    /// on. Turning it off or ending the game sends a message with no name.
    /// </summary>
    [Fact]
    public void The_game_being_played_reaches_the_page_while_Show_contacts_what_Im_playing_is_on()
    {
        using var hub = new HubProcess();
        using var game = hub.RunGame(Path.Combine("Games", "racer"));
        try
        {
            // The game is registered before start, so it is detected as soon as the program runs.
            hub.WriteSettings(new() { ["RegisteredGames"] = new[] { new { Exe = game.StartInfo.FileName, Name = "racer" } } });
            Loaded(hub.Start("--preferences"));
            // Reads the newest playing message. A name that is not a string counts as no game, and
            // Last throws if none was sent yet, which WaitFor handles as not yet true.
            string? Playing() => hub.Received().Last(m => Is(m, "type", "playing")).GetProperty("name") is { ValueKind: JsonValueKind.String } n ? n.GetString() : null;
            WaitFor(() => hub.HasReceived(m => Is(m, "type", "playing") && Is(m, "name", "racer")), "the game on the page");
            Page(hub, new { type = "set", key = "ShareGameActivity", value = false });
            WaitFor(() => Playing() == null, "no game with the switch off");
            Page(hub, new { type = "set", key = "ShareGameActivity", value = true });
            WaitFor(() => Playing() == "racer", "the game with the switch on again");
            game.Kill();
            WaitFor(() => Playing() == null, "no game once it ended");
        }
        finally { try { game.Kill(); } catch (InvalidOperationException) { } }
    }
}

/// <summary>Preferences from the tray icon, docked in a real system tray (trayer) as in MainTests' TrayTests.</summary>
[Collection("tray")]
public class SettingsTrayTests
{
    /// <summary>
    /// Runs in the tray collection because a real tray is docked on the shared screen for the icon.
    /// </summary>
    [Fact]
    public void The_tray_menu_opens_preferences()
    {
        // trayer gives the icon a real system tray at the screen's top left, 200 by 32 pixels,
        // placed where PickFromMenu clicks.
        using var tray = Process.Start("trayer", "--edge top --align left --widthtype pixel --width 200 --height 32 --SetDockType false")!;
        try
        {
            using var hub = new HubProcess().Start("--background").WaitReady();
            // The menu is only opened after the icon is docked, or the click would land on an
            // empty tray.
            WaitDocked();
            // A right click on the icon, then "Preferences", the menu's second item.
            PickFromMenu(12, 14, 3, "Down Down Return", () => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")), "Preferences from the tray");
        }
        finally { tray.Kill(); }
    }
}
