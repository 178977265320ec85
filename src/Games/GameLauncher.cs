using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Windows.Forms;

namespace HubDesktop.Games;

/// <summary>The games launcher behind HubApp.Native: the page's <c>game-play</c> events start a game and play it.
/// <list type="bullet">
/// <item><c>{action:"start", id, name?, system:"gc"|"switch", file, rev, size?, code (the GameCube disc's id, GALE01), seats,
/// mods:[{id, name, size, on}], dlcOff:[DLC keys], save? (base64 zip of the memory card or the Switch save the page
/// keeps for this player), fullScreen?}</c>: gets the emulator and the game from the server, arranges the mods,
/// writes the emulator's profile for this run, lays the save in and starts the game.</item>
/// <item><c>{action:"pad", seat, buttons, axes}</c>: a player's controller in the browser's standard Gamepad layout.</item>
/// <item><c>{action:"hotkey", key:"save-state"|"load-state"|"pause"|"res-up"|"res-down"}</c> (Dolphin),
/// <c>{action:"fullscreen"}</c>, <c>{action:"volume", volume?, muted?}</c>, <c>{action:"stop"}</c>.</item>
/// </list>
/// Each step goes to the page as <c>game-state {id, state}</c>: installing {progress} (the emulator), downloading
/// {done, total}, preparing {via}, playing {fullScreen, volume?, muted?, error?}, ended {save: the base64 zip to
/// keep, or null}, stopped (before it ran), failed {error, setup: the player's own setup is missing something}.
/// One game runs at a time.</summary>
internal sealed class GameLauncher : IDisposable
{
    private readonly HubApp _app;
    private Run? _run;

    public GameLauncher(HubApp app) => _app = app;

    /// <summary>What the page's start asks for.</summary>
    private sealed record Start(string Id, string System, string File, string Rev, long? Size, string? Code, int Seats,
        ModChoice[]? Mods, string[]? DlcOff, byte[]? Save, bool FullScreen = true, string? Name = null);

    private sealed record ModChoice(string Id, string Name, long Size, bool On);

    /// <summary>One game from its start to its end.</summary>
    private sealed class Run(Start game) : IDisposable
    {
        public readonly Start Game = game;
        public readonly CancellationTokenSource Stop = new();
        /// <summary>The seats' pads, slot by seat (the cemuhook port first, or one of the nine after it).</summary>
        public readonly DsuServer Pads = new(26760);
        /// <summary>Dolphin's hotkeys, on slot 0 of a server of their own.</summary>
        public DsuServer? Keys;
        public Process? Process;
        public GameWindow? Window;
        public bool Full;
        /// <summary>The profile folder, and what packs the save to hand back when the game has ended.</summary>
        public string Dir = "";
        public Func<byte[]?> Save = () => null;

        public void Dispose()
        {
            Pads.Dispose();
            Keys?.Dispose();
            Process?.Dispose();
        }
    }

    /// <summary>A Switch game is running now, so Lichii's settings take effect from its next start.</summary>
    public bool IsSwitch { get; private set; }

    /// <summary>Lichii's own window, for what Preferences doesn't offer (its keys, firmware and other settings).</summary>
    public void OpenLichii() => _ = OpenLichiiAsync();

    private async Task OpenLichiiAsync()
    {
        try
        {
            var exe = await DolphinTool.EnsureAsync(DolphinTool.Lichii, _app.Settings.ServerUri, await _app.Main.GetServerCookiesAsync(),
                _app.Options.DataDir, new Progress<double>(), CancellationToken.None);
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("opening Lichii", ex);
            _app.Notifier.ShowInfo("Lichii didn't open", ex.Message);
        }
    }

    /// <summary>How many Discord join requests wait for an answer.</summary>
    public void JoinRequestsWaiting(int count) => _app.Main.Post("join-requests", new() { ["count"] = count });

    /// <summary>The page's <c>game-play</c>.</summary>
    public void Play(JsonElement msg)
    {
        switch (HubApp.Str(msg, "action"))
        {
            case "start": Begin(msg.Deserialize<Start>(HubApp.Json)!); break;
            case "pad" when _run is { } run && msg.TryGetProperty("seat", out var seat) && seat.TryGetInt32(out var slot):
                run.Pads.Set(slot, Pad(Numbers(msg, "buttons"), Numbers(msg, "axes")));
                break;
            case "hotkey" when _run is { Keys: not null } run && HubApp.Str(msg, "key") is { } key && Hotkeys.TryGetValue(key, out var index):
                _ = PressAsync(run, index);
                // Dolphin keeps a changed resolution only for this run: the next profile is written from hub.json.
                if (key is "res-up" or "res-down")
                    DolphinConfig.SavePrefs(run.Dir, new(Math.Clamp(DolphinConfig.LoadPrefs(run.Dir).Res + (key == "res-up" ? 1 : -1), 1, 6)));
                break;
            case "fullscreen" when _run is { Process: not null } run: FullScreen(run); break;
            case "volume" when _run is { Process: not null } run: Volume(run, msg); break;
            case "stop" when _run is { } run: Stop(run); break;
        }
    }

    private void Begin(Start game)
    {
        if (_run is not null) { Post(game.Id, "failed", new() { ["error"] = "A game is already running - end it first." }); return; }
        // The ids and the file name become folders and files here.
        if (!LaunchOptions.IsGameId(game.Id ?? "") || game.File is null || Path.GetFileName(game.File) != game.File || game.Rev is null
            || game.Mods?.Any(m => !LaunchOptions.IsGameId(m.Id ?? "") || m.Name is null) == true)
        {
            Post(game.Id, "failed", new() { ["error"] = "The page asked for a game that can't be started." });
            return;
        }
        _ = RunAsync(_run = new Run(game));
    }

    /// <summary>The whole game, on the UI thread between its awaits: setup checks, emulator, file, mods and profile,
    /// then the emulator until it ends, then the save back to the page.</summary>
    private async Task RunAsync(Run run)
    {
        var game = run.Game;
        var ct = run.Stop.Token;
        var isSwitch = game.System == "switch";
        try
        {
            // The player's own setup first, so nothing is fetched for a game Lichii can't run.
            if (isSwitch && SwitchFiles.Missing() is { } missing)
                throw new LichiiSetupException($"Lichii needs {missing} to play Switch games. Open Lichii from Preferences to set it up, then play again.");
            if (isSwitch && !SwitchFiles.HasVcRuntime())
                throw new LichiiSetupException("Lichii needs the Microsoft Visual C++ runtime (x64). Install it from Microsoft, then play again.");
            if (!run.Pads.Ready) throw new IOException("No port is free for the controllers (UDP 26760-26769).");

            var cookies = await _app.Main.GetServerCookiesAsync();
            var exe = await DolphinTool.EnsureAsync(isSwitch ? DolphinTool.Lichii : DolphinTool.Dolphin, _app.Settings.ServerUri, cookies,
                _app.Options.DataDir, new Now<double>(p => Post(game.Id, "installing", new() { ["progress"] = p })), ct);
            var files = new GameFiles(_app);
            string? via = null;
            var path = await files.EnsureAsync(game.Id, game.File, game.Rev, game.Size, cookies,
                new Now<(long Done, long Total)>(p => Post(game.Id, "downloading", new() { ["done"] = p.Done, ["total"] = p.Total })),
                ct, unpack: isSwitch, via: v => via = v);
            Post(game.Id, "preparing", new() { ["via"] = via });

            run.Dir = Path.Combine(_app.Options.DataDir, "Profiles", isSwitch ? "Lichii" : "Dolphin");
            Directory.CreateDirectory(run.Dir);
            // Dolphin reads four pads and Lichii's DSU client four slots.
            var seats = Math.Clamp(game.Seats, 1, 4);
            for (var i = 0; i < seats; i++) run.Pads.Connect(i, true);
            var args = isSwitch ? await SwitchAsync(run, path, seats, files, cookies) : await DolphinAsync(run, path, seats, files, cookies);
            ct.ThrowIfCancellationRequested();

            run.Process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! })!;
            IsSwitch = isSwitch;
            Log.Info($"games: {game.Id} started in {Path.GetFileName(exe)} for {seats} (DSU port {run.Pads.Port})");
            Post(game.Id, "playing", new() { ["fullScreen"] = run.Full });
            // Discord shows it under the badge of its system, as played on this PC.
            _app.Games.PlayHub(new GameDetector.Game(game.Name ?? Path.GetFileNameWithoutExtension(game.File), exe, true, null,
                isSwitch ? "switch" : "gamecube", isSwitch ? "Nintendo Switch" : "GameCube", "native", isSwitch ? "lichii" : "dolphin", DateTime.UtcNow));
            await run.Process.WaitForExitAsync();
            Log.Info($"games: {game.Id} ended");
            Post(game.Id, "ended", new() { ["save"] = run.Save() is { } save ? Convert.ToBase64String(save) : null });
        }
        catch (LichiiSetupException ex) { Post(game.Id, "failed", new() { ["error"] = ex.Message, ["setup"] = true }); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Post(game.Id, "stopped", []); }
        catch (Exception ex)
        {
            Log.Error("games: " + game.Id, ex);
            Post(game.Id, "failed", new() { ["error"] = ex.Message });
        }
        finally
        {
            _run = null;
            IsSwitch = false;
            _app.Games.PlayHub(null);
            run.Dispose();
        }
    }

    /// <summary>Dolphin's profile for this run: the mods switched on arranged and their codes in the game's
    /// settings, the memory card laid in, every ini written. The arguments that start it on the game.</summary>
    private static async Task<string> DolphinAsync(Run run, string path, int seats, GameFiles files, CookieContainer cookies)
    {
        var code = run.Game.Code is { Length: 6 } c ? c : throw new InvalidDataException("The page didn't say the game's disc id.");
        var all = (run.Game.Mods ?? []).Select(m => new DolphinMods.Mod(m.Id, m.Name)).ToList();
        foreach (var mod in DolphinMods.Arrange(run.Dir, code, all, On(run.Game)))
        {
            var file = Path.Combine(run.Dir, ".mod-" + mod.Id);
            await files.DownloadModAsync(run.Game.Id, mod.Id, file, cookies, null, run.Stop.Token);
            DolphinMods.Install(file, run.Dir, code, mod, all);
            File.Delete(file);
        }
        DolphinMods.WriteGameSettings(run.Dir, code);
        var (textures, cheats) = DolphinMods.On(run.Dir, code);
        // A card's files are named by the four letters of the game code, without the maker's two.
        if (run.Game.Save is { } card) DolphinConfig.UnpackCard(run.Dir, code[..4], card);
        run.Save = () => DolphinConfig.PackCard(run.Dir, code[..4]);
        run.Keys = new DsuServer(run.Pads.Port + 1);
        run.Keys.Connect(0, true);
        DolphinConfig.Write(run.Dir, seats, run.Pads.Port, run.Keys.Port, Screen.PrimaryScreen.Bounds, DolphinConfig.LoadPrefs(run.Dir),
            run.Game.FullScreen, textures, cheats);
        run.Full = run.Game.FullScreen;
        return $"-u \"{run.Dir}\" -b -e \"{path}\"";
    }

    /// <summary>Lichii's run: the DLC switched off parked, the mods arranged, the save laid in, the launch ini
    /// written from Lichii's own settings. The arguments that start it on the game.</summary>
    private async Task<string> SwitchAsync(Run run, string path, int seats, GameFiles files, CookieContainer cookies)
    {
        var title = SwitchFiles.TitleId(Path.GetFileName(path)) ?? throw new InvalidDataException("The game's file doesn't name its title id.");
        var gameDir = Path.GetDirectoryName(path)!;
        SwitchFiles.ApplyDlc(gameDir, new HashSet<string>(run.Game.DlcOff ?? [], StringComparer.OrdinalIgnoreCase));
        var all = (run.Game.Mods ?? []).Select(m => new SwitchMods.Mod(m.Id, m.Name, m.Size)).ToList();
        foreach (var mod in SwitchMods.Arrange(run.Dir, title, all, On(run.Game)))
        {
            var file = Path.Combine(run.Dir, ".mod-" + mod.Id);
            await files.DownloadModAsync(run.Game.Id, mod.Id, file, cookies, null, run.Stop.Token);
            SwitchMods.Install(file, run.Dir, title, mod, all);
            File.Delete(file);
        }
        var saves = Path.Combine(run.Dir, "save");
        if (run.Game.Save is { } save && SwitchFiles.SaveDir(saves, title) is { } saveDir)
        {
            Directory.CreateDirectory(saveDir);
            SwitchFiles.Unzip(saveDir, save, DateTime.UtcNow);
        }
        run.Save = () => SwitchFiles.SaveDir(saves, title) is { } dir && SwitchFiles.Files(dir) is { Count: > 0 } saved ? SwitchFiles.Zip(dir, saved) : null;
        var ini = Path.Combine(run.Dir, "launch.ini");
        SwitchSettings.BuildLaunch(ini, saves, gameDir, SwitchMods.LoadDir(run.Dir), seats, run.Pads.Port, _app.Settings.LichiiOwnControls);
        return $"-c \"{ini}\" -g \"{path}\"";
    }

    /// <summary>Reports at once, from the download itself: Progress&lt;T&gt; would queue a report behind the state after it.</summary>
    private sealed class Now<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private static HashSet<string> On(Start game) => new((game.Mods ?? []).Where(m => m.On).Select(m => m.Id), StringComparer.Ordinal);

    /// <summary>Dolphin's hotkeys by the page's names, as indices of the hotkey pad's values.</summary>
    private static readonly Dictionary<string, int> Hotkeys = new()
    {
        ["save-state"] = DolphinConfig.SaveState, ["load-state"] = DolphinConfig.LoadState, ["pause"] = DolphinConfig.Pause,
        ["res-up"] = DolphinConfig.ResUp, ["res-down"] = DolphinConfig.ResDown,
    };

    /// <summary>Presses one button of the hotkey pad long enough for Dolphin's polling to see it, then lets go.</summary>
    private static async Task PressAsync(Run run, int index)
    {
        var v = new int[24];
        v[index] = 1;
        run.Keys!.Set(0, v);
        await Task.Delay(150);
        run.Keys.Set(0, new int[24]);
    }

    /// <summary>Dolphin toggles its own full screen by its hotkey; Lichii's window (windowed by its launch ini) goes
    /// borderless full screen over its monitor and back.</summary>
    private void FullScreen(Run run)
    {
        string? error = null;
        if (run.Keys is not null)
        {
            _ = PressAsync(run, DolphinConfig.ToggleFull);
            run.Full = !run.Full;
        }
        else
        {
            run.Process!.Refresh();
            if (run.Process.MainWindowHandle == IntPtr.Zero) error = "The game's window isn't open yet.";
            else
            {
                run.Window ??= new GameWindow(run.Process.MainWindowHandle);
                run.Window.Toggle();
                run.Full = run.Window.Full;
            }
        }
        Post(run.Game.Id, "playing", new() { ["fullScreen"] = run.Full, ["error"] = error });
    }

    /// <summary>Sets the game's own volume or mute (its audio sessions), and tells the page what it is now.</summary>
    private void Volume(Run run, JsonElement msg)
    {
        float? volume = msg.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : null;
        bool? muted = msg.TryGetProperty("muted", out var m) && m.ValueKind is JsonValueKind.True or JsonValueKind.False ? m.GetBoolean() : null;
        var set = GameAudio.Set(run.Process!.Id, volume, muted);
        var now = GameAudio.Get(run.Process.Id);
        Post(run.Game.Id, "playing", new()
        {
            ["fullScreen"] = run.Full, ["volume"] = now?.volume, ["muted"] = now?.muted,
            ["error"] = set ? null : "The game has no sound to set yet.",
        });
    }

    /// <summary>Stops a game being prepared, or closes the emulator as its close button would; one that hasn't
    /// gone in five seconds is ended.</summary>
    private static void Stop(Run run)
    {
        run.Stop.Cancel();
        if (run.Process is not { HasExited: false } process) return;
        if (!process.CloseMainWindow()) process.Kill();
        else _ = Task.Delay(5000).ContinueWith(_ =>
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
        });
    }

    private void Post(string? id, string state, Dictionary<string, object?> fields)
    {
        fields["id"] = id;
        fields["state"] = state;
        _app.Main.Post("game-state", fields);
    }

    private static double[] Numbers(JsonElement msg, string name) =>
        msg.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0).ToArray()
            : [];

    /// <summary>Where each of DsuServer's 16 buttons is in the browser's standard Gamepad layout: B, Y, Select, Start,
    /// Up, Down, Left, Right, A, X, L, R, L2, R2, L3, R3 (RetroPad order) from bottom, left, back, start, the d-pad,
    /// right, top, the bumpers, the triggers and the stick presses.</summary>
    private static readonly int[] FromGamepad = [0, 2, 8, 9, 12, 13, 14, 15, 1, 3, 4, 5, 6, 7, 10, 11];

    /// <summary>A pad from the page (buttons 0..1, axes -1..1 with y down) in the order DsuServer.Set reads it: the
    /// 16 buttons (1 for a press, the triggers 0..32767), then for each stick right, left, down, up (0..32767).</summary>
    internal static int[] Pad(double[] buttons, double[] axes)
    {
        var v = new int[24];
        for (var i = 0; i < 16; i++)
        {
            var b = FromGamepad[i] < buttons.Length ? Math.Clamp(buttons[FromGamepad[i]], 0, 1) : 0;
            v[i] = i is 12 or 13 ? (int)Math.Round(b * 32767) : b >= 0.5 ? 1 : 0;
        }
        for (var a = 0; a < 4; a++)
        {
            var x = a < axes.Length ? Math.Clamp(axes[a], -1, 1) : 0;
            v[16 + 2 * a] = (int)Math.Round(Math.Max(0, x) * 32767);
            v[17 + 2 * a] = (int)Math.Round(Math.Max(0, -x) * 32767);
        }
        return v;
    }

    /// <summary>A game still running when the program quits is ended: its controllers come from here.</summary>
    public void Dispose()
    {
        if (_run is not { } run) return;
        run.Stop.Cancel();
        try { run.Process?.Kill(); }
        catch (InvalidOperationException) { }
    }
}
