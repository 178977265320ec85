/*
 * Drives the desktop program end to end through HubProcess. Each test starts a copy, feeds it page
 * events with Event, and checks what comes back: the JSON messages and commands it has sent
 * (Received, HasReceived), its log, its settings file and its exit. Menu state is always read from
 * the newest menu message, because each change sends a whole new menu. Most checks poll with
 * WaitFor because the program answers asynchronously. A plain Assert follows only a wait for a
 * message that was caused later. The tray test runs in its own non-parallel collection because it
 * uses one real system tray.
 */
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 3's jobs: the main window, the app menu, diagnostics, theme, offline page and the forwarded commands.</summary>
public class MainTests
{
    /// <summary>
    /// Picks the newest menu message, since every change sends the whole menu again; Last throws
    /// while no menu message has arrived.
    /// </summary>
    private static JsonElement LastMenu(HubProcess hub) => hub.Received().Last(m => Is(m, "type", "menu"));

    /// <summary>
    /// Finds a top-level menu by its name with the '&amp;' mnemonic markers removed, so "&amp;Go"
    /// matches "Go", and returns its item array; First throws when no such menu exists.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement menu, string name) =>
        menu.GetProperty("items").EnumerateArray().First(m => m.GetProperty("menu").GetString()!.Replace("&", "") == name)
            .GetProperty("items").EnumerateArray();

    /// <summary>
    /// Sends the same menu-click event the page would send, naming the item by its id.
    /// </summary>
    private static void Click(HubProcess hub, string id) => hub.Event(new { ev = "menu-click", id });

    [Fact]
    public void Close_hides_to_the_tray_and_quit_ends_the_program_cleanly()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // With no settings written, close hides the window and sends main-close instead of ending
        // the program.
        Click(hub, "close");
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-close")), "the window to go to the tray");
        Click(hub, "go:settings");
        // Counts to two rather than checking for any main-show, so a show received before the
        // close cannot satisfy the wait.
        WaitFor(() => hub.Received().Count(m => Is(m, "cmd", "main-show")) >= 2, "the window back");
        Click(hub, "quit");
        // A clean quit means exit code 0 within 30 seconds, an "exited" log line, a quit command
        // sent out and no browser process left behind.
        Assert.True(hub.Process!.WaitForExit(30000));
        Assert.Equal(0, hub.Process.ExitCode);
        Assert.Contains("exited", hub.Log);
        Assert.True(hub.HasReceived(m => Is(m, "cmd", "quit")));
        Assert.Empty(hub.BrowserPids());
    }

    [Fact]
    public void Close_quits_when_the_program_does_not_run_in_the_background()
    {
        using var hub = new HubProcess();
        // Settings are written before Start so the program reads RunInBackground false at launch;
        // close must then end the process without ever sending main-close.
        hub.WriteSettings(new() { ["RunInBackground"] = false });
        hub.Start().WaitReady();
        Click(hub, "close");
        Assert.True(hub.Process!.WaitForExit(30000));
        Assert.False(hub.HasReceived(m => Is(m, "cmd", "main-close")));
    }

    [Fact]
    public void The_go_menu_follows_the_page_tabs_and_toggles_tick_after_a_click()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // Two tabs with chat active: the chat item must be ticked and take Ctrl+2 as the second
        // tab. Its label gets a leading mnemonic and its literal '&' doubled, so "Chat & Talk"
        // becomes "&Chat && Talk".
        hub.Event(new { ev = "page-tabs", tabs = new[] { new { id = "servers", label = "Servers" }, new { id = "chat", label = "Chat & Talk" } }, active = "chat" });
        WaitFor(() => Items(LastMenu(hub), "Go").Any(i => i.TryGetProperty("id", out var id) && id.GetString() == "go:chat"), "the Go menu");
        var chat = Items(LastMenu(hub), "Go").First(i => i.TryGetProperty("id", out var id) && id.GetString() == "go:chat");
        Assert.True(chat.GetProperty("checked").GetBoolean());
        Assert.Equal("Ctrl+2", chat.GetProperty("accel").GetString());
        Assert.Equal("&Chat && Talk", chat.GetProperty("label").GetString());

        // pz-status is a toggle: the click saves PzStatus false to settings.json, and a later menu
        // message must show the item unticked.
        Click(hub, "pz-status");
        WaitFor(() => File.ReadAllText(Path.Combine(hub.DataDir, "settings.json")).Contains("\"PzStatus\": false"), "the setting saved");
        WaitFor(() => LastMenu(hub).GetRawText().Contains("\"id\":\"pz-status\"") && !PzTicked(LastMenu(hub)), "the tick to follow");

        // reset-tab-order sends TabOrder as a setting with a null value; it is asserted only after
        // waiting for the sidebar toggle, which was clicked after it.
        Click(hub, "reset-tab-order");
        Click(hub, "toggle-sidebar");
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "toggle-sidebar")), "the sidebar toggled");
        Assert.True(hub.HasReceived(m => Is(m, "type", "setting") && Is(m, "name", "TabOrder") && m.GetProperty("value").ValueKind == JsonValueKind.Null));

        // page-gone removes every go: item from the Go menu.
        hub.Event(new { ev = "page-gone" });
        WaitFor(() => !Items(LastMenu(hub), "Go").Any(i => i.TryGetProperty("id", out var id) && id.GetString()!.StartsWith("go:")), "an empty Go menu");
    }

    /// <summary>
    /// Searches every top-level menu's items for pz-status, wherever it sits, and returns its
    /// checked flag.
    /// </summary>
    private static bool PzTicked(JsonElement menu) => menu.GetProperty("items").EnumerateArray()
        .SelectMany(m => m.GetProperty("items").EnumerateArray())
        .First(i => i.TryGetProperty("id", out var id) && id.GetString() == "pz-status").GetProperty("checked").GetBoolean();

    [Fact]
    public void Diagnostics_go_to_the_clipboard_and_the_log_folder_opens()
    {
        using var hub = new HubProcess();
        var opened = Path.Combine(hub.Home, "opened");
        Directory.CreateDirectory(Path.Combine(hub.Home, "bin"));
        // A shell script named xdg-open under the test home appends each argument it gets to the
        // opened file, so the test can see which folder the program asked to open; chmod makes it
        // runnable before the program starts.
        File.WriteAllText(Path.Combine(hub.Home, "bin", "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(hub.Home, "bin", "xdg-open"))!.WaitForExit();
        hub.Start().WaitReady();

        Click(hub, "copy-diagnostics");
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "notice") && Is(m, "title", "Diagnostics copied")), "the notice");
        // Reads the clipboard back only after the notice proves the copy happened. The report must
        // hold its header, the version, browser and server lines, a displays section and the tail
        // of app.log, which contains a starting line.
        var xclip = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip", "-o -selection clipboard")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var report = xclip.StandardOutput.ReadToEnd();
        foreach (var part in new[] { "AC-Server Hub diagnostics", "Version: ", "Browser: Electron stand-in", "Server: " + hub.Server.GetLeftPart(UriPartial.Authority), "[Displays]", "[End of app.log]", "starting " })
            Assert.Contains(part, report);

        Click(hub, "open-log");
        WaitFor(() => File.Exists(opened), "the folder to open");
        // The folder opened for the log is the data folder itself.
        Assert.Equal(hub.DataDir, File.ReadAllText(opened).Trim());
    }

    [Fact]
    public void The_page_theme_sets_the_menu_and_the_offline_page_colours()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // Two themes with all eight colours each; sand's bg, #f4e9d8, is the value looked for
        // later in the offline page.
        var catalog = new[]
        {
            new { id = "dark", name = "Dark", group = "Hub", about = "", colors = new { bg = "#101010", bgElev = "#202020", border = "#303030", text = "#eeeeee", textDim = "#999999", accent = "#3366ff", accent2 = "#9933ff", onAccent = "#ffffff" } },
            new { id = "sand", name = "Sand", group = "Hub", about = "", colors = new { bg = "#f4e9d8", bgElev = "#fff8ee", border = "#d8c8b0", text = "#2a2218", textDim = "#7a6a58", accent = "#c0703a", accent2 = "#8a5a2a", onAccent = "#ffffff" } },
        };
        hub.Event(new { ev = "theme", current = "sand", canChoose = true, catalog });
        // The menu lists each catalog theme as a radio item and ticks the current one, sand.
        WaitFor(() => LastMenu(hub).GetRawText().Contains("\"id\":\"theme:sand\",\"label\":\"Sand\",\"type\":\"radio\",\"checked\":true"), "the theme in the menu");
        // The click only asks the page to switch, with set-theme; no theme event follows, so the
        // program's current theme stays sand.
        Click(hub, "theme:dark");
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "set-theme") && Is(m, "id", "dark")), "the page asked to switch");

        // A failed load makes the program send an offline page built from the current theme and
        // naming the failed address, so the HTML holds sand's background and the server URL.
        hub.Event(new { ev = "page-failed", url = hub.Server.ToString() });
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-html")), "the offline page");
        var html = hub.Received().Last(m => Is(m, "cmd", "main-html")).GetProperty("html").GetString()!;
        Assert.Contains("#f4e9d8", html);
        Assert.Contains(hub.Server.ToString(), html);
    }

    [Fact]
    public void Forwarded_commands_reach_the_page_once_it_is_ready_and_bad_ids_are_refused()
    {
        // --room on the first launch asks for a room once the page is ready. Later commands arrive
        // either from second launches via Run, which must exit 0, or as raw messages sent with
        // SingleInstance.TrySend.
        using var hub = new HubProcess().Start("--room", "room-1").WaitReady();
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "open-room") && Is(m, "id", "room-1")), "the first launch's room");
        Assert.Equal(0, hub.Run(["--game", "g_2"]).Process.ExitCode);
        Assert.Equal(0, hub.Run(["--open-youtube", "lofi"]).Process.ExitCode);
        // These two skip the command line: a path-like game id and a tab name in the wrong case
        // must both be refused and never forwarded.
        Assert.True(SingleInstance.TrySend(hub.DataDir, "game ../../etc"));
        Assert.True(SingleInstance.TrySend(hub.DataDir, "go Settings"));
        Assert.Equal(0, hub.Run(["--go", "settings"]).Process.ExitCode);
        // --go is sent last, so once it has arrived the earlier commands are checked with plain
        // asserts.
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "go") && Is(m, "tab", "settings")), "go settings");
        Assert.True(hub.HasReceived(m => Is(m, "type", "open-game") && Is(m, "id", "g_2")));
        Assert.True(hub.HasReceived(m => Is(m, "type", "open-youtube") && Is(m, "value", "lofi")));
        Assert.False(hub.HasReceived(m => Is(m, "type", "open-game") && Is(m, "id", "../../etc")));
        Assert.False(hub.HasReceived(m => Is(m, "type", "go") && Is(m, "tab", "Settings")));
        // The run must also record BrowserMigrated true in settings.json, and the log must note
        // that efficiency mode was turned off for this process's id.
        Assert.Contains("\"BrowserMigrated\": true", File.ReadAllText(Path.Combine(hub.DataDir, "settings.json")));
        WaitFor(() => hub.Log.Contains("efficiency mode off for process " + hub.Process!.Id), "power throttling");
    }
}

/// <summary>
/// Disabling parallelization keeps the tray test from running beside any other test.
/// </summary>
[CollectionDefinition("tray", DisableParallelization = true)]
public class TrayCollection;

/// <summary>The tray icon, docked in a real system tray (trayer) on the test's X display; alone, so no other
/// copy's icon sits in the same tray.</summary>
[Collection("tray")]
public class TrayTests
{
    [Fact]
    public void The_tray_icon_shows_the_window_and_its_menu_quits()
    {
        // Docks a 200 by 32 pixel tray at the screen's top left, so the first icon sits near
        // 12,14; finally kills the tray whatever the outcome.
        using var tray = System.Diagnostics.Process.Start("trayer", "--edge top --align left --widthtype pixel --width 200 --height 32 --SetDockType false")!;
        try
        {
            // --background starts the program without its window, so main-show is awaited as the
            // tray click's result.
            using var hub = new HubProcess().Start("--background").WaitReady();
            WaitDocked();
            Xdotool("mousemove 12 14 click 1");
            WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the window from the tray");
            // The menu's last item is Exit.
            PickFromMenu(12, 14, 3, "Up Return", () => hub.Process!.HasExited, "the program to quit");
            Assert.Contains("exited", hub.Log);
        }
        finally { tray.Kill(); }
    }
}
