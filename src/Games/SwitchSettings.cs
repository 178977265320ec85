namespace HubDesktop.Games;

// Lichii's settings are edited live from the window while a launch may be
// building its own copy at the same time. Reads and writes therefore wait for
// each other rather than racing.
internal static class SwitchSettings
{
    // Where Lichii keeps its qt-config. HUB_TEST_LICHII_CONFIG points it
    // somewhere else for a test.
    public static string QtConfig =>
        Environment.GetEnvironmentVariable("HUB_TEST_LICHII_CONFIG") is { Length: > 0 } o ? o
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "eden", "config", "qt-config.ini");

    public static readonly Choice[] Choices =
    [
        new("resolution_setup", "Renderer", "Resolution",
            "Times the Switch's own picture. Higher is sharper and needs more from the graphics card.",
            [("1", "0.5x"), ("2", "0.75x"), ("3", "1x"), ("5", "1.5x"), ("6", "2x"), ("7", "3x"), ("8", "4x")], "3"),
        new("use_docked_mode", "System", "Console mode",
            "Docked is the TV picture. Handheld is the console's own screen: smaller and lighter on the graphics card.",
            [("1", "Docked"), ("0", "Handheld")], "1"),
        new("backend", "Renderer", "Graphics API",
            "Vulkan suits most cards. Try OpenGL if a game shows glitches.",
            [("1", "Vulkan"), ("0", "OpenGL")], "1"),
        new("scaling_filter", "Renderer", "Upscaling",
            "How the picture is stretched to your screen. FSR keeps it sharp.",
            [("0", "Nearest"), ("1", "Bilinear"), ("2", "Bicubic"), ("5", "ScaleForce"), ("6", "FSR"), ("7", "Area")], "1"),
        new("anti_aliasing", "Renderer", "Anti-aliasing",
            "Smooths jagged edges. SMAA looks best, FXAA is lighter.",
            [("0", "Off"), ("1", "FXAA"), ("2", "SMAA")], "0"),
        new("use_vsync", "Renderer", "VSync",
            "On stops tearing. Mailbox tears less with less delay; Off has the least delay.",
            [("2", "On"), ("1", "Mailbox"), ("3", "Relaxed"), ("0", "Off")], "2"),
        new("use_speed_limit", "Core", "Speed",
            "Unlocked runs as fast as the PC can - only for games that keep their own time.",
            [("true", "Normal"), ("false", "Unlocked")], "true"),
        new("gpu_accuracy", "Renderer", "GPU accuracy",
            "Accurate fixes some games' glitches and costs speed.",
            [("0", "Fast"), ("1", "Accurate")], "0"),
        new("accelerate_astc", "Renderer", "Texture decoding",
            "Where the Switch's compressed textures are unpacked. GPU suits most PCs.",
            [("1", "GPU"), ("0", "CPU"), ("2", "CPU in the background")], "1"),
        new("use_asynchronous_shaders", "Renderer", "Shaders in the background",
            "Fewer stutters the first time something's drawn; it may flicker for a moment instead.",
            [("false", "Off"), ("true", "On")], "false"),
        new("use_disk_shader_cache", "Renderer", "Shader cache",
            "Keeps what's been built for next time, so stutters happen once.",
            [("true", "On"), ("false", "Off")], "true"),
    ];

    // Read the current values. Every Choice present and valid, a default
    // where it isn't.
    public static Dictionary<string, string> Read()
    {
        lock (Gate)
        {
            Ini ini;
            // A missing file loads as empty, and so does one that can't be read. Either way every
            // Choice gets its Def.
            try { ini = Ini.Load(QtConfig); }
            catch (Exception ex) { Log.Error("reading Lichii's settings", ex); ini = new Ini(); }
            return Choices.ToDictionary(c => c.Key, c =>
            {
                var v = ini.Get(c.Section, c.Key);
                // An empty or unlisted value, such as one typed by hand, falls back to the
                // default.
                return v is { Length: > 0 } && c.Options.Any(o => o.Value == v) ? v! : c.Def;
            });
        }
    }

    // Change one value from the window. Read-modify-write the whole file, so
    // what's already there stays exactly as it was.
    public static bool Set(string key, string value)
    {
        var c = Choices.FirstOrDefault(c => c.Key == key);
        // An unknown key, or a value not in its Options, is refused before the file is touched.
        if (c is null || c.Options.All(o => o.Value != value)) return false;
        lock (Gate)
        {
            try
            {
                // A failed load returns false rather than saving a fresh Ini, which would replace
                // every other setting in the file.
                var ini = Ini.Load(QtConfig);
                ini.Set(c.Section, key, value);
                ini.Save(QtConfig);
                return true;
            }
            catch (Exception ex) { Log.Error("changing Lichii's " + key, ex); return false; }
        }
    }

    // The current value of one setting, or null if it isn't one of the Choices.
    public static string? Get(string key) => Read().TryGetValue(key, out var v) ? v : null;

    // Writes the settings for a launch to `ini`, starting from Lichii's own
    // qt-config. The web service section is dropped, the UI section rebuilt
    // with `gameDir` as the only game folder, and the players' keys rebuilt:
    // the first `seats` players are mapped to the UDP input server on
    // `dsuPort`, the rest are disconnected. With `ownControls` player 0's
    // existing keys are kept as they are.
    public static void BuildLaunch(string ini, string saveDir, string gameDir, string loadDir, int seats, int dsuPort,
        bool ownControls)
    {
        // Paths are written with forward slashes, so C:\g becomes C:/g.
        static string P(string s) => s.Replace('\\', '/');
        Ini b;
        // Only the read is locked. After that, b is this launch's own copy, saved to `ini` and not
        // to QtConfig.
        lock (Gate)
        {
            try { b = Ini.Load(QtConfig); }
            catch (Exception ex) { Log.Error("reading Lichii's settings", ex); b = new Ini(); }
        }
        b.Drop("WebService");
        b.Drop("UI");                                        // rebuilt below, once per start. It's a list and doesn't replace by key.
        b.Set("Data Storage", "save_directory", P(saveDir));
        b.Set("Data Storage", "ext_content_from_game_dirs", "true");
        b.Set("Data Storage", "load_directory", P(loadDir));
        // Windowed, not fullscreen.
        b.Set("UI", "fullscreen", "false");
        b.Set("UI", "confirm_before_stopping", "0");
        b.Set("UI", "check_for_updates", "false");
        var ui = b.Section("UI");
        // Added raw, with no "\default" pair. A size of 1 means gameDir is the only folder listed.
        ui.Add(new("Paths\\gamedirs\\size", "1"));
        ui.Add(new("Paths\\gamedirs\\1\\path", P(gameDir)));
        ui.Add(new("Paths\\gamedirs\\1\\deep_scan", "false"));
        ui.Add(new("Paths\\gamedirs\\1\\expanded", "true"));
        // Docked unless a console mode was already chosen.
        if (b.Get("System", "use_docked_mode") is null) b.Set("System", "use_docked_mode", "1");
        b.Set("Controls", "enable_udp_controller", "true");
        b.Set("Controls", "udp_input_servers", $"127.0.0.1:{dsuPort}");
        // Built from this launch, not patched from what the copy last wrote.
        b.Remove("Controls", k => k.StartsWith("player_", StringComparison.Ordinal) &&
                                  (!ownControls || !k.StartsWith("player_0_", StringComparison.Ordinal)));
        // Always eight players. A seats above 8 maps all eight, and zero or less disconnects all
        // of them apart from a kept player 0.
        for (int i = 0; i < 8; i++)
        {
            bool wanted = i < seats;
            // Player 0 counts toward seats here but keeps its own bindings. It is marked connected
            // only if nothing says otherwise, even when seats is 0.
            if (ownControls && i == 0) { if (b.Get("Controls", "player_0_connected") is null) b.Set("Controls", "player_0_connected", "true"); continue; }
            b.Set("Controls", $"player_{i}_connected", wanted ? "true" : "false");
            if (!wanted) continue;
            b.Set("Controls", $"player_{i}_type", "0");
            // Seat i reads pad i of the DSU server on dsuPort, so seat 2 is pad:2.
            string prefix = $"engine:cemuhookudp,guid:0000000000000000000000007f000001,port:{dsuPort},pad:{i}";
            // Bindings use `button:` numbers rather than `code:` names.
            foreach (var (name, code) in new[]
            {
                ("a", 8192), ("b", 16384), ("x", 4096), ("y", 32768), ("l", 1024), ("r", 2048),
                ("zl", 256), ("zr", 512), ("minus", 1), ("plus", 8), ("lstick", 2), ("rstick", 4),
                ("dup", 16), ("ddown", 64), ("dleft", 128), ("dright", 32),
            })
                b.Set("Controls", $"player_{i}_button_{name}", $"\"{prefix},button:{code}\"");
            // The left stick is axes 0 and 1 and the right stick 2 and 3, both with a 0.15
            // deadzone.
            b.Set("Controls", $"player_{i}_lstick", $"\"{prefix},axis_x:0,axis_y:1,deadzone:0.150000,range:1.000000\"");
            b.Set("Controls", $"player_{i}_rstick", $"\"{prefix},axis_x:2,axis_y:3,deadzone:0.150000,range:1.000000\"");
        }
        b.Save(ini);
    }

    // Serialises the reads and writes of Lichii's qt-config.
    private static readonly object Gate = new();

    public sealed record Choice(string Key, string Section, string Label, string Hint,
        (string Value, string Name)[] Options, string Def);

    // Keeps the order the lines came in, and the repeats, so writing it back
    // out changes only the keys that were set.
    private sealed class Ini
    {
        /// <summary>
        /// Keys are stored after Enc, so "Data Storage" and "Data%20Storage" find the same list.
        /// Names are compared ignoring case.
        /// </summary>
        public readonly Dictionary<string, List<KeyValuePair<string, string>>> Sections = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sections in first-seen order. Save writes them in this order, and sections created by
        /// Set go at the end.
        /// </summary>
        public readonly List<string> Order = new();

        public static Ini Load(string path)
        {
            var ini = new Ini();
            List<KeyValuePair<string, string>>? cur = null;
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    var t = line.TrimEnd();
                    // Lines before the first header have no section and are dropped. So are lines
                    // with no '=' or with '=' first. Only trailing whitespace is trimmed.
                    if (t.StartsWith('[') && t.EndsWith(']')) cur = ini.Section(t[1..^1]);
                    else if (cur is not null && t.IndexOf('=') is { } e and > 0)
                        cur.Add(new(t[..e], t[(e + 1)..]));
                }
            }
            return ini;
        }

        public List<KeyValuePair<string, string>> Section(string name)
        {
            var e = Enc(name);
            if (!Sections.TryGetValue(e, out var s)) { Sections[e] = s = new(); Order.Add(e); }
            return s;
        }

        public string? Get(string section, string key) =>
            Sections.TryGetValue(Enc(section), out var s) ? s.LastOrDefault(kv => kv.Key == key).Value : null;

        public void Set(string section, string key, string value)
        {
            var s = Section(section);
            // Any earlier copy of the key and of its "\default" entry is removed first, so each
            // key ends up as one pair: the "\default" flag set to false, then the value.
            s.RemoveAll(kv => kv.Key == key || kv.Key == key + "\\default");
            s.Add(new(key + "\\default", "false"));
            s.Add(new(key, value));
        }

        public void Remove(string section, Func<string, bool> which)
        {
            if (Sections.TryGetValue(Enc(section), out var s)) s.RemoveAll(kv => which(kv.Key));
        }

        public void Drop(string section)
        {
            var e = Enc(section);
            if (Sections.Remove(e)) Order.Remove(e);
        }

        public void Save(string path)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var name in Order)
            {
                sb.Append('[').Append(name).Append("]\n");
                // Lines end in '\n' whatever the file used before. Each section is followed by a
                // blank line.
                foreach (var (k, v) in Sections[name]) sb.Append(k).Append('=').Append(v).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes a side file and moves it over the target, so the target is never left half
            // written. If the write fails, the ".hub" file may stay behind.
            var tmp = path + ".hub";
            File.WriteAllText(tmp, sb.ToString());
            File.Move(tmp, path, true);
        }

        // Qt writes `%20` for a space in a section name; both spellings are
        // the same section to it, so they should be for this.
        private static string Enc(string section) => section.Replace(" ", "%20");
    }
}
