/*
 * Plays games end to end through game-play events, with emulator builds taken from stubs/emulators
 * that the server offers under hub-app. Hub copies the builds into the server's data and signs in;
 * ServerFile and Zip place game files and mods; Play and Gc build the events; Wait picks the n-th
 * game-state post of a given state. The tests then check what the program leaves on disk:
 * downloaded games, emulator config files, mod folders, and the logs the emulators write. One test
 * calls DolphinTool directly against a small HttpListener of its own, and one calls
 * GameLauncher.Pad directly, without a running program.
 */
using System.IO.Compression;
using System.Text.Json;
using HubDesktop.Games;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 14's jobs: games played through the page's game-play events, in the emulator stand-ins
/// (stubs/emulators) that the server stand-in offers as its Dolphin and Lichii builds.</summary>
public class GamesTests
{
    /// <summary>
    /// The disc starts with the bytes GALE01, the same code Gc sends, followed by 1,048,576
    /// patterned bytes (i*7 truncated to a byte), so its length is 1,048,582.
    /// </summary>
    internal static readonly byte[] Disc = [.. "GALE01"u8.ToArray(), .. Enumerable.Range(0, 1 << 20).Select(i => (byte)(i * 7))];

    /// <summary>The program signed in, with the server offering both emulator stand-ins; what runs beside it starts first.</summary>
    internal static HubProcess Hub(Action<HubProcess>? beside = null)
    {
        var hub = new HubProcess();
        beside?.Invoke(hub);
        // Each emulator executable goes into hub-app/<tool>/ in the server's data, which is where
        // the server offers it from.
        foreach (var (tool, exe) in new[] { ("dolphin", "Dolphin.exe"), ("lichii", "eden-cli.exe") })
        {
            Directory.CreateDirectory(Path.Combine(hub.ServerData, "hub-app", tool));
            File.Copy(Path.Combine(Root, "stubs", "emulators", "bin", "Debug", "net48", exe), Path.Combine(hub.ServerData, "hub-app", tool, exe));
        }
        // beside has already run, before these copies and before Start, so anything it sets up is
        // in place when the program first looks.
        hub.Start().WaitReady().SignIn();
        return hub;
    }

    /// <summary>A file of the server's data folder (a game's, a mod's).</summary>
    internal static void ServerFile(HubProcess hub, string path, byte[] bytes)
    {
        var full = Path.Combine(hub.ServerData, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable once the archive is disposed; disposing it
        // writes the zip's central directory, without which ToArray would not give a readable zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        // Each entry's writer is disposed before the next CreateEntry, because create mode allows
        // only one open entry at a time.
        return ms.ToArray();
    }

    internal static void Play(HubProcess hub, string action, object? fields = null)
    {
        // Anonymous fields are round-tripped through JSON into a dictionary, so ev and action can
        // be added as ordinary keys; they overwrite any fields of the same names.
        var ev = fields is null ? [] : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(fields))!;
        ev["ev"] = JsonSerializer.SerializeToElement("game-play");
        ev["action"] = JsonSerializer.SerializeToElement(action);
        hub.Event(ev);
    }

    /// <summary>
    /// Builds the start fields for a game with system "gc" and the file Game.iso. The size is
    /// Disc.Length, so a download is complete at 1,048,582 bytes.
    /// </summary>
    internal static Dictionary<string, object?> Gc(string id, int seats = 1, object[]? mods = null, byte[]? save = null) => new()
    {
        ["id"] = id, ["system"] = "gc", ["file"] = "Game.iso", ["rev"] = "1", ["size"] = Disc.Length, ["code"] = "GALE01",
        ["seats"] = seats, ["mods"] = mods ?? [], ["save"] = save,
    };

    /// <summary>The n-th game-state the page got in that state.</summary>
    private static JsonElement Wait(HubProcess hub, string state, int n = 1)
    {
        JsonElement found = default;
        // Counts across every post so far, so after a stop and a restart the second "playing" is n
        // = 2. The assignment inside the condition carries the matched message out of the lambda.
        WaitFor(() => hub.Received().Where(m => Is(m, "type", "game-state") && Is(m, "state", state)).Skip(n - 1).FirstOrDefault() is { ValueKind: JsonValueKind.Object } m
            && (found = m).ValueKind != JsonValueKind.Undefined, $"game-state {state} #{n}");
        return found;
    }

    private static string Text(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    private static void WaitLog(string log, string line) => WaitFor(() => Text(log).Contains(line), line);

    /// <summary>
    /// Decodes the base64 save that an ended state carries and lists the zip's entry names.
    /// </summary>
    private static List<string> Entries(JsonElement ended) =>
        [.. new ZipArchive(new MemoryStream(ended.GetProperty("save").GetBytesFromBase64())).Entries.Select(e => e.FullName)];

    [Fact]
    public void A_page_pad_reaches_DsuServer_in_RetroPad_order()
    {
        // The result has 24 values: the first 16 are checked as button slots and the last 8 as
        // axis slots, in 16-bit units such as 32767 and 16384.
        var v = GameLauncher.Pad([1, 0, 0, 1, 0, 0, 0.5, 0, 0, 1, 0, 0, 1], [1, -0.5, 0, 1]);
        Assert.Equal([1, 0, 0, 1, 1, 0, 0, 0, 0, 1, 0, 0, 16384, 0, 0, 0], v.Take(16));
        Assert.Equal([32767, 0, 0, 16384, 0, 0, 32767, 0], v.Skip(16));
    }

    [Fact]
    public void A_GameCube_game_for_two_installs_Dolphin_once_resumes_its_file_takes_the_pads_and_carries_its_memory_card()
    {
        using var hub = Hub();
        ServerFile(hub, "games/gc1/Game.iso", Disc);
        // What an interrupted download left: its bytes are kept and the rest comes from where it stopped.
        var part = Path.Combine(hub.DataDir, "Games", "gc1", "Game.iso.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        // The part file is GALE01 plus 1,000 zero bytes, 1,006 in all. The real disc has nonzero
        // bytes there, so the zeros show whether they were kept.
        File.WriteAllBytes(part, [.. "GALE01"u8.ToArray(), .. new byte[1000]]);
        Play(hub, "start", Gc("gc1", seats: 2));
        Wait(hub, "playing");
        // The expected file keeps those 1,006 bytes and continues from Disc offset 1006; a
        // download that started over would have the patterned bytes instead of zeros.
        byte[] resumed = [.. "GALE01"u8.ToArray(), .. new byte[1000], .. Disc.Skip(1006)];
        Assert.Equal(resumed, File.ReadAllBytes(Path.Combine(hub.DataDir, "Games", "gc1", "Game.iso")));
        var user = Path.Combine(hub.DataDir, "Profiles", "Dolphin");
        // Two seats set the first two SIDevice entries to the same value and leave the third
        // different.
        Assert.Contains("SIDevice0 = 6\nSIDevice1 = 6\nSIDevice2 = 0", Text(Path.Combine(user, "Config", "Dolphin.ini")));
        var log = Path.Combine(user, "Logs", "dolphin.log");
        // Seat numbers start at 0 and pads at 1, so the second seat appears in the log as pad 2.
        WaitLog(log, "pad 2: connected");
        Assert.Contains("pad 2: DSUClient/1/Hub", Text(log));
        Play(hub, "start", Gc("gc1"));
        // A second start while one is still playing must fail with "already running".
        Assert.Contains("already running", Wait(hub, "failed").GetProperty("error").GetString());

        // Buttons 0 and 9 and a vertical axis of -1 on seat 1 must arrive as A, Start and stick up
        // on pad 2.
        Play(hub, "pad", new { seat = 1, buttons = new[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 1 }, axes = new[] { 0, -1 } });
        WaitLog(log, "pad 2: Buttons/A Buttons/Start Main Stick/Up");
        WaitLog(log, "saved to the memory card: 01-GALE-hubsave.gci");
        Play(hub, "stop");
        var card = Wait(hub, "ended");
        // The ended state's save must hold just the one memory-card file, under its USA/Card A
        // path.
        Assert.Equal(["USA/Card A/01-GALE-hubsave.gci"], Entries(card));

        // Another PC's card: the game gets the card it is handed, and Dolphin isn't fetched again.
        Directory.Delete(Path.Combine(user, "GC"), true);
        // With the card folder deleted, the card file can only come from the save passed in the
        // start event.
        Play(hub, "start", Gc("gc1", save: card.GetProperty("save").GetBytesFromBase64()));
        Wait(hub, "playing", 2);
        WaitLog(log, "memory card: 01-GALE-hubsave.gci");
        Play(hub, "stop");
        Wait(hub, "ended", 2);
        var states = hub.Received().Where(m => Is(m, "type", "game-state")).ToList();
        // Looks only at states after the first ended one; an installing state there would mean the
        // emulator was fetched again.
        Assert.DoesNotContain(states.SkipWhile(m => !Is(m, "state", "ended")), m => Is(m, "state", "installing"));
    }

    /// <summary>Lichii's own setup: keys, firmware (Eden's folder under this home's config) and the VC++ runtime.</summary>
    private static string Eden(HubProcess hub, bool keys, bool firmware)
    {
        // The setup lives under this test's Home; each flag writes its file or, for firmware,
        // removes the registered folder.
        var eden = Path.Combine(hub.Home, ".config", "eden");
        if (keys) Write(Path.Combine(eden, "keys", "prod.keys"), "header_key = 00");
        var registered = Path.Combine(eden, "nand", "system", "Contents", "registered");
        if (firmware) Write(Path.Combine(registered, "a.nca"), "nca");
        else if (Directory.Exists(registered)) Directory.Delete(registered, true);
        // Also writes a values.xml with Installed set to 1 under Home's registry folder, whatever
        // the flags say.
        Write(Path.Combine(hub.Home, "registry", "LocalMachine", "software", "microsoft", "visualstudio", "14.0", "vc", "runtimes", "x64", "values.xml"),
            "<values><value name=\"Installed\" type=\"int\">1</value></values>");
        return eden;
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void A_Switch_game_is_refused_without_keys_or_firmware_and_else_maps_its_seats_places_mods_and_DLC_and_carries_its_save()
    {
        using var hub = Hub();
        // The game zip holds a base package and two DLC packages, each with its own bracketed id;
        // the second DLC's id is switched off via dlcOff below.
        ServerFile(hub, "games/sw1/game.zip", Zip(("Zelda [0100ABCD12340000][v0].nsp", "base"), ("Zelda DLC1 [0100ABCD12341001].nsp", "dlc1"),
            ("Zelda DLC2 [0100ABCD12342001].nsp", "dlc2")));
        ServerFile(hub, "games/sw1/mods/m1", Zip(("exefs/main.npdm", "npdm")));
        var start = new Dictionary<string, object?>
        {
            ["id"] = "sw1", ["system"] = "switch", ["file"] = "game.zip", ["rev"] = "1", ["seats"] = 2,
            ["mods"] = new[] { new { id = "m1", name = "Faster", size = 100, on = true } }, ["dlcOff"] = new[] { "0100ABCD12342001" },
        };
        // Keys are missing, so the first start must fail on keys even though firmware is present.
        Eden(hub, keys: false, firmware: true);
        Play(hub, "start", start);
        Assert.Contains("needs your Switch's keys to play", Wait(hub, "failed").GetProperty("error").GetString());
        var eden = Eden(hub, keys: true, firmware: false);
        Play(hub, "start", start);
        Assert.Contains("needs your Switch's firmware to play", Wait(hub, "failed", 2).GetProperty("error").GetString());
        // The firmware failure is also marked with setup set to true.
        Assert.True(Wait(hub, "failed", 2).GetProperty("setup").GetBoolean());

        Eden(hub, keys: true, firmware: true);
        Play(hub, "start", start);
        Wait(hub, "playing");
        var dir = Path.Combine(hub.DataDir, "Profiles", "Lichii");
        var ini = Text(Path.Combine(dir, "launch.ini"));
        // The UDP port is read from the written launch.ini itself, since the program chooses it,
        // and then reused in the exact binding line expected for player 1.
        var port = System.Text.RegularExpressions.Regex.Match(ini, @"udp_input_servers=127\.0\.0\.1:(\d+)").Groups[1].Value;
        // Player 1's plus button must be bound to pad 1 on that port.
        Assert.Contains($"player_1_button_plus=\"engine:cemuhookudp,guid:0000000000000000000000007f000001,port:{port},pad:1,button:8\"", ini);
        Assert.Contains("player_2_connected=false", ini);
        var log = Path.Combine(eden, "log", "eden.log");
        WaitLog(log, "player 2: connected");
        Assert.Contains("beside it: Zelda DLC1 [0100ABCD12341001].nsp\n", Text(log));
        Assert.Contains("mods: Faster", Text(log));
        // The mod is unpacked under load/<base id>/<mod name>, so its files sit at
        // load/0100ABCD12340000/Faster/exefs.
        Assert.True(File.Exists(Path.Combine(dir, "load", "0100ABCD12340000", "Faster", "exefs", "main.npdm")));
        // The DLC listed in dlcOff is moved into the game's off folder, and only DLC1 is reported
        // as lying beside the game.
        Assert.True(File.Exists(Path.Combine(hub.DataDir, "Games", "sw1", "off", "Zelda DLC2 [0100ABCD12342001].nsp")));
        // Lichii's window is its own; the stand-in has none to make full screen.
        Play(hub, "fullscreen");
        // The answer to fullscreen comes back as the second playing state, carrying an error.
        Assert.Contains("window isn't open", Wait(hub, "playing", 2).GetProperty("error").GetString());

        // Button 9 on seat 1 must reach the log as plus for player 2.
        Play(hub, "pad", new { seat = 1, buttons = new[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 } });
        WaitLog(log, "player 2: plus");
        Play(hub, "stop");
        Assert.Equal(["save.bin"], Entries(Wait(hub, "ended")));
    }

    [Fact]
    public void Switching_a_mod_off_parks_it_and_the_game_settings_follow()
    {
        using var hub = Hub();
        ServerFile(hub, "games/gc2/Game.iso", Disc);
        // A plain text mod holding a Gecko section with one code; the "[Bob]" after its name is
        // dropped in the game settings checked below.
        ServerFile(hub, "games/gc2/mods/c1", "[Gecko]\n$Infinite lives [Bob]\n04000000 00000000\n"u8.ToArray());
        ServerFile(hub, "games/gc2/mods/t1", Zip(("HD/tex1_64x64_abc.png", "png")));
        // Two mods whose names make one folder name: each gets a folder of its own.
        ServerFile(hub, "games/gc2/mods/r1", Zip(("tex1_8x8_a.png", "a")));
        ServerFile(hub, "games/gc2/mods/r2", Zip(("tex1_8x8_b.png", "b")));
        // Mods(codes) toggles only the code mod; "Retex" and "Retex." end up as separate folders
        // named with their ids, "Retex (r1)" and "Retex (r2)".
        object[] Mods(bool codes) => [new { id = "c1", name = "Lives", size = 40, on = codes }, new { id = "t1", name = "HD", size = 200, on = true },
            new { id = "r1", name = "Retex", size = 100, on = true }, new { id = "r2", name = "Retex.", size = 100, on = true }];
        var user = Path.Combine(hub.DataDir, "Profiles", "Dolphin");
        var settings = Path.Combine(user, "GameSettings", "GALE01.ini");

        Play(hub, "start", Gc("gc2", mods: Mods(codes: true)));
        Wait(hub, "playing");
        // The enabled code goes into GameSettings/GALE01.ini under Gecko_Enabled.
        Assert.Contains("[Gecko_Enabled]\n$Infinite lives\n", Text(settings));
        Assert.True(File.Exists(Path.Combine(user, "Load", "Textures", "GALE01", "HD", "tex1_64x64_abc.png")));
        Assert.True(File.Exists(Path.Combine(user, "Load", "Textures", "GALE01", "Retex (r1)", "tex1_8x8_a.png")));
        Assert.True(File.Exists(Path.Combine(user, "Load", "Textures", "GALE01", "Retex (r2)", "tex1_8x8_b.png")));
        WaitLog(Path.Combine(user, "Logs", "dolphin.log"), "codes on: $Infinite lives");
        Play(hub, "stop");
        Wait(hub, "ended");

        Play(hub, "start", Gc("gc2", mods: Mods(codes: false)));
        Wait(hub, "playing", 2);
        // Switched off, the code mod is parked under mods-off/GALE01/Lives, and its HubCodes
        // folder is removed.
        Assert.True(File.Exists(Path.Combine(user, "mods-off", "GALE01", "Lives", "codes.ini")));
        Assert.False(Directory.Exists(Path.Combine(user, "HubCodes", "GALE01", "Lives")));
        // With no code on, the game's settings file is removed entirely.
        Assert.False(File.Exists(settings));
        // High-resolution textures stay on, since the texture mods are still switched on.
        Assert.Contains("HiresTextures = True", Text(Path.Combine(user, "Config", "GFX.ini")));
        Play(hub, "stop");
        Wait(hub, "ended", 2);
    }

    /// <summary>A build the server names by dots alone would be the folder above the tool's own, which a new build
    /// replaces: it is refused, and the data folder stays.</summary>
    [Fact]
    public void A_Dolphin_build_named_by_dots_alone_is_refused()
    {
        // A throwaway data folder holding settings.json, whose survival is the final check.
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hubtest-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), "{}");
        var zip = Zip(("Dolphin.exe", "exe"));
        // The offer's size and lowercase SHA-256 hex both match the zip, so the ".." name is the
        // only thing left to refuse.
        var offer = JsonSerializer.SerializeToUtf8Bytes(new
        {
            name = "..", hash = "h", url = "/build.zip", sizeBytes = zip.Length,
            sha256 = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(zip).Select(b => b.ToString("x2"))),
        });
        // Binds port 0 to let the system pick a free port, then stops that listener so
        // HttpListener can take the same port.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var server = new Uri($"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/");
        port.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(server.ToString());
        listener.Start();
        _ = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var call = listener.GetContext();
                // Requests to the tool's endpoint get the JSON offer; any other path, such as
                // /build.zip, gets the zip bytes.
                var json = call.Request.Url.AbsolutePath == DolphinTool.Dolphin.Endpoint;
                call.Response.ContentType = json ? "application/json" : "application/zip";
                call.Response.OutputStream.Write(json ? offer : zip, 0, (json ? offer : zip).Length);
                call.Response.Close();
            }
        });
        // EnsureAsync is awaited synchronously and must throw InvalidOperationException for the
        // ".." build.
        Assert.Throws<InvalidOperationException>(() => DolphinTool.EnsureAsync(DolphinTool.Dolphin, server, new System.Net.CookieContainer(), data,
            new Progress<double>(), CancellationToken.None).GetAwaiter().GetResult());
        // settings.json still existing shows the data folder was not cleared on the way to the
        // refusal.
        Assert.True(File.Exists(Path.Combine(data, "settings.json")));
    }

    [Fact]
    public void Lichii_choices_in_Preferences_rewrite_qt_config_and_open_Lichii_starts_it()
    {
        using var hub = Hub();
        var qt = Path.Combine(hub.Home, ".config", "eden", "config", "qt-config.ini");
        // Starts qt-config.ini with resolution_setup at 3 and its default flag true, plus another
        // section that must survive the rewrite.
        Write(qt, "[Renderer]\nresolution_setup\\default=true\nresolution_setup=3\n\n[Miscellaneous]\nlog_filter=*:Info\n");
        hub.Run(["--preferences"]);
        WaitFor(() => hub.Log.Contains("command: preferences"), "Preferences");
        hub.Page("settings", new { type = "switch-set", key = "resolution_setup", value = "6" });
        WaitFor(() => Text(qt).Contains("resolution_setup=6"), "the new resolution");
        // Expected result: the default flag turned to false, the value set to 6, the other section
        // kept, and one extra blank line at the end.
        Assert.Equal("[Renderer]\nresolution_setup\\default=false\nresolution_setup=6\n\n[Miscellaneous]\nlog_filter=*:Info\n\n", Text(qt));

        hub.Page("settings", new { type = "lichii-open" });
        // Opening Lichii must start it on the same qt-config.ini, which by then holds
        // resolution_setup=6.
        WaitLog(Path.Combine(hub.Home, ".config", "eden", "log", "eden.log"), "Lichii's settings window: " + qt + " - resolution_setup=6");
    }

    [Fact]
    public void Full_screen_toggles_by_Dolphins_hotkey_and_the_volume_without_an_audio_device_says_so()
    {
        using var hub = Hub();
        ServerFile(hub, "games/gc3/Game.iso", Disc);
        Play(hub, "start", Gc("gc3"));
        // A game starts in full screen by default.
        Assert.True(Wait(hub, "playing").GetProperty("fullScreen").GetBoolean());
        var log = Path.Combine(hub.DataDir, "Profiles", "Dolphin", "Logs", "dolphin.log");
        WaitLog(log, "hotkeys: connected");
        Play(hub, "fullscreen");
        // The second playing state after the toggle reports full screen off, and the log shows it
        // went through the hotkey.
        Assert.False(Wait(hub, "playing", 2).GetProperty("fullScreen").GetBoolean());
        WaitLog(log, "hotkeys: General/Toggle Fullscreen");
        // No audio endpoint here (NAudio's COM activation fails): the page hears there is no sound to set.
        Play(hub, "volume", new { volume = 0.5 });
        // The third playing state answers the volume request with a null volume and a "no sound"
        // error.
        var volume = Wait(hub, "playing", 3);
        Assert.Equal(JsonValueKind.Null, volume.GetProperty("volume").ValueKind);
        Assert.Contains("no sound", volume.GetProperty("error").GetString());
        Play(hub, "stop");
        // The game wrote nothing to a card, so the ended state's save is null.
        Assert.Equal(JsonValueKind.Null, Wait(hub, "ended").GetProperty("save").ValueKind);
    }
}
