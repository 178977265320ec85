/*
 * Each test starts a hub with --send and some files, may launch it again with more, then acts as
 * send.html would by posting page messages through hub.Event. It reads back the window-post states
 * the program sends to the page. A send counts as done when the file appears under the browser's
 * sent folder for its target. The last test loads the real page in headless Chromium to see how it
 * renders a state.
 */
using System.Diagnostics;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 7's jobs: files handed to the program with --send go out through send.html.</summary>
public class SendTests
{
    /// <summary>
    /// Makes a file under the test home's "in" folder whose content is its own name, so every file
    /// is distinct and easy to trace.
    /// </summary>
    private static string Make(HubProcess hub, string name)
    {
        var path = Path.Combine(hub.Home, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, name);
        return path;
    }

    /// <summary>A first launch with --send (--data-dir goes first: everything after --send is a file).</summary>
    private static HubProcess Start(HubProcess hub, params string[] args) =>
        hub.Start(false, ["--data-dir", hub.DataDir, .. args]).WaitReady();

    /// <summary>
    /// A later launch names the data dir itself before --send, so Run adds no data-dir argument
    /// after the file list. Exit code 0 is required, and the files must then join the window
    /// already open.
    /// </summary>
    private static void Launch(HubProcess hub, params string[] files) =>
        Assert.Equal(0, hub.Run(["--data-dir", hub.DataDir, "--send", .. files], dataDirArg: false).Process.ExitCode);

    /// <summary>
    /// Counts window commands of one kind addressed to the Send window only.
    /// </summary>
    private static int Count(HubProcess hub, string cmd) => hub.Received().Count(m => Is(m, "cmd", cmd) && Is(m, "id", "send"));

    /// <summary>Waits for the n-th Send window, then loads its page (the page posts "ready").</summary>
    private static void Open(HubProcess hub, int n = 1)
    {
        // Waits for an exact count, so Open(hub, 2) waits for the second window after the first
        // was closed.
        WaitFor(() => Count(hub, "window-open") == n, "send window " + n);
        Page(hub, new { type = "ready" });
    }

    /// <summary>What the page's hub.post sends.</summary>
    private static void Page(HubProcess hub, object message) =>
        hub.Event(new { ev = "page", id = "send", json = JsonSerializer.Serialize(message) });

    /// <summary>Waits until the last state posted to the page matches.</summary>
    private static JsonElement State(HubProcess hub, Func<JsonElement, bool> match, string what)
    {
        JsonElement state = default;
        // Looks only at the newest post to the Send window and parses its JSON. Clone keeps the
        // element usable after the document goes away, and the assignment inside the predicate
        // hands back the state that matched.
        WaitFor(() => hub.Received().LastOrDefault(m => Is(m, "cmd", "window-post") && Is(m, "id", "send")) is { ValueKind: JsonValueKind.Object } post
            && match(state = JsonDocument.Parse(post.GetProperty("json").GetString()!).RootElement.Clone()), what);
        return state;
    }

    private static string Sent(HubProcess hub, string target, string name) => Path.Combine(hub.DataDir, "Browser", "sent", target, name);

    /// <summary>
    /// c.flac comes from a second launch but must join the first launch's window, the empty folder
    /// is counted as skipped instead of listed, and .mp3 and .flac count as media while .txt does
    /// not.
    /// </summary>
    [Fact]
    public void Send_opens_one_window_listing_the_files_of_both_launches_and_names_skipped_folders()
    {
        using var hub = new HubProcess();
        var folder = Directory.CreateDirectory(Path.Combine(hub.Home, "in", "folder")).FullName;
        Start(hub, "--send", Make(hub, "a.txt"), Make(hub, "b.mp3"), folder);
        Launch(hub, Make(hub, "c.flac"));
        Open(hub);
        var state = State(hub, s => s.GetProperty("files").GetArrayLength() == 3, "three files");
        Assert.Equal(new[] { "a.txt", "b.mp3", "c.flac" }, state.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
        Assert.Equal(new[] { false, true, true }, state.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("isMedia").GetBoolean()));
        Assert.Equal(1, state.GetProperty("skipped").GetInt32());
        Assert.Equal(1, Count(hub, "window-open"));
    }

    [Fact]
    public void Sending_hands_the_files_to_the_page_for_a_contact_the_shared_files_and_music()
    {
        using var hub = new HubProcess();
        var song = Make(hub, "song.mp3");
        Start(hub, "--send", song);
        Open(hub);
        // The contacts list reaches the page only through this event, and the state sent back must
        // carry it.
        hub.Event(new { ev = "send-targets", users = new[] { new { username = "bob", displayName = "Bob" } } });
        Assert.Equal("bob", State(hub, s => s.GetProperty("users").ValueKind == JsonValueKind.Array, "the contacts")
            .GetProperty("users")[0].GetProperty("username").GetString());
        // Each kind of send pairs with the folder name it lands in under Browser/sent.
        var sends = new (object Message, string Target)[]
        {
            (new { type = "send", kind = "contact", username = "bob" }, "contact-bob"),
            (new { type = "send", kind = "shared" }, "shared"),
            (new { type = "send", kind = "music" }, "music"),
        };
        for (var i = 0; i < sends.Length; i++)
        {
            // A good send closes the window, so every send after the first needs a new launch and
            // waits for the next window.
            if (i > 0) { Launch(hub, song); Open(hub, i + 1); }
            Page(hub, sends[i].Message);
            WaitFor(() => File.Exists(Sent(hub, sends[i].Target, "song.mp3")), sends[i].Target);
            // A good send closes the window.
            WaitFor(() => Count(hub, "window-close") == i + 1, "the window to close");
        }
    }

    [Fact]
    public void The_pages_error_shows_in_the_window_and_a_contact_needs_a_username()
    {
        using var hub = new HubProcess();
        Start(hub, "--background", "--send", Make(hub, "a.txt"));
        Open(hub);
        Page(hub, new { type = "send", kind = "contact" });
        Page(hub, new { type = "send", kind = "contact", username = "" });
        Page(hub, new { type = "send", kind = "contact", username = new string('x', 65) });
        // The main window is in the tray, and the page wants it on screen.
        Page(hub, new { type = "send", kind = "shared" });
        var state = State(hub, s => s.GetProperty("error").ValueKind == JsonValueKind.String, "the error");
        Assert.Equal("The AC-Server Hub window isn't open.", state.GetProperty("error").GetString());
        Assert.False(state.GetProperty("sending").GetBoolean());
        // Exactly one send-files command means none of the three bad contact sends got through.
        Assert.Single(hub.Received(), m => Is(m, "cmd", "send-files"));

        // open-hub shows the main window, and after that the same shared send reaches the page.
        Page(hub, new { type = "open-hub" });
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the main window");
        Page(hub, new { type = "send", kind = "shared" });
        WaitFor(() => File.Exists(Sent(hub, "shared", "a.txt")), "the file at the page");
    }

    [Fact]
    public void A_file_removed_from_the_list_is_not_sent()
    {
        using var hub = new HubProcess();
        Start(hub, "--send", Make(hub, "a.txt"), Make(hub, "b.txt"));
        Open(hub);
        // Removes by list position, so index 0 is a.txt and only b.txt is left to send.
        Page(hub, new { type = "remove", index = 0 });
        State(hub, s => s.GetProperty("files").GetArrayLength() == 1, "one file left");
        Page(hub, new { type = "send", kind = "shared" });
        WaitFor(() => File.Exists(Sent(hub, "shared", "b.txt")), "b.txt at the page");
        Assert.False(File.Exists(Sent(hub, "shared", "a.txt")));
    }

    /// <summary>
    /// Loads the real send.html from the browser side's local port in headless Chromium and checks
    /// that the state marks the server as not ready, the page names the count and shows the offline
    /// warning, and all three send buttons are disabled.
    /// </summary>
    [Fact]
    public void The_page_offers_no_send_while_the_server_is_not_ready()
    {
        using var hub = new HubProcess();
        Start(hub, "--send", Make(hub, "a.txt"));
        WaitFor(() => Count(hub, "window-open") == 1, "the send window");
        // Marks the page gone, which leaves serverReady false in the state the page will receive.
        hub.Event(new { ev = "page-gone" });
        var port = File.ReadAllText(Path.Combine(hub.DataDir, "Browser", "port")).Trim();
        // The virtual time budget lets the page's scripts run for up to five virtual seconds
        // before the DOM is dumped to standard output.
        using var chromium = Process.Start(new ProcessStartInfo("chromium",
            $"--headless --no-sandbox --disable-gpu --virtual-time-budget=5000 --dump-dom http://127.0.0.1:{port}/window/send")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error is drained and dropped, so Chromium's logging can't fill the pipe and
        // stall the process while stdout is read.
        chromium.ErrorDataReceived += (_, _) => { };
        chromium.BeginErrorReadLine();
        var dom = chromium.StandardOutput.ReadToEnd();
        Assert.True(chromium.WaitForExit(60000));
        Assert.False(State(hub, _ => true, "the state").GetProperty("serverReady").GetBoolean());
        Assert.Contains("<p class=\"note\" id=\"count\">1 file</p>", dom);
        Assert.Contains("<div class=\"warn\" id=\"offline\">", dom);
        foreach (var button in new[] { "contact", "shared", "music" })
            Assert.Contains($"<button id=\"{button}\" disabled=\"\">", dom);
    }
}
