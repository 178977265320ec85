/*
 * Checks the program's own pop-up notifications on the X display the way a user sees them. Page
 * events sent through HubProcess create, replace, remove and clear pop-ups, and each test finds a
 * pop-up by its exact window title, reads its geometry, samples screen pixels, and clicks and
 * types with xdotool. Window, WaitWindow, Pixels and Near turn the screen into values a test can
 * assert on, and Run starts each external tool and returns its standard output. Pop-ups are shown
 * without activation, so typing and Return are retried until the screen or the received messages
 * prove they landed.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>The pop-ups share the test run's screen and its pointer, so these run alone.</summary>
[CollectionDefinition("notification popups", DisableParallelization = true)]
public class NotificationPopupsCollection;

/// <summary>Issue 6's jobs: the app's own pop-ups, seen and clicked on the X screen as a user would.</summary>
[Collection("notification popups")]
public class NotificationTests
{
    [Fact]
    public void Chat_popup_shows_bottom_right_with_its_picture_is_replaced_by_its_tag_keeps_four_and_opens_the_chat()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        hub.Event(Chat("Ann 1", "ann", Picture(64, 64)));
        var ann = WaitWindow("Ann 1");
        var screen = Xdo("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
        // Pop-ups sit 12 pixels in from the bottom-right corner: on a 1920 by 1080 display the
        // right edge is at 1908 and the bottom at 1068.
        Assert.Equal((screen[0] - 12, screen[1] - 12), (ann.X + ann.W, ann.Y + ann.H));
        // The round picture's middle is the picture's colour, once the pop-up has painted it.
        WaitFor(() => Pixels(new Win(0, ann.X + 36, ann.Y + 36, 1, 1)).Single() is var middle
            && Math.Abs(middle.R - 200) < 8 && Math.Abs(middle.G - 40) < 8 && Math.Abs(middle.B - 40) < 8, "the picture's colour in its middle");

        // The tag is again chat:ann, so the new pop-up replaces the first one instead of adding
        // another.
        hub.Event(Chat("Ann 2", "ann"));
        WaitWindow("Ann 2");
        Assert.Null(Window("Ann 1"));

        // Four more tags would make five pop-ups, but only four are kept, and the oldest, Ann 2,
        // goes.
        for (var i = 1; i <= 4; i++) hub.Event(Chat("Note " + i, "n" + i));
        var newest = WaitWindow("Note 4");
        Assert.Equal(4, new[] { "Ann 2", "Note 1", "Note 2", "Note 3", "Note 4" }.Count(t => Window(t) != null));
        Assert.Null(Window("Ann 2"));

        // Clicking a pop-up's body opens that chat in the page, shows the main window and closes
        // the pop-up.
        Click(newest.X + 100, newest.Y + 20);
        WaitFor(() => hub.HasReceived(m => Is(m, "type", "open-chat") && Is(m, "from", "n4")), "the chat to open in the page");
        Assert.True(hub.HasReceived(m => Is(m, "cmd", "main-show")));
        WaitFor(() => Window("Note 4") == null, "the clicked pop-up to go");
    }

    [Fact]
    public void Quick_reply_reaches_the_page_and_the_result_shows_in_the_popup()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        hub.Event(Chat("Bea", "bea"));
        var bea = WaitWindow("Bea");
        // The text is typed before bea's next message so the pop-up is already in a reply when
        // that message arrives.
        TypeReply(bea, "On my way");
        // A message from the same person while typing updates this pop-up and keeps the text.
        hub.Event(Chat("Bea again", "bea"));
        // An unchanged window id shows the pop-up was updated in place rather than replaced.
        WaitFor(() => Window("Bea again")?.Id == bea.Id, "the pop-up in a reply to take the new message");
        SendFromBox(bea, () => Replies(hub) == 1, "the reply to reach the page");
        Assert.Contains(hub.Received(), m => Is(m, "type", "notify-reply") && Is(m, "to", "bea") && Is(m, "text", "On my way"));

        // A failed result tints the pop-up with the failure colour and keeps the text, so the next
        // Return sends it again as reply two.
        hub.Event(new { ev = "reply-result", to = "bea", ok = false });
        WaitFor(() => Pixels(bea).Any(c => Near(c, Color.FromArgb(0xff, 0x6b, 0x6b))), "the failure to show");
        SendFromBox(bea, () => Replies(hub) == 2, "the kept text to be sent again");

        hub.Event(new { ev = "reply-result", to = "bea", ok = true });
        WaitFor(() => Pixels(bea).Any(c => Near(c, Color.FromArgb(0x4c, 0xc3, 0x6b))), "the success to show");
        // After a success the box sends nothing more, so this Return must leave the count at two
        // after a second's wait.
        Xdo("key", "Return");
        Thread.Sleep(1000);
        Assert.Equal(2, Replies(hub));
    }

    [Fact]
    public void App_notices_replace_their_own_kind_and_a_click_does_what_their_kind_says()
    {
        using var hub = new HubProcess();
        var opened = Path.Combine(hub.Home, "opened");
        Directory.CreateDirectory(Path.Combine(hub.Home, "bin"));
        // Records which path a click opens, in the same way as the xdg-open script in MainTests.
        File.WriteAllText(Path.Combine(hub.Home, "bin", "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        Process.Start("chmod", "+x " + Path.Combine(hub.Home, "bin", "xdg-open"))!.WaitForExit();
        // b.zip really exists under dl; a.zip's path does not, and only its notice's title is
        // checked.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(hub.Home, "dl")).FullName, "b.zip");
        File.WriteAllText(file, "zip");
        hub.Start("--background").WaitReady();

        // Closing to the tray puts up an info notice saying the program is still running.
        hub.Event(new { ev = "menu-click", id = "close" });
        var hint = WaitWindow("AC-Server Hub is still running");
        hub.Event(new { ev = "download-progress", id = 1, state = "completed", name = "a.zip", path = file + ".a", received = 10, total = 10 });
        WaitWindow("Downloaded a.zip");
        // A second finished download replaces the first download notice, its own kind, while the
        // info hint stays on screen.
        hub.Event(new { ev = "download-progress", id = 2, state = "completed", name = "b.zip", path = file, received = 10, total = 10 });
        var done = WaitWindow("Downloaded b.zip");
        Assert.Null(Window("Downloaded a.zip"));

        Click(done.X + 100, done.Y + 20);
        // Clicking a download notice opens the folder that holds the file.
        WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == Path.GetDirectoryName(file), "a download notice's click to show the file");
        var shows = hub.Received().Count(m => Is(m, "cmd", "main-show"));
        // The hint is looked up again by name so that its current position is the one clicked.
        hint = Window(hint.Name)!;
        Click(hint.X + 100, hint.Y + 20);
        WaitFor(() => hub.Received().Count(m => Is(m, "cmd", "main-show")) > shows, "an info notice's click to show the app");
    }

    [Fact]
    public void Update_notice_button_installs_the_update()
    {
        using var hub = new HubProcess();
        // A unique installer name carrying version 99.5.0 goes into the server's hub-app folder.
        // The dry run only logs the path it would run under the temp folder, and finally deletes
        // that path.
        var name = $"ACServerHubSetup-{Guid.NewGuid():N}-99.5.0.exe";
        Directory.CreateDirectory(Path.Combine(hub.ServerData, "hub-app"));
        File.WriteAllBytes(Path.Combine(hub.ServerData, "hub-app", name), new byte[100_000]);
        var installer = Path.Combine(Path.GetTempPath(), "ACServerHub-update", name);
        // AutoUpdate false leaves installing to the notice's button.
        hub.WriteSettings(new() { ["AutoUpdate"] = false });
        try
        {
            hub.Start("--background", "--update-dry-run").WaitReady();
            var notice = WaitWindow("AC-Server Hub 99.5.0 is available", 60);
            // Clicks the notice at its horizontal middle, 27 pixels above its bottom edge, where
            // its button is.
            Click(notice.X + notice.W / 2, notice.Y + notice.H - 27);
            WaitFor(() => hub.Log.Contains($"update dry run: would run \"{installer}\""), "the notice's button to install");
        }
        finally { File.Delete(installer); }
    }

    [Fact]
    public void Page_removes_a_popup_by_its_tag_and_clears_them_all()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        hub.Event(Chat("Cy", "cy"));
        hub.Event(Chat("Dee", "dee"));
        WaitWindow("Dee");
        // Removal by tag closes only the chat:cy pop-up; notify-clear later closes every one that
        // is left.
        hub.Event(new { ev = "notify-remove", tag = "chat:cy" });
        WaitFor(() => Window("Cy") == null, "the removed pop-up to go");
        Assert.NotNull(Window("Dee"));
        hub.Event(Chat("Eve", "eve"));
        WaitWindow("Eve");
        hub.Event(new { ev = "notify-clear" });
        WaitFor(() => Window("Dee") == null && Window("Eve") == null, "every pop-up to go");
    }

    [Fact]
    public void Pictures_are_kept_as_small_pngs_and_removed_after_two_weeks()
    {
        using var hub = new HubProcess();
        var dir = Directory.CreateDirectory(Path.Combine(hub.DataDir, "notification-images")).FullName;
        // One-byte files aged 15 and 13 days: by the time the new picture is saved, old.png must
        // be gone and recent.png kept, so two weeks is the cut-off.
        foreach (var (name, days) in new[] { ("old.png", 15), ("recent.png", 13) })
        {
            File.WriteAllBytes(Path.Combine(dir, name), [1]);
            File.SetLastWriteTimeUtc(Path.Combine(dir, name), DateTime.UtcNow.AddDays(-days));
        }
        hub.Start("--background").WaitReady();
        // A 1024 by 512 picture must be saved as a PNG scaled to 256 by 128, keeping its 2:1
        // shape; its file name is 24 characters plus ".png", 28 in all.
        hub.Event(Chat("Fay", "fay", Picture(1024, 512)));
        WaitWindow("Fay");
        var saved = Directory.GetFiles(dir).Select(Path.GetFileName).Except(["recent.png"]).Single()!;
        using (var image = Image.FromFile(Path.Combine(dir, saved)))
            Assert.Equal((ImageFormat.Png.Guid, 256, 128), (image.RawFormat.Guid, image.Width, image.Height));
        Assert.Equal(24 + 4, saved.Length);
    }

    [Fact]
    public void A_new_popup_shows_when_every_older_one_is_in_a_reply()
    {
        // Four pop-ups is the limit, but none of these may be dropped while its reply box holds
        // text, so Kim shows as a fifth.
        using var hub = new HubProcess().Start("--background").WaitReady();
        var names = new[] { "Gus", "Hal", "Ida", "Jo" };
        // Text in each reply box keeps those four in a reply, each typed into before the next notice comes.
        foreach (var name in names)
        {
            hub.Event(Chat(name, name.ToLowerInvariant()));
            TypeReply(WaitWindow(name), "Soon");
        }
        hub.Event(Chat("Kim", "kim"));
        WaitWindow("Kim");
        Assert.All(names, n => Assert.NotNull(Window(n)));
    }

    /// <summary>
    /// The tag is "chat:" plus the sender. That is what makes one person's messages replace each
    /// other, and it is what notify-remove names.
    /// </summary>
    private static object Chat(string title, string from, string? icon = null) =>
        new { ev = "notify", title, body = "Are you coming tonight?", tag = "chat:" + from, from, fromName = from, icon };

    /// <summary>
    /// Paints a solid 200,40,40 image and returns it as a PNG data URL, the form the notify event's
    /// icon carries.
    /// </summary>
    private static string Picture(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.FromArgb(200, 40, 40));
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }

    private static int Replies(HubProcess hub) => hub.Received().Count(m => Is(m, "type", "notify-reply"));

    private sealed record Win(long Id, int X, int Y, int W, int H, string Name = "");

    /// <summary>The top-level window with this name on the screen, or null.</summary>
    private static Win? Window(string name)
    {
        // The name is anchored with ^ and $ so that, for example, "Ann" cannot match "Ann 2"; the
        // first visible match is taken.
        var id = Xdo("search", "--onlyvisible", "--name", "^" + name + "$").Split('\n').FirstOrDefault(l => l.Length > 0);
        if (id == null) return null;
        // Turns the KEY=value lines of the --shell output into a dictionary of integers.
        var shell = Xdo("getwindowgeometry", "--shell", id).Split('\n').Where(l => l.Contains('='))
            .ToDictionary(l => l[..l.IndexOf('=')], l => int.Parse(l[(l.IndexOf('=') + 1)..]));
        if (!shell.ContainsKey("X")) return null;   // it closed between the search and the look
        return new Win(long.Parse(id), shell["X"], shell["Y"], shell["WIDTH"], shell["HEIGHT"], Xdo("getwindowname", id).Trim());
    }

    private static Win WaitWindow(string name, int seconds = 20)
    {
        Win? found = null;
        // Assigns inside the condition, so the window seen on the successful poll is the one
        // returned.
        WaitFor(() => (found = Window(name)) != null, "the pop-up " + name, seconds);
        return found!;
    }

    private static void Click(int x, int y)
    {
        // Each click is followed by a 300 ms pause to let the pop-up handle it before the next
        // step.
        Xdo("mousemove", x.ToString(), y.ToString(), "click", "1");
        Thread.Sleep(300);
    }

    /// <summary>Clicks into the pop-up's reply box and types, again until the text shows in the box (text-coloured in more
    /// columns than the one of an empty box's caret): the pop-up is shown without activation, so keys typed before Mono has
    /// handled the click go elsewhere, and are lost.</summary>
    private static void TypeReply(Win w, string text)
    {
        // The checked area is 262 by 20 pixels, starting 13 in from the left and 33 up from the
        // bottom. The click lands 22 up, inside it. Text counts as shown only when more than five
        // distinct columns hold the text colour.
        var inBox = new Win(0, w.X + 13, w.Y + w.H - 33, 262, 20);
        Retry(() => { Click(w.X + 100, w.Y + w.H - 22); Xdo("type", "--delay", "30", text); },
            () => Pixels(inBox).Select((c, i) => (c, column: i % inBox.W)).Where(p => Near(p.c, Color.FromArgb(0xe8, 0xe9, 0xed)))
                .Select(p => p.column).Distinct().Count() > 5, "the typed text to show in the reply box");
    }

    /// <summary>Clicks into the pop-up's reply box and presses Return, again until <paramref name="done"/>: a Return
    /// can go elsewhere and be lost (seen once in CI with the typed text shown in the box), and one more while the
    /// reply is being sent sends nothing.</summary>
    private static void SendFromBox(Win w, Func<bool> done, string what) =>
        Retry(() => { Click(w.X + 100, w.Y + w.H - 22); Xdo("key", "Return"); }, done, what);

    /// <summary>
    /// Sums the three channel differences: 0xe0e9ed against 0xe8e9ed differs by 8 and is near; a
    /// sum of 30 or more is not.
    /// </summary>
    private static bool Near(Color a, Color b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 30;

    /// <summary>What the screen shows in the window's area, as a person sees it.</summary>
    private static List<Color> Pixels(Win w)
    {
        // Captures the root window, cropped to the given area, into a temporary PNG that is
        // deleted afterwards.
        var file = Path.GetTempFileName() + ".png";
        Run("import", "-window", "root", "-crop", $"{w.W}x{w.H}+{w.X}+{w.Y}", file);
        try
        {
            using var bitmap = new Bitmap(file);
            // Lists pixels row by row: index i is column i % width and row i / width, so with
            // width 262 index 300 is column 38 of row 1; TypeReply's column count relies on this
            // order.
            return Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)).ToList();
        }
        finally { File.Delete(file); }
    }

    private static string Xdo(params string[] args) => Run("xdotool", args);

    private static string Run(string file, params string[] args)
    {
        // Wraps each argument in double quotes and joins them into one command line; standard
        // output is read to the end before waiting for exit.
        var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
