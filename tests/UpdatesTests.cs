/*
 * Drives the update, what's new, news and About features end to end. Each test places releases and
 * JSON feeds in the server's data folder, starts the program through HubProcess, then acts as the
 * user by sending menu clicks and page messages, and reads back what the program posts to each
 * window. Downloaded installers land in a shared temp folder that tests clean in finally blocks,
 * and --update-dry-run makes installing log the installer's command instead of running it.
 */
using System.Reflection;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 5's jobs: updates, what's new, server news and About, run as a user runs them.</summary>
public class UpdatesTests
{
    private static readonly string Current = AssemblyName.GetAssemblyName(Exe).Version!.ToString(3);
    /// <summary>
    /// The folder where the program saves downloaded installers. It is shared by all tests, which
    /// is why each release gets a unique name.
    /// </summary>
    private static readonly string Downloaded = Path.Combine(Path.GetTempPath(), "ACServerHub-update");

    /// <summary>A released installer in the server stand-in's data, under a name of this test's own.</summary>
    private static (string Name, byte[] Bytes) Release(HubProcess hub, string version, int size = 3_000_000)
    {
        var bytes = new byte[size];
        new Random().NextBytes(bytes);
        // The N-format GUID gives each test its own file name with the version last, so downloads
        // from different tests never collide in the shared folder.
        var name = $"ACServerHubSetup-{Guid.NewGuid():N}-{version}.exe";
        Directory.CreateDirectory(Path.Combine(hub.ServerData, "hub-app"));
        File.WriteAllBytes(Path.Combine(hub.ServerData, "hub-app", name), bytes);
        return (name, bytes);
    }

    private static void Publish(HubProcess hub, string file, object content)
    {
        Directory.CreateDirectory(Path.Combine(hub.ServerData, "downloads"));
        File.WriteAllText(Path.Combine(hub.ServerData, "downloads", file), JsonSerializer.Serialize(content));
    }

    /// <summary>
    /// Builds a news feed whose entry times are now minus HoursAgo in round-trip format, so a
    /// negative value dates an entry in the future: -3 gives three hours from now. Date, title and
    /// items derive from the id, so s1 gets the title t-s1.
    /// </summary>
    private static object News(params (string Id, double HoursAgo)[] entries) => new
    {
        updates = entries.Select(e => new { id = e.Id, time = DateTimeOffset.UtcNow.AddHours(-e.HoursAgo).ToString("o"), date = "d-" + e.Id, title = "t-" + e.Id, items = new[] { "i-" + e.Id } }),
    };

    /// <summary>What the program posted to a window's page, as the page receives it.</summary>
    private static List<JsonElement> Posts(HubProcess hub, string window) => hub.Received()
        .Where(m => Is(m, "cmd", "window-post") && Is(m, "id", window))
        .Select(m => JsonDocument.Parse(m.GetProperty("json").GetString()!).RootElement.Clone()).ToList();

    /// <summary>What the page's hub.post sends.</summary>
    private static void Page(HubProcess hub, string window, object message) =>
        hub.Event(new { ev = "page", id = window, json = JsonSerializer.Serialize(message) });

    /// <summary>
    /// Polls until a post to the window matches, and returns it; the assignment inside the lambda
    /// keeps the match. Casting to nullable makes FirstOrDefault give null rather than a default
    /// element, so no match yet is told apart. Gives up after 60 seconds unless told otherwise.
    /// </summary>
    private static JsonElement WaitPost(HubProcess hub, string window, Func<JsonElement, bool> match, string what, int seconds = 60)
    {
        JsonElement? found = null;
        WaitFor(() => (found = Posts(hub, window).Where(match).Cast<JsonElement?>().FirstOrDefault()) != null, what, seconds);
        return found!.Value;
    }

    /// <summary>
    /// True for a state post whose update object has the given state, such as UpToDate or Ready.
    /// </summary>
    private static bool UpdateState(JsonElement s, string state) => Is(s, "type", "state") && Is(s.GetProperty("update"), "state", state);

    private static void Click(HubProcess hub, string id) => hub.Event(new { ev = "menu-click", id });

    [Fact]
    public void Check_with_no_newer_release_says_up_to_date_from_the_menu_and_the_button()
    {
        using var hub = new HubProcess();
        // A release at exactly the current version, so the check finds nothing newer.
        Release(hub, Current);
        hub.Start("--background").WaitReady();
        Click(hub, "check-updates");
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "updates")), "the Updates window");
        Page(hub, "updates", new { type = "ready" });
        var state = WaitPost(hub, "updates", s => UpdateState(s, "UpToDate"), "up to date");
        Assert.Equal(Current, state.GetProperty("current").GetString());
        Assert.NotEqual(JsonValueKind.Null, state.GetProperty("update").GetProperty("lastChecked").ValueKind);

        // Counting posts first lets the test require a Checking state posted after the button
        // press, not one left from the menu's check. The latest post must then return to UpToDate.
        var before = Posts(hub, "updates").Count;
        Page(hub, "updates", new { type = "check" });
        WaitFor(() => Posts(hub, "updates").Skip(before).Any(s => UpdateState(s, "Checking")), "the button's check");
        WaitFor(() => UpdateState(Posts(hub, "updates").Last(), "UpToDate"), "up to date again");
    }

    [Fact]
    public void Newer_release_downloads_with_progress_is_checked_ready_and_install_runs_the_installer()
    {
        using var hub = new HubProcess();
        var (name, bytes) = Release(hub, "99.1.0");
        var installer = Path.Combine(Downloaded, name);
        try
        {
            hub.Start("--update-dry-run").WaitReady();
            Click(hub, "check-updates");
            Page(hub, "updates", new { type = "ready" });
            var ready = WaitPost(hub, "updates", s => UpdateState(s, "Ready"), "the download");
            Assert.Equal("99.1.0", ready.GetProperty("update").GetProperty("version").GetString());
            // Every Downloading post's progress is gathered; at least one value strictly between 0
            // and 1 shows progress was reported mid-download, not only at the ends.
            var progress = Posts(hub, "updates").Where(s => UpdateState(s, "Downloading"))
                .Select(s => s.GetProperty("update").GetProperty("progress").GetDouble()).ToList();
            Assert.Contains(progress, p => p > 0 && p < 1);
            // The saved installer must match the released bytes exactly.
            Assert.Equal(bytes, File.ReadAllBytes(installer));

            Page(hub, "updates", new { type = "install" });
            // The trailing newline makes the expected text match a whole log line, so any extra
            // argument after the flags would fail it.
            WaitFor(() => hub.Log.Contains($"update dry run: would run \"{installer}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS\n"), "the installer's command");
            // A dry run keeps the program running; a real one exits.
            Assert.False(hub.Process!.HasExited);
        }
        finally { File.Delete(installer); }
    }

    [Fact]
    public void Ready_update_installs_on_quit_with_automatic_updates_on()
    {
        using var hub = new HubProcess();
        var (name, _) = Release(hub, "99.2.0");
        var installer = Path.Combine(Downloaded, name);
        try
        {
            hub.Start("--update-dry-run").WaitReady();
            Click(hub, "check-updates");
            WaitFor(() => hub.Log.Contains("update 99.2.0 downloaded"), "the download");
            Click(hub, "quit");
            Assert.True(hub.Process!.WaitForExit(30000));
            // Quitting with a downloaded update logs the same installer command plus
            // /norelaunch=1, which the install button's command lacks.
            Assert.Contains($"would run \"{installer}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /norelaunch=1", hub.Log);
        }
        finally { File.Delete(installer); }
    }

    [Fact]
    public void With_automatic_updates_off_the_scheduled_check_offers_the_update_by_a_notice()
    {
        using var hub = new HubProcess();
        Release(hub, "99.3.0");
        // With AutoUpdate off, the scheduled check only announces the update: the log says
        // available and a notice window appears, but nothing is downloaded.
        hub.WriteSettings(new() { ["AutoUpdate"] = false });
        hub.Start().WaitReady();
        WaitFor(() => hub.Log.Contains("update 99.3.0 available"), "the scheduled check");
        WaitFor(() => Notice("AC-Server Hub 99.3.0 is available"), "the notice", 15);
        Assert.DoesNotContain("99.3.0 downloaded", hub.Log);
    }

    /// <summary>
    /// xdotool search exits 0 when a window with exactly this title exists, so this polls for the
    /// notice without touching it.
    /// </summary>
    private static bool Notice(string title)
    {
        using var xdotool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", $"search --name \"^{title}$\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        xdotool.WaitForExit();
        return xdotool.ExitCode == 0;
    }

    [Fact]
    public void A_download_that_no_longer_matches_what_the_server_announced_is_refused_and_not_kept()
    {
        using var hub = new HubProcess();
        var (name, _) = Release(hub, "99.4.0");
        hub.WriteSettings(new() { ["AutoUpdate"] = false });
        hub.Start().WaitReady();
        WaitFor(() => hub.Log.Contains("update 99.4.0 available"), "the scheduled check");
        Click(hub, "check-updates");
        Page(hub, "updates", new { type = "ready" });
        WaitPost(hub, "updates", s => UpdateState(s, "Available"), "the offer");
        // The release changes on the server after it was announced.
        var file = Path.Combine(hub.ServerData, "hub-app", name);
        var changed = File.ReadAllBytes(file);
        // Flipping the lowest bit of the first byte keeps the size but changes the digest, so only
        // the checksum check can catch it.
        changed[0] ^= 1;
        File.WriteAllBytes(file, changed);
        Page(hub, "updates", new { type = "install" });
        var failed = WaitPost(hub, "updates", s => UpdateState(s, "Failed"), "the refusal");
        Assert.Equal("The download doesn't match the checksum the server announced.", failed.GetProperty("update").GetProperty("error").GetString());
        // The pattern also matches any file whose name starts with the release's name, so no part
        // of the refused download may remain.
        Assert.Empty(Directory.GetFiles(Downloaded, name + "*"));
    }

    [Fact]
    public async Task Download_checks_size_and_digest_and_keeps_nothing_it_refuses()
    {
        using var hub = new HubProcess();
        var (name, bytes) = Release(hub, "99.5.0", 200_000);
        var url = new Uri(hub.Server, "/downloads/hub-app/" + name);
        // The uppercase hex SHA-256 of the released bytes, which a matching download is checked
        // against.
        var sha = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(bytes).Select(b => b.ToString("X2")));
        // Calls DownloadAsync directly and returns the message of the InvalidDataException it must
        // throw.
        async Task<string> Refused(string? digest, long? size) => (await Assert.ThrowsAsync<InvalidDataException>(
            () => UpdateChecker.DownloadAsync(new AppUpdate(new Version(99, 5, 0), url, digest, size), new Progress<double>(), default))).Message;

        // One byte short of 200,000 trips the size check, a wrong digest trips the checksum check,
        // and a missing digest is refused even when the size fits.
        Assert.Equal("The download isn't the size the server announced.", await Refused(sha, 199_999));
        Assert.Equal("The download doesn't match the checksum the server announced.", await Refused(new string('0', 64), bytes.Length));
        Assert.Equal("The server didn't say what the update's checksum is.", await Refused(null, bytes.Length));
        Assert.Empty(Directory.GetFiles(Downloaded, name + "*"));

        var reported = new List<double>();
        // With a correct digest and no announced size, the download is accepted. SyncProgress
        // records each report as it happens, so the final 1.0 is already in the list when the
        // await returns.
        var path = await UpdateChecker.DownloadAsync(new AppUpdate(new Version(99, 5, 0), url, sha, null), new SyncProgress(reported.Add), default);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(1.0, reported.Last());
        File.Delete(path);
    }

    /// <summary>
    /// Progress&lt;double&gt; delivers reports later through a context or the thread pool, so its
    /// last report could arrive after DownloadAsync returns; this class calls straight through.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public void Whats_new_shows_the_notes_up_to_the_update_the_server_news_and_the_android_news()
    {
        using var hub = new HubProcess();
        var (name, _) = Release(hub, "99.6.0");
        // Notes for the current version, the downloaded 99.6.0 and a later 99.7.0. Only 99.6.0
        // should count as upcoming, being newer than the running version but not past the update.
        Publish(hub, "ACServerHubWhatsNew.json", new
        {
            versions = new object[]
            {
                new { version = Current, items = new[] { "old" } },
                new { version = "99.6.0", date = "June", items = new[] { "new in 99.6" } },
                new { version = "99.7.0", items = new[] { "later" } },
            },
        });
        Publish(hub, "ACServerHubServerNews.json", News(("s1", 1)));
        Publish(hub, "ACServerHubAndroidNews.json", News(("a1", 2)));
        try
        {
            hub.Start().WaitReady();
            Click(hub, "check-updates");
            WaitFor(() => hub.Log.Contains("update 99.6.0 downloaded"), "the download");
            Click(hub, "whats-new");
            Page(hub, "whatsnew", new { type = "ready" });
            // Waits for a state where all three sources have loaded, since earlier states can
            // carry only part of the data.
            var state = WaitPost(hub, "whatsnew", s => Is(s, "type", "state") && s.GetProperty("update").ValueKind == JsonValueKind.Object
                && s.GetProperty("update").GetProperty("loaded").GetBoolean() && s.GetProperty("android").GetProperty("loaded").GetBoolean()
                && s.GetProperty("news").GetProperty("loaded").GetBoolean(), "the notes and news");
            Assert.Equal("app", state.GetProperty("tab").GetString());
            var upcoming = state.GetProperty("update").GetProperty("upcoming").EnumerateArray().ToList();
            Assert.Equal("99.6.0", Assert.Single(upcoming).GetProperty("version").GetString());
            Assert.Equal("new in 99.6", upcoming[0].GetProperty("items")[0].GetString());
            // A downloaded update is offered as a restart.
            Assert.Equal("Restart to update", state.GetProperty("update").GetProperty("actionLabel").GetString());
            Assert.Equal("t-s1", state.GetProperty("news").GetProperty("entries")[0].GetProperty("title").GetString());
            Assert.Equal("t-a1", state.GetProperty("android").GetProperty("entries")[0].GetProperty("title").GetString());
        }
        finally { File.Delete(Path.Combine(Downloaded, name)); }
    }

    /// <summary>
    /// The news object of the latest menu message, or null when that message has none, which is how
    /// a hidden news button shows.
    /// </summary>
    private static JsonElement? MenuNews(HubProcess hub) =>
        hub.Received().LastOrDefault(m => Is(m, "type", "menu")) is { ValueKind: JsonValueKind.Object } m && m.GetProperty("news") is { ValueKind: JsonValueKind.Object } n ? n : null;

    [Fact]
    public void News_button_shows_for_new_news_only_and_opens_its_tab_marking_it_seen()
    {
        using var hub = new HubProcess();
        // Server news is 0.5 and 72 hours old, and Android news is 2 hours old plus one dated
        // three hours ahead; at first the button's title names both feeds.
        Publish(hub, "ACServerHubServerNews.json", News(("s1", 0.5), ("s0", 72)));
        Publish(hub, "ACServerHubAndroidNews.json", News(("a1", 2), ("a-future", -3)));
        hub.Start("--background").WaitReady();
        WaitFor(() => MenuNews(hub)?.GetProperty("title").GetString() == "What's new on the server and in the Android app", "the news button");

        // Each click marks one feed as seen. The first opens What's new and leaves only the
        // Android feed in the title; the second switches to the android tab and removes the
        // button. Both seen markers are then saved in settings.
        Click(hub, "news-whats-new");
        WaitFor(() => MenuNews(hub)?.GetProperty("title").GetString() == "What's new in the Android app", "the server's news seen");
        Assert.Contains(hub.Received(), m => Is(m, "cmd", "window-open") && Is(m, "id", "whatsnew"));
        Page(hub, "whatsnew", new { type = "ready" });
        WaitPost(hub, "whatsnew", s => Is(s, "type", "state") && Is(s, "tab", "app"), "the app tab");

        Click(hub, "news-whats-new");
        WaitPost(hub, "whatsnew", s => Is(s, "type", "tab") && Is(s, "tab", "android"), "the android tab");
        WaitFor(() => MenuNews(hub) is null, "no news button once both are seen");
        var settings = File.ReadAllText(Path.Combine(hub.DataDir, "settings.json"));
        Assert.Contains("\"ServerNewsSeen\"", settings);
        Assert.Contains("\"AndroidNewsSeen\"", settings);
    }

    [Fact]
    public void About_shows_the_versions_and_the_server_and_opens_whats_new()
    {
        using var hub = new HubProcess();
        Publish(hub, "ACServerHubAndroidNews.json", News(("a1", 2)));
        hub.Start("--background").WaitReady();
        // What's new is open on the Android app's news.
        WaitFor(() => MenuNews(hub) is not null, "the news button");
        Click(hub, "news-whats-new");
        Page(hub, "whatsnew", new { type = "ready" });
        WaitPost(hub, "whatsnew", s => Is(s, "type", "state") && Is(s, "tab", "android"), "the android tab");
        Click(hub, "about");
        Page(hub, "about", new { type = "ready" });
        var state = WaitPost(hub, "about", s => Is(s, "type", "state"), "the About state");
        Assert.Equal(Current, state.GetProperty("current").GetString());
        Assert.Equal("stand-in", state.GetProperty("electron").GetString());
        Assert.Equal("stand-in", state.GetProperty("chrome").GetString());
        // The server is reported as scheme, host and port only.
        Assert.Equal(hub.Server.GetLeftPart(UriPartial.Authority), state.GetProperty("server").GetString());
        // About's whats-new message switches the open What's new window from the android tab,
        // shown earlier, to the app tab.
        Page(hub, "about", new { type = "whats-new" });
        WaitPost(hub, "whatsnew", s => Is(s, "type", "tab") && Is(s, "tab", "app"), "What's new on the app's notes");
    }

    [Fact]
    public void After_an_upgrade_whats_new_opens_once_and_the_migrations_run_once()
    {
        using var hub = new HubProcess();
        // Settings from an older run with PzStatus false. After start, What's new opens and
        // settings are rewritten with the current version, PzStatus true and WhatsNewPending
        // false.
        hub.WriteSettings(new() { ["LastRunVersion"] = "1.8.0", ["PzStatus"] = false });
        hub.Start().WaitReady();
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "whatsnew")), "What's new");
        var settings = File.ReadAllText(Path.Combine(hub.DataDir, "settings.json"));
        Assert.Contains($"\"LastRunVersion\": \"{Current}\"", settings);
        Assert.Contains("\"PzStatus\": true", settings);
        Assert.Contains("\"WhatsNewPending\": false", settings);
    }
}
