/*
 * Drives a running hub process on the shared X display to check screenshots end to end. A menu
 * click or a Preferences message opens the region picker, and xdotool then drags across it or
 * presses Escape. The tests then look for the PNG in the data folder, the image on the clipboard
 * and the paste recorded under the browser's sent folder. Other tests seed old files or send
 * shortcut messages and read the log and settings.json. The last tests start no process: they
 * build half-float pixel buffers, pass them to ToneMap.Render and UltraHdrJpeg.Encode, and check
 * pixel bytes, colour ratios and the JPEG's segment layout.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using HubDesktop.Screenshots;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>The whole X screen is used, so nothing else runs beside these.</summary>
[CollectionDefinition("screen", DisableParallelization = true)]
public class ScreenCollection;

/// <summary>Issue 11's jobs: screenshots from the menu and Preferences, the picker, the sweep, the
/// shortcut, and the HDR path's rules on pixels made here.</summary>
[Collection("screen")]
public class ScreenshotTests
{
    /// <summary>
    /// Anchored pattern for the picker window's title, which xdotool's --name treats as a regular
    /// expression, so only a window with exactly this title matches.
    /// </summary>
    private const string Picker = "^Screenshot region$";

    /// <summary>
    /// The drag from (100,100) to (300,250) must give a 200x150 PNG, a paste of that same file
    /// name, a send-files command that targets the paste and requires a visible window, and an
    /// image on the clipboard.
    /// </summary>
    [Fact]
    public void Menu_screenshot_saves_the_dragged_region_copies_it_and_pastes_it_into_the_chat()
    {
        using var hub = new HubProcess().Start().WaitReady();
        // The menu click waits for main-show, so the chat page has a visible window to take the
        // paste.
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the main window");
        hub.Event(new { ev = "menu-click", id = "screenshot" });
        Drag(100, 100, 300, 250);

        var file = WaitForScreenshot(hub);
        // The file name carries the capture time as date and dotted clock time, for example
        // "Screenshot 2024-05-01 14.03.09.png".
        Assert.Matches(@"^Screenshot \d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d\.png$", Path.GetFileName(file));
        // Width and height are the drag's deltas: 300-100 and 250-100.
        Assert.Equal((200, 150), PngSize(file));
        // The paste counts as delivered once a file with the saved screenshot's name shows up
        // under sent/paste.
        WaitFor(() => File.Exists(Path.Combine(hub.DataDir, "Browser", "sent", "paste", Path.GetFileName(file))), "the paste into the chat");
        Assert.Contains(hub.Received(), m => Is(m, "cmd", "send-files") && m.GetProperty("target").GetProperty("kind").GetString() == "paste"
            && m.GetProperty("requireVisible").GetBoolean());
        // xclip lists the clipboard's offered formats, and PIXMAP among them means an image was
        // copied.
        Assert.Contains("PIXMAP", X("xclip", "-selection clipboard -t TARGETS -o").Output);
    }

    /// <summary>
    /// Cancelling twice must leave nothing saved or sent, and it must not break the picker for the
    /// pick that follows.
    /// </summary>
    [Fact]
    public void Esc_in_the_picker_cancels_and_saves_nothing_and_a_pick_after_two_cancels_works()
    {
        using var hub = new HubProcess().Start().WaitReady();
        for (var i = 0; i < 2; i++)
        {
            hub.Event(new { ev = "menu-click", id = "screenshot" });
            // The search, focus and Escape run as one xdotool chain that fails while no visible
            // picker exists, so WaitFor retries until the picker is up and has taken the key.
            WaitFor(() => X("xdotool", $"search --onlyvisible --name \"{Picker}\" windowfocus --sync key Escape").Code == 0, "the picker");
            // The next round starts only once the search finds no visible picker, so a new menu
            // click never meets the old picker.
            WaitFor(() => X("xdotool", $"search --onlyvisible --name \"{Picker}\"").Code != 0, "the picker to close", 15);
        }
        // Passes whether the Screenshots folder was never made or exists but is empty.
        Assert.False(Directory.Exists(Path.Combine(hub.DataDir, "Screenshots")) && Directory.EnumerateFiles(Path.Combine(hub.DataDir, "Screenshots")).Any());
        Assert.DoesNotContain(hub.Received(), m => Is(m, "cmd", "send-files"));

        hub.Event(new { ev = "menu-click", id = "screenshot" });
        Drag(100, 100, 300, 250);
        var file = WaitForScreenshot(hub);
        WaitFor(() => File.Exists(Path.Combine(hub.DataDir, "Browser", "sent", "paste", Path.GetFileName(file))), "the paste into the chat");
    }

    /// <summary>
    /// Started in the background with the page gone, the screenshot must still be saved and the
    /// main window shown, but the paste must wait until the page reports ready.
    /// </summary>
    [Fact]
    public void From_Preferences_with_no_page_the_window_is_shown_and_the_screenshot_delivered_when_the_page_is_ready()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        // The page went away (as when the browser reloads it); the window is in the tray.
        hub.Event(new { ev = "page-gone" });
        OpenPreferences(hub);
        hub.Page("settings", new { type = "screenshot" });
        Drag(50, 60, 170, 140);

        var file = WaitForScreenshot(hub);
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "main-show")), "the main window to be shown");
        // Gives the program a second in which a premature send would show up before the assertion
        // that none happened.
        Thread.Sleep(1000);
        Assert.DoesNotContain(hub.Received(), m => Is(m, "cmd", "send-files"));
        hub.Event(new { ev = "page-ready" });
        WaitFor(() => File.Exists(Path.Combine(hub.DataDir, "Browser", "sent", "paste", Path.GetFileName(file))), "the paste once the page is there");
    }

    /// <summary>
    /// Both files carry old dates in their names and only their write times differ, so the age must
    /// come from the write time: 3.1 days is past the limit and 2.9 days is not.
    /// </summary>
    [Fact]
    public void Screenshots_older_than_three_days_are_removed_at_start()
    {
        using var hub = new HubProcess();
        var folder = Directory.CreateDirectory(Path.Combine(hub.DataDir, "Screenshots")).FullName;
        var old = Path.Combine(folder, "Screenshot 2020-01-01 10.00.00.png");
        var recent = Path.Combine(folder, "Screenshot 2020-01-05 10.00.00.png");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3.1));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-2.9));
        hub.Start("--background").WaitReady();
        WaitFor(() => !File.Exists(old), "the old screenshot to go");
        Assert.True(File.Exists(recent));
    }

    /// <summary>
    /// Checks that refused shortcuts never reach registration, that a good one is saved in
    /// canonical form, and that the shortcut's window leaves with the process on quit.
    /// </summary>
    [Fact]
    public void Preferences_refuses_bad_or_taken_shortcuts_stores_a_good_one_canonically_and_registers_it_until_exit()
    {
        using var hub = new HubProcess().Start("--background").WaitReady();
        // The stand-in Windows has no global shortcut to give, and the reason is what the app says.
        const string Reason = "Windows or another program already uses that shortcut";
        // At start the default Alt+Shift+S is tried, and the log records the refusal reason next
        // to it.
        WaitFor(() => hub.Log.Contains("screenshot shortcut Alt+Shift+S: " + Reason), "the default shortcut's attempt");
        OpenPreferences(hub);
        // Refused because it has no Ctrl, Alt or Win modifier.
        hub.Page("settings", new { type = "set-hotkey", value = "Shift+A" });
        hub.Page("settings", new { type = "set-hotkey", value = "shift + alt + r" }); // the replay shortcut
        hub.Page("settings", new { type = "hotkey-recording", on = true });
        hub.Page("settings", new { type = "set-hotkey", value = "ctrl + shift + f5" });
        // The messages go in order, so this log line shows the last shortcut was tried after
        // recording ended.
        WaitFor(() => hub.Log.Contains("screenshot shortcut Ctrl+Shift+F5: " + Reason), "the new shortcut's attempt");
        Assert.Contains("\"ScreenshotHotkey\": \"Ctrl\\u002BShift\\u002BF5\"", File.ReadAllText(Path.Combine(hub.DataDir, "settings.json")));
        // Neither refused one got as far as registering; recording stood the shortcut down, and setting
        // one ends the recording (the old one is back) before the new one is registered.
        Assert.Equal(["Alt+Shift+S", "Alt+Shift+S", "Ctrl+Shift+F5"],
            hub.Log.Split('\n').Where(l => l.Contains("screenshot shortcut ")).Select(l => l.Split(' ')[5].TrimEnd(':')));

        // Quitting lets the shortcut's window go with the rest.
        hub.Event(new { ev = "menu-click", id = "quit" });
        // Thirty seconds is given for the process to exit after the quit item.
        Assert.True(hub.Process!.WaitForExit(30000));
        Assert.Contains(" exited", hub.Log);
        Assert.DoesNotContain("ScreenshotService.Dispose", hub.Log);
    }

    /// <summary>
    /// Parse trims spaces, ignores case and sorts modifiers so Shift follows Ctrl and Alt. It
    /// returns null with no Ctrl, Alt or Win, or with any key other than one letter, digit, or F1
    /// to F12 without a leading zero, or with a second key.
    /// </summary>
    [Theory]
    [InlineData("alt+shift+s", "Alt+Shift+S")]
    [InlineData(" shift + CTRL + 5 ", "Ctrl+Shift+5")]
    [InlineData("Win+f12", "Win+F12")]
    [InlineData("Shift+A", null)]
    [InlineData("Ctrl+F13", null)]
    [InlineData("Ctrl+F01", null)]
    [InlineData("Ctrl+A+B", null)]
    [InlineData("Alt+Space", null)]
    public void A_shortcut_needs_ctrl_alt_or_win_and_one_letter_digit_or_F_key(string text, string? canonical) =>
        Assert.Equal(canonical, Hotkey.Parse(text)?.ToString());

    /// <summary>
    /// Pixel 0 is exactly white, pixel 1 half of it, pixel 2 has NaN red and pixel 3 is negative.
    /// Since nothing is brighter than white, no gain map is made even though one is asked for.
    /// </summary>
    [Fact]
    public void Below_two_percent_over_white_nothing_rolls_off_white_is_the_screens_and_bad_pixels_are_black()
    {
        // A 240-nit white is 3.0 in scRGB.
        var tone = ToneMap.Render(Pixels(4, 1, x => x switch { 0 => (3, 3, 3), 1 => (1.5f, 1.5f, 1.5f), 2 => (float.NaN, 0, 0), _ => (-1, -1, -1) }),
            4, new Rectangle(0, 0, 4, 1), 240, withGainMap: true);
        Assert.Null(tone.GainMap);
        Assert.Equal(new byte[] { 255, 255, 255, 255, 188, 188, 188, 255, 0, 0, 0, 255, 0, 0, 0, 255 }, tone.Bgra);
    }

    /// <summary>
    /// Uses the Render helper's picture, where white is 1.0 at 80 nits, so the orange (4,2,1) is
    /// four times white and the grey 0.25 is a quarter.
    /// </summary>
    [Fact]
    public void Brightness_over_white_rolls_off_keeping_hue_and_the_gain_map_holds_what_was_lost()
    {
        // A 100x100 region inside a bigger picture: a tenth of it is an orange four times brighter than
        // white, the rest a grey at a quarter of white; outside the region everything is far brighter.
        var tone = Render(out var region);
        // The region's first pixel lies in the grey part, and 137 is the sRGB byte whose linear
        // value is about 0.25, so the grey passes through unchanged.
        Assert.Equal(new byte[] { 137, 137, 137, 255 }, tone.Bgra.Take(4).ToArray());
        // The region's last pixel is in the orange band at the bottom. BGRA bytes give B, G, R
        // after Take(3), and each is converted back to linear light.
        var bright = tone.Bgra.Skip((region.Width * region.Height - 1) * 4).Take(3).Select(Linear).ToArray(); // B, G, R
        // Red is brought down to about white, while green and blue keep the source's 2:4 and 1:4
        // ratios to red within a small tolerance.
        Assert.InRange(bright[2], 0.95, 1.0);
        Assert.InRange(bright[1] / bright[2], 0.47, 0.53);
        Assert.InRange(bright[0] / bright[2], 0.22, 0.28);
        // The same pixels as the bitmap that is pasted and saved as PNG.
        using (var pasted = HubDesktop.Native.ScreenGrab.ToBitmap(tone.Bgra, region.Width, region.Height))
        {
            Assert.Equal(Color.FromArgb(255, 137, 137, 137), pasted.GetPixel(0, 0));
            // Bgra[^4], Bgra[^3] and Bgra[^2] are the last pixel's B, G and R, put back into ARGB
            // order here.
            Assert.Equal(Color.FromArgb(255, tone.Bgra[^2], tone.Bgra[^3], tone.Bgra[^4]), pasted.GetPixel(99, 99));
        }

        var map = tone.GainMap!;
        // The grey needs no boost, so the map's floor is log2 of 1.
        Assert.Equal(0f, map.MinLog2);
        // The orange lost a factor of about 4 when rolled off to white, and log2(4) is 2.
        Assert.InRange(map.MaxLog2, 1.8f, 2.2f);
        // The grey's pixel gets the lowest map value and the orange's the highest.
        Assert.Equal(0, map.Pixels[0]);
        Assert.Equal(255, map.Pixels[^1]);
    }

    /// <summary>
    /// Checks that the encoder lays out the SDR JPEG first and the gain map JPEG after it, with an
    /// MPF index whose sizes and offsets point exactly at the second image.
    /// </summary>
    [Fact]
    public void Ultra_hdr_jpeg_is_the_sdr_picture_with_the_gain_map_after_it_where_mpf_says()
    {
        var tone = Render(out var region);
        var jpeg = UltraHdrJpeg.Encode(tone.Bgra, region.Width, region.Height, tone.GainMap!);

        // The XMP segment comes straight after SOI, and the MPF index gives the gain map's place.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1 }, jpeg.Take(4).ToArray());
        // MPF offsets count from the byte-order mark just after the "MPF\0" tag, so its position
        // is the base for every offset read below.
        var endian = IndexOf(jpeg, "MPF\0") + 4;
        // The APP2 marker sits 8 bytes before that mark: 2 bytes of marker, 2 of length and the
        // 4-byte tag.
        Assert.Equal(new byte[] { 0xFF, 0xE2 }, jpeg.Skip(endian - 8).Take(2).ToArray());
        // Big-endian fields of the MP entries: the primary image's size, the gain map's size and
        // the gain map's offset, the last made absolute by adding the base.
        int primary = U32(jpeg, endian + 54), mapSize = U32(jpeg, endian + 70), mapAt = endian + U32(jpeg, endian + 74);
        // The primary image starts at byte 0, so its size must equal where the gain map begins.
        Assert.Equal(primary, mapAt);
        Assert.Equal(jpeg.Length, primary + mapSize);
        // The primary ends with EOI just before the map's offset, and the gain map opens with SOI
        // and its own APP1 metadata segment.
        Assert.Equal(new byte[] { 0xFF, 0xD9, 0xFF, 0xD8, 0xFF, 0xE1 }, jpeg.Skip(mapAt - 2).Take(6).ToArray());
        // The gain map's XMP states GainMapMax as MaxLog2 in invariant culture with up to six
        // decimals, matching what the encoder wrote.
        Assert.Contains($"hdrgm:GainMapMax=\"{tone.GainMap!.MaxLog2.ToString("0.######", CultureInfo.InvariantCulture)}\"", Encoding.UTF8.GetString(jpeg, mapAt, mapSize));

        // Both decode as the region's size; the primary keeps the grey.
        using var sdr = new Bitmap(new MemoryStream(jpeg));
        // The slice of the buffer holding the gain map decodes as a JPEG of its own.
        using var gain = new Bitmap(new MemoryStream(jpeg, mapAt, mapSize));
        Assert.Equal(region.Size, sdr.Size);
        Assert.Equal(region.Size, gain.Size);
        // A band around 137 allows for JPEG loss in the grey.
        Assert.InRange(sdr.GetPixel(0, 0).G, 133, 141);
    }

    /// <summary>
    /// Builds a 120x110 picture whose 100x100 region at (10,5) holds a grey with an orange band
    /// across its last ten rows, one tenth of the region. Everything outside is 100, which must not
    /// change the result because Render receives the region.
    /// </summary>
    private static ToneMap.Result Render(out Rectangle region)
    {
        var inside = new Rectangle(10, 5, 100, 100);
        region = inside;
        var pixels = Pixels(120, 110, i =>
        {
            // Turns the flat pixel index into coordinates. Index 1205, for example, gives x=5 and
            // y=10, which lies outside the region.
            int x = i % 120, y = i / 120;
            if (!inside.Contains(x, y)) return (100, 100, 100);
            return y - inside.Y >= 90 ? (4, 2, 1) : (0.25f, 0.25f, 0.25f);
        });
        // The white level here is 80 nits, which makes scRGB 1.0 the screen's white.
        return ToneMap.Render(pixels, 120, inside, 80, withGainMap: true);
    }

    /// <summary>
    /// Builds an RGBA half buffer, four values per pixel in row order with alpha always 1, taking
    /// each colour from the callback by pixel index.
    /// </summary>
    private static Half[] Pixels(int width, int height, Func<int, (float R, float G, float B)> at)
    {
        var pixels = new Half[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            var (r, g, b) = at(i);
            pixels[i * 4] = H(r);
            pixels[i * 4 + 1] = H(g);
            pixels[i * 4 + 2] = H(b);
            pixels[i * 4 + 3] = H(1);
        }
        return pixels;
    }

    /// <summary>A float as IEEE half bits (the values here are normal numbers, zero or NaN).</summary>
    private static Half H(float f)
    {
        if (float.IsNaN(f)) return new Half(0x7E00);
        if (f == 0) return new Half(0);
        var bits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
        // Moves the sign bit from bit 31 to bit 15, re-biases the exponent from 127 to 15 by
        // subtracting 112, and keeps the mantissa's top 10 bits, cutting off the rest. For
        // example, 3.0f is 0x40400000: exponent 128 becomes 16, the mantissa gives 0x200, and the
        // result is 0x4200, which is 3.0 as a half.
        return new Half((ushort)(((bits >> 16) & 0x8000) | ((((bits >> 23) & 0xFF) - 112) << 10) | ((bits >> 13) & 0x3FF)));
    }

    /// <summary>
    /// The sRGB decoding curve, linear below 0.04045 and a 2.4 power above. The byte 137 gives
    /// v≈0.537 and a linear value of about 0.25.
    /// </summary>
    private static double Linear(byte srgb) => srgb / 255.0 is var v && v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);

    /// <summary>
    /// Finds the first place where the ASCII text occurs by a plain scan. First throws when no
    /// match exists, which fails the test.
    /// </summary>
    private static int IndexOf(byte[] data, string what) =>
        Enumerable.Range(0, data.Length - what.Length).First(i => Encoding.ASCII.GetString(data, i, what.Length) == what);

    /// <summary>
    /// Reads a big-endian unsigned 32-bit field, as JPEG's MPF with a big-endian mark and PNG both
    /// use.
    /// </summary>
    private static int U32(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

    private static (int, int) PngSize(string file)
    {
        var head = File.ReadAllBytes(file);
        // A PNG opens with an 8-byte signature, then the IHDR chunk's 4-byte length and 4-byte
        // type, so width is at byte 16 and height at byte 20.
        return (U32(head, 16), U32(head, 20));
    }

    private static void OpenPreferences(HubProcess hub)
    {
        // Opens Preferences through a second launch, the same way a user's command would.
        hub.Run(["--preferences"]);
        // Until settings.html is embedded, opening fails after the window is made, and the window
        // still takes its page's messages.
        WaitFor(() => hub.HasReceived(m => Is(m, "cmd", "window-open") && Is(m, "id", "settings")) || hub.Log.Contains("SettingsWindow.Open"), "Preferences");
    }

    private static string WaitForScreenshot(HubProcess hub)
    {
        var folder = Path.Combine(hub.DataDir, "Screenshots");
        WaitFor(() => Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any(), "the screenshot file");
        // Single throws if more than one file is there, so each test must produce exactly one
        // screenshot.
        return Directory.EnumerateFiles(folder).Single();
    }

    /// <summary>A person's drag on the picker once it shows.</summary>
    private static void Drag(int x1, int y1, int x2, int y2)
    {
        WaitFor(() => X("xdotool", $"search --onlyvisible --name \"{Picker}\"").Code == 0, "the picker");
        // Presses at the start, pauses at the midpoint and at the end, then releases, so the
        // picker sees a real motion path instead of a jump. A non-zero exit code from xdotool
        // fails the test.
        Assert.Equal(0, X("xdotool", $"mousemove {x1} {y1} mousedown 1 sleep 0.2 mousemove {(x1 + x2) / 2} {(y1 + y2) / 2} sleep 0.2 mousemove {x2} {y2} sleep 0.2 mouseup 1").Code);
    }

    private static (int Code, string Output) X(string tool, string args)
    {
        // Both output streams are redirected so the tools print nothing into the test run.
        using var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to the end before WaitForExit, so a tool that fills the pipe
        // can't block while the test waits on it.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}
