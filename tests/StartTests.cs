/*
 * Runs the built program end to end through HubProcess, which exposes its home and data folders,
 * log, browser pids and the messages the page receives. The tests cover start-up, a background
 * start, handing a command to an already running copy, uninstalling registrations, the
 * native-messaging host, and browser restarts. Each test owns one process in a using block and
 * waits on visible effects with WaitFor.
 */
using System.Text;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 2's jobs, each run the way a user runs the program.</summary>
public class StartTests
{
    [Fact]
    public void Start_logs_loads_settings_starts_the_browser_and_sends_the_menu()
    {
        using var hub = new HubProcess().Start().WaitReady();
        Assert.Contains("starting ", hub.Log);
        Assert.True(File.Exists(Path.Combine(hub.DataDir, "settings.json")));
        // The single browser's command line is read from /proc, where arguments are NUL-separated,
        // so each expected argument is matched as a substring; for the pipe only its prefix is
        // checked.
        var browser = File.ReadAllText($"/proc/{hub.BrowserPids().Single()}/cmdline");
        foreach (var arg in new[] { "--hub-pipe=SolraTix-", "--hub-server=" + hub.Server, "--hub-exe=" + Exe, "--hub-aumid=SolraTix.Test" })
            Assert.Contains(arg, browser);
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the main window to be shown");
    }

    [Fact]
    public void Background_start_does_not_show_the_main_window()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        Assert.Contains("in the background", hub.Log);
        // An absence can't be waited for, so the test pauses a fixed 1.5 seconds before asserting
        // the main window was never asked to show.
        Thread.Sleep(1500);
        Assert.False(hub.HasReceived(m => Is(m, "cmd", "main-show")));
    }

    [Fact]
    public void Second_launch_hands_its_command_to_the_running_copy()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        // A second launch must exit 0 after passing --go settings to the running copy, which then
        // receives a go message for the settings tab.
        Assert.Equal(0, hub.Run(["--go", "settings"]).Process.ExitCode);
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "go") && Is(m, "tab", "settings")), "go settings");
        Assert.Equal(0, hub.Run([]).Process.ExitCode);
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "show");
        // Still one browser, so neither second launch started its own.
        Assert.Single(hub.BrowserPids());
    }

    [Fact]
    public void Uninstall_removes_what_the_program_registered()
    {
        using var hub = new HubProcess();
        var data = Path.Combine(hub.Home, ".local", "share", "AC-Server Hub");
        var manifest = Path.Combine(data, "native-messaging", "net.ixnefen.hub.json");
        var sendTo = Path.Combine(hub.Home, ".config", "Microsoft", "Windows", "SendTo", "AC-Server Hub.cmd");
        // Mono keeps registry keys as lower-cased folders with values in values.xml files, so keys
        // are checked as directories and value files as text.
        var registry = Path.Combine(hub.Home, ".mono", "registry", "CurrentUser", "software");
        hub.Start(false, "--background");
        WaitFor(() => File.Exists(manifest) && File.Exists(sendTo), "the registrations");
        Assert.Contains("AC-Server Hub", File.ReadAllText(Path.Combine(registry, "microsoft", "windows", "currentversion", "run", "values.xml")));
        Assert.True(Directory.Exists(Path.Combine(registry, "google", "chrome", "nativemessaginghosts", "net.ixnefen.hub")));
        var discord = Path.Combine(registry, "classes", "discord-discord_application_id");
        WaitFor(() => Directory.Exists(Path.Combine(discord, "shell", "open", "command")), "Discord's protocol key");
        hub.Process!.Kill();

        // --uninstall runs as a separate launch after the running copy is killed; it must exit 0
        // and remove every registration checked above, including the whole protocol key folder.
        Assert.Equal(0, hub.Run(["--uninstall"], dataDirArg: false).Process.ExitCode);
        Assert.False(File.Exists(manifest));
        Assert.False(File.Exists(sendTo));
        Assert.DoesNotContain("AC-Server Hub", File.ReadAllText(Path.Combine(registry, "microsoft", "windows", "currentversion", "run", "values.xml")));
        Assert.False(Directory.Exists(Path.Combine(registry, "google", "chrome", "nativemessaginghosts", "net.ixnefen.hub")));
        Assert.False(Directory.Exists(discord));
    }

    /// <summary>
    /// Acts as a browser's native-messaging caller, with an extension origin as the argument. The
    /// request is a 4-byte length in machine byte order followed by UTF-8 JSON, and the reply must
    /// use the same framing, its prefix equal to the bytes after it.
    /// </summary>
    private static JsonElement Host(HubProcess hub, object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var (process, output) = hub.Run(["chrome-extension://abcdefgh/"], stdin: [.. BitConverter.GetBytes(body.Length), .. body]);
        Assert.Equal(0, process.ExitCode);
        Assert.Equal(output.Length - 4, BitConverter.ToInt32(output, 0));
        return JsonDocument.Parse(Encoding.UTF8.GetString(output, 4, output.Length - 4)).RootElement.Clone();
    }

    [Fact]
    public void Chrome_host_answers_ping_and_hands_youtube_links_to_the_running_copy()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        Assert.False(string.IsNullOrEmpty(Host(hub, new { type = "ping" }).GetProperty("version").GetString()));

        var refused = Host(hub, new { type = "open-youtube", url = "https://notyoutube.com/watch?v=1" });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("That isn't a YouTube link.", refused.GetProperty("error").GetString());

        // A link on another host is refused with ok false and a message; the YouTube link is
        // accepted and reaches the page as an open-youtube message carrying the link.
        Assert.True(Host(hub, new { type = "open-youtube", url = "https://www.youtube.com/watch?v=abc" }).GetProperty("ok").GetBoolean());
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "open-youtube") && Is(m, "value", "https://www.youtube.com/watch?v=abc")), "the link in the page");
    }

    [Fact]
    public void A_killed_browser_is_restarted_and_the_fifth_exit_in_two_minutes_ends_the_program()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        // Each kill must yield exactly one new browser pid and one more "browser started" line;
        // the first start counts, so after kill 1 two lines are expected and after kill 4 five.
        for (var exits = 1; exits <= 4; exits++)
        {
            var old = hub.BrowserPids().Single();
            System.Diagnostics.Process.GetProcessById(old).Kill();
            WaitFor(() => hub.BrowserPids() is [var pid] && pid != old && hub.Log.Split('\n').Count(l => l.Contains("browser started")) == exits + 1,
                "browser restart " + exits);
        }
        // Two or more menu messages show the menu was sent again to a restarted browser.
        WaitFor(() => hub.Received().Count(m => Is(m, "type", "menu")) >= 2, "the menu after a reconnect");
        System.Diagnostics.Process.GetProcessById(hub.BrowserPids().Single()).Kill();
        // The program's error box is up; a person presses Enter on it.
        WaitFor(() => Dismiss() || hub.Process!.HasExited, "the error box");
        Assert.True(hub.Process!.WaitForExit(30000));
        Assert.Contains("browser exited unexpectedly", hub.Log);
    }

    /// <summary>
    /// Uses xdotool to find the window titled exactly with the program's name, focus it and press
    /// Return; exit code 0 means the window was found, so false makes WaitFor retry.
    /// </summary>
    private static bool Dismiss()
    {
        var xdotool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", "search --name \"^AC-Server Hub$\" windowfocus key Return")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        xdotool.WaitForExit();
        return xdotool.ExitCode == 0;
    }
}
