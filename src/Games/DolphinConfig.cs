using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HubDesktop.Games;

/// <summary>Dolphin handling for the GC launcher: isolated user dir, Dolphin.ini /
/// DSUClient.ini / GFX.ini / GCPadNew.ini / Hotkeys.ini / Logger.ini generation for N seats,
/// persistent memory cards.</summary>
internal static class DolphinConfig
{
    /// <summary>Hotkeys.ini global expression index order.</summary>
    public const int SaveState = 0, LoadState = 8, Pause = 1, ResUp = 9, ResDown = 10, ToggleFull = 11;

    public sealed record Prefs(int Res);

    /// <summary>Hub's per-user preferences inside the isolated dir (hub.json). Resolution is clamped
    /// to 1..6 and defaults to 3 when the file is missing or unreadable.</summary>
    public static Prefs LoadPrefs(string dir)
    {
        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "hub.json")));
            // A missing or non-integer "res" yields 3; an out-of-range value is clamped, so 9
            // becomes 6 and 0 becomes 1.
            return new Prefs(j.RootElement.TryGetProperty("res", out var r) && r.TryGetInt32(out var v) ? Math.Clamp(v, 1, 6) : 3);
        }
        catch { return new Prefs(3); }
    }

    public static void SavePrefs(string dir, Prefs prefs)
    {
        // Failures are swallowed, so the next LoadPrefs returns whatever was stored before, or 3.
        try { File.WriteAllText(Path.Combine(dir, "hub.json"), JsonSerializer.Serialize(new { res = prefs.Res })); }
        catch { }
    }

    /// <summary>Writes the whole portable profile. padsPort and keysPort are the DSU servers Dolphin
    /// reads the seats' pads and the hotkey pad from. prefs carries the resolution; the flags set
    /// full screen, hi-res textures and cheats.</summary>
    public static void Write(string dir, int seats, int padsPort, int keysPort, System.Drawing.Rectangle screen, Prefs prefs, bool fullScreen = true, bool textures = false, bool cheats = false)
    {
        var cfg = Path.Combine(dir, "Config"); Directory.CreateDirectory(cfg);
        // Seat counts above 4 fill all four slots; zero or fewer leaves every slot at 0.
        string slots = string.Join("\n", Enumerable.Range(0, 4).Select(i => $"SIDevice{i} = {(i < seats ? 6 : 0)}")); // 6 = GC controller
        var dolphinIni = Path.Combine(cfg, "Dolphin.ini");
        // Raw string literals take the source file's line endings, so every file normalises to
        // "\n" and the output is the same whichever way the file was checked out. The window sits
        // at half size, centred on the given screen: a 1920x1080 screen at 0,0 gives a window at
        // 480,270 sized 960x540.
        File.WriteAllText(dolphinIni,
            $"""
            [General]
            HotkeysRequireFocus = False
            ShowFrameCount = False
            [Interface]
            ConfirmStop = False
            UsePanicHandlers = False
            OnScreenDisplayMessages = True
            PauseOnFocusLost = False
            ShowActiveTitle = True
            [Display]
            Fullscreen = {(fullScreen ? "True" : "False")}
            RenderToMain = False
            RenderWindowXPos = {screen.X + screen.Width / 4}
            RenderWindowYPos = {screen.Y + screen.Height / 4}
            RenderWindowWidth = {screen.Width / 2}
            RenderWindowHeight = {screen.Height / 2}
            RenderWindowAutoSize = False
            KeepWindowOnTop = False
            DisableScreenSaver = True
            [Core]
            EnableCheats = {(cheats ? "True" : "False")}
            CPUThread = True
            DSPHLE = True
            GFXBackend = D3D11
            SlotA = 8
            SlotB = 255
            SerialPort1 = 255
            {slots}
            [DSP]
            Volume = 100
            [Input]
            BackgroundInput = True
            [Analytics]
            Enabled = False
            PermissionAsked = True
            [AutoUpdate]
            UpdateTrack =
            """.Replace("\r\n", "\n"));

        File.WriteAllText(Path.Combine(cfg, "DSUClient.ini"),
            $"""
            [Server]
            Enabled = True
            Entries = Hub:127.0.0.1:{padsPort};Keys:127.0.0.1:{keysPort};
            """.Replace("\r\n", "\n"));

        File.WriteAllText(Path.Combine(cfg, "GFX.ini"),
            $"""
            [Settings]
            InternalResolution = {prefs.Res}
            HiresTextures = {(textures ? "True" : "False")}
            CacheHiresTextures = {(textures ? "True" : "False")}
            AspectRatio = 0
            ShowFPS = False
            ShaderCompilationMode = 2
            WaitForShadersBeforeStarting = True
            [Hardware]
            VSync = True
            [Enhancements]
            MaxAnisotropy = 3
            """.Replace("\r\n", "\n"));

        var pads = new System.Text.StringBuilder();
        for (int i = 0; i < 4; i++)
        {
            pads.Append($"[GCPad{i + 1}]\n");
            // Seats not in use get an empty Device, so no binding from an earlier profile carries
            // over.
            if (i >= seats) { pads.Append("Device = \n"); continue; }
            // Pad i reads DSU slot i of the "Hub" server entry defined in DSUClient.ini.
            pads.Append($"""
            Device = DSUClient/{i}/Hub
            Buttons/A = `Cross`
            Buttons/B = `Square`
            Buttons/X = `Circle`
            Buttons/Y = `Triangle`
            Buttons/Z = `R1`
            Buttons/Start = `Options`
            Main Stick/Up = `Left Y+`
            Main Stick/Down = `Left Y-`
            Main Stick/Left = `Left X-`
            Main Stick/Right = `Left X+`
            Main Stick/Calibration = 100.00 141.42 100.00 141.42 100.00 141.42 100.00 141.42
            C-Stick/Up = `Right Y+`
            C-Stick/Down = `Right Y-`
            C-Stick/Left = `Right X-`
            C-Stick/Right = `Right X+`
            C-Stick/Calibration = 100.00 141.42 100.00 141.42 100.00 141.42 100.00 141.42
            Triggers/L = `L2`
            Triggers/R = `R2`
            Triggers/L-Analog = `L2`
            Triggers/R-Analog = `R2`
            D-Pad/Up = `Pad N`
            D-Pad/Down = `Pad S`
            D-Pad/Left = `Pad W`
            D-Pad/Right = `Pad E`

            """.Replace("\r\n", "\n"));
        }
        File.WriteAllText(Path.Combine(cfg, "GCPadNew.ini"), pads.ToString());

        // All hotkeys come from slot 0 of the separate "Keys" server, not from any seat's pad.
        File.WriteAllText(Path.Combine(cfg, "Hotkeys.ini"),
            """
            [Hotkeys]
            Device = DSUClient/0/Keys
            Save State/Save State Slot 1 = `Cross`
            Load State/Load State Slot 1 = `Circle`
            General/Toggle Pause = `Square`
            Internal Resolution/Increase IR = `Triangle`
            Internal Resolution/Decrease IR = `L1`
            General/Toggle Fullscreen = `R1`
            """.Replace("\r\n", "\n"));

        File.WriteAllText(Path.Combine(cfg, "Logger.ini"),
            """
            [Options]
            WriteToFile = True
            Verbosity = 4
            [Logs]
            CONTROLLERINTERFACE = True
            CORE = True
            """.Replace("\r\n", "\n"));
    }

    public static IEnumerable<string> CardFiles(string dir, string gameCode)
    {
        var gc = Path.Combine(dir, "GC");
        if (!Directory.Exists(gc)) return [];
        return Directory.EnumerateFiles(gc, "*.gci", SearchOption.AllDirectories)
            .Where(f => { var p = Path.GetFileName(f).Split('-'); return p.Length >= 3 && string.Equals(p[1], gameCode, StringComparison.OrdinalIgnoreCase); });
    }

    /// <summary>This game's card files as one zip — and only those, never other titles' or the user's
    /// emulator settings. Null when the seat has nothing to carry, unless empty is set, in which case
    /// an empty zip is returned.</summary>
    public static byte[]? PackCard(string dir, string gameCode, bool empty = false)
    {
        var files = CardFiles(dir, gameCode).ToList();
        if (files.Count == 0 && !empty) return null;
        using var ms = new MemoryStream();
        // leaveOpen is true so that ms is still readable after the archive is disposed. Disposal
        // writes the zip's central directory, so ToArray must run after this block, not inside it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in files)
                zip.CreateEntryFromFile(f, Path.GetRelativePath(Path.Combine(dir, "GC"), f).Replace('\\', '/'));
        return ms.ToArray();
    }

    /// <summary>Replaces the game's own card files — and only those — from a received zip. A zip that
    /// holds entries but no .gci file is left alone; otherwise the game's current card files are
    /// cleared (an empty zip just clears them) and the received ones laid in. Entries with anything
    /// but a .gci name of this game or of 8 MiB and more are ignored, and every written path is
    /// checked to stay under GC\ before any byte lands. Returns the files written.</summary>
    public static int UnpackCard(string dir, string gameCode, byte[] zipBytes)
    {
        var gc = Path.GetFullPath(Path.Combine(dir, "GC"));
        using var zip = new ZipArchive(new MemoryStream(zipBytes));
        // A zip that has entries but none ending in .gci returns here, before anything is deleted,
        // so the current saves survive. A zip whose .gci entries are all 8 MiB or larger still
        // gets past this check, and the game's files are cleared.
        if (zip.Entries.Count > 0 && !zip.Entries.Any(e => e.Name.EndsWith(".gci", StringComparison.OrdinalIgnoreCase)))
            return 0;

        var entries = zip.Entries.Where(e => e.Name.EndsWith(".gci", StringComparison.OrdinalIgnoreCase) && e.Length < 8 * 1024 * 1024
            && e.Name.Split('-') is { Length: >= 3 } p && string.Equals(p[1], gameCode, StringComparison.OrdinalIgnoreCase)).ToList();
        // The enumeration is materialised before deleting so the directory is not changed while it
        // is being walked. A file that cannot be deleted is left, and an entry with the same path
        // overwrites it below.
        foreach (var stale in CardFiles(dir, gameCode).ToList())
            try { File.Delete(stale); } catch { }
        int written = 0;
        foreach (var e in entries)
        {
            var target = Path.GetFullPath(Path.Combine(gc, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so that a sibling folder such as "GC2" cannot pass the
            // prefix test. Entries like "../x.gci" resolve outside GC and are skipped.
            if (!target.StartsWith(gc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite is true, so duplicate entry paths leave the last one written and still
            // count twice.
            e.ExtractToFile(target, true);
            written++;
        }
        return written;
    }
}
