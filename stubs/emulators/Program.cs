// Stand-in for Dolphin.exe (GameCube) and eden-cli.exe (Lichii, the Eden Switch emulator), which the games
// launcher (src/Games/GameLauncher.cs) gets from the server and runs, and which can't be had here. One program;
// it acts by the name it runs under. It reads the profile the launcher wrote for it, connects to the launcher's
// DSU (cemuhook) servers as a client, logs each player's buttons by the names that profile binds them to, and
// writes a save when a player presses Start (Dolphin) or + (Lichii), as a game saving to its card would.
//   Dolphin.exe -u <user dir> -b -e <game>  reads <user dir>/Config/*.ini and GameSettings/<disc id>.ini, logs to
//       <user dir>/Logs/dolphin.log, saves to GC/USA/Card A/<maker>-<code>-hubsave.gci (a disc's first six bytes
//       are its id: four of game code, two of maker).
//   eden-cli.exe -c <launch ini> -g <game>  reads the launch ini (Controls, Data Storage, the UI's game folder),
//       logs to <Eden's folder>/log/eden.log, saves to <save_directory>/user/save/0000000000000000/<profile>/<title>.
//   eden-cli.exe                            Lichii's own window for its settings: logs what qt-config.ini holds.
// A game ends when it is killed, or when the launcher's DSU server has sent nothing for five seconds.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Emulators;

internal static class Program
{
    private static readonly object Gate = new();
    private static string _log = "";
    private static DateTime _heard = DateTime.UtcNow.AddSeconds(10);

    /// <summary>A player (or Dolphin's hotkeys) reading one slot of one DSU server, with what each of its
    /// inputs is bound to: (the emulator's name for it, the DualShock 4 name DSU reports).</summary>
    private sealed class Player(string label, int port, int slot, List<(string Game, string Ds4)> binds)
    {
        public readonly string Label = label;
        public readonly int Port = port, Slot = slot;
        public readonly List<(string Game, string Ds4)> Binds = binds;
        public string Last = "";
        public bool Connected;
    }

    /// <summary>The two button bytes of a DSU report as one mask, as yuzu's and Eden's UDP client reads them.</summary>
    private static readonly (string Name, int Bit)[] Buttons =
    [
        ("Share", 0x1), ("L3", 0x2), ("R3", 0x4), ("Options", 0x8), ("Pad N", 0x10), ("Pad E", 0x20), ("Pad S", 0x40), ("Pad W", 0x80),
        ("L2", 0x100), ("R2", 0x200), ("L1", 0x400), ("R1", 0x800), ("Triangle", 0x1000), ("Circle", 0x2000), ("Cross", 0x4000), ("Square", 0x8000),
    ];

    private static int Main(string[] args)
    {
        string? Arg(string flag) { var i = Array.IndexOf(args, flag); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        var eden = Path.GetFileNameWithoutExtension(typeof(Program).Assembly.Location).Equals("eden-cli", StringComparison.OrdinalIgnoreCase);
        return eden ? Eden(Arg("-c"), Arg("-g")) : Dolphin(Arg("-u")!, Arg("-e")!);
    }

    private static int Dolphin(string user, string game)
    {
        _log = Path.Combine(user, "Logs", "dolphin.log");
        var head = new byte[6];
        using (var disc = File.OpenRead(game)) disc.Read(head, 0, 6);
        var id = Encoding.ASCII.GetString(head);
        Log($"Dolphin stand-in: {game} (disc {id})");
        var config = Path.Combine(user, "Config");
        var core = Ini(Path.Combine(config, "Dolphin.ini"));
        Log("SIDevice0-3: " + string.Join(" ", Enumerable.Range(0, 4).Select(i => Get(core, "Core", "SIDevice" + i))) + ", SlotA: " + Get(core, "Core", "SlotA"));
        var servers = (Get(Ini(Path.Combine(config, "DSUClient.ini")), "Server", "Entries") ?? "")
            .Split([';'], StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':')).ToDictionary(e => e[0], e => int.Parse(e[2]));
        var players = new List<Player>();
        void Bind(Dictionary<string, Dictionary<string, string>> ini, string section, string label)
        {
            if (!ini.TryGetValue(section, out var keys) || Get(ini, section, "Device") is not { } device) return;
            var m = Regex.Match(device, @"^DSUClient/(\d)/(\w+)$");
            if (!m.Success) return;
            var player = new Player(label, servers[m.Groups[2].Value], int.Parse(m.Groups[1].Value),
                keys.Where(k => k.Value.StartsWith("`", StringComparison.Ordinal)).Select(k => (k.Key, k.Value.Trim('`'))).ToList());
            Log($"{label}: {device} = 127.0.0.1:{player.Port} slot {player.Slot}");
            players.Add(player);
        }
        var pads = Ini(Path.Combine(config, "GCPadNew.ini"));
        for (var i = 1; i <= 4; i++) Bind(pads, "GCPad" + i, "pad " + i);
        Bind(Ini(Path.Combine(config, "Hotkeys.ini")), "Hotkeys", "hotkeys");

        var settings = Path.Combine(user, "GameSettings", id + ".ini");
        if (File.Exists(settings))
            Log("codes on: " + string.Join(", ", Ini(settings).Where(s => s.Key.EndsWith("_Enabled", StringComparison.Ordinal)).SelectMany(s => s.Value.Keys)));
        var textures = Path.Combine(user, "Load", "Textures", id);
        if (Get(Ini(Path.Combine(config, "GFX.ini")), "Settings", "HiresTextures") == "True" && Directory.Exists(textures))
            Log("textures: " + string.Join(", ", Directory.GetDirectories(textures).Select(Path.GetFileName)));
        var cards = Path.Combine(user, "GC");
        Log("memory card: " + (Directory.Exists(cards) ? string.Join(", ", Directory.GetFiles(cards, "*.gci", SearchOption.AllDirectories).Select(Path.GetFileName)) : ""));

        var card = Path.Combine(cards, "USA", "Card A", $"{id.Substring(4, 2)}-{id.Substring(0, 4)}-hubsave.gci");
        return Play(players, "Buttons/Start", () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(card)!);
            File.WriteAllText(card, $"{id} saved {DateTime.UtcNow:o}");
            Log("saved to the memory card: " + Path.GetFileName(card));
        });
    }

    private static int Eden(string? launch, string? game)
    {
        var eden = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eden");
        _log = Path.Combine(eden, "log", "eden.log");
        if (launch is null || game is null)
        {
            var qt = Environment.GetEnvironmentVariable("HUB_TEST_LICHII_CONFIG") is { Length: > 0 } o ? o : Path.Combine(eden, "config", "qt-config.ini");
            Log("Lichii's settings window: " + qt + (File.Exists(qt)
                ? " - " + string.Join(", ", Ini(qt).Where(s => s.Key is "Renderer" or "System" or "Core")
                    .SelectMany(s => s.Value.Where(k => !k.Key.EndsWith("\\default", StringComparison.Ordinal)).Select(k => k.Key + "=" + k.Value)))
                : " (none yet)"));
            return 0;
        }
        var title = Regex.Match(Path.GetFileName(game), @"[\[\(](0[14][0-9A-Fa-f]{14})[\]\)]").Groups[1].Value.ToUpperInvariant();
        Log($"Lichii stand-in: {game} (title {title})");
        var ini = Ini(launch);
        var gameDir = Get(ini, "UI", @"Paths\gamedirs\1\path")!;
        Log("beside it: " + string.Join(", ", Directory.GetFiles(gameDir, "*.nsp").Select(Path.GetFileName).Where(f => f != Path.GetFileName(game))));
        var mods = Path.Combine(Get(ini, "Data Storage", "load_directory")!, title);
        Log("mods: " + (Directory.Exists(mods) ? string.Join(", ", Directory.GetDirectories(mods).Select(Path.GetFileName)) : ""));
        Log("udp_input_servers: " + Get(ini, "Controls", "udp_input_servers"));

        var players = new List<Player>();
        for (var i = 0; i < 8; i++)
        {
            if (Get(ini, "Controls", $"player_{i}_connected") != "true") continue;
            int port = 0, slot = 0;
            var binds = new List<(string, string)>();
            foreach (var key in ini["Controls"].Where(k => k.Key.StartsWith($"player_{i}_", StringComparison.Ordinal)))
            {
                var m = Regex.Match(key.Value, @"port:(\d+),pad:(\d+),(?:button:(\d+)|axis_x)");
                if (!m.Success) continue;
                (port, slot) = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                var name = key.Key.Substring($"player_{i}_".Length).Replace("button_", "");
                if (m.Groups[3].Success) binds.Add((name, Buttons.First(b => b.Bit == int.Parse(m.Groups[3].Value)).Name));
                else foreach (var axis in new[] { "X+", "X-", "Y+", "Y-" }) binds.Add((name, (name == "lstick" ? "Left " : "Right ") + axis));
            }
            Log($"player {i + 1}: 127.0.0.1:{port} pad {slot}");
            players.Add(new Player($"player {i + 1}", port, slot, binds));
        }

        var profiles = Path.Combine(Get(ini, "Data Storage", "save_directory")!, "user", "save", "0000000000000000");
        var save = Path.Combine(profiles, Profile(profiles, eden), title);
        Log("save: " + (Directory.Exists(save) ? string.Join(", ", Directory.GetFiles(save).Select(Path.GetFileName)) : ""));
        return Play(players, "plus", () =>
        {
            Directory.CreateDirectory(save);
            File.WriteAllText(Path.Combine(save, "save.bin"), $"{title} saved {DateTime.UtcNow:o}");
            Log("saved to " + save);
        });
    }

    /// <summary>The profile Eden saves under: one already there, else the user in its profile list, as Eden reads it.</summary>
    private static string Profile(string profiles, string eden)
    {
        if (Directory.Exists(profiles) && Directory.GetDirectories(profiles).Select(Path.GetFileName)
                .FirstOrDefault(n => Regex.IsMatch(n, "^[0-9A-Fa-f]{32}$")) is { } have) return have;
        var list = Path.Combine(eden, "nand", "system", "save", "8000000000000010", "su", "avators", "profiles.dat");
        if (File.Exists(list) && File.ReadAllBytes(list) is { Length: >= 32 } b && (BitConverter.ToUInt64(b, 16) | BitConverter.ToUInt64(b, 24)) != 0)
            return $"{BitConverter.ToUInt64(b, 24):X16}{BitConverter.ToUInt64(b, 16):X16}";
        return "00000000000000000000000000000001";
    }

    /// <summary>Asks each DSU server for its slots and their data every second, as the emulators' clients do, and
    /// logs what the players press; ends when the servers have been quiet for five seconds.</summary>
    private static int Play(List<Player> players, string saveOn, Action save)
    {
        var clients = players.Select(p => p.Port).Distinct().Select(port =>
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Connect(IPAddress.Loopback, port);
            new Thread(() => Receive(udp, players.Where(p => p.Port == port).ToList(), saveOn, save)) { IsBackground = true }.Start();
            return udp;
        }).ToList();
        while (true)
        {
            foreach (var udp in clients)
                try
                {
                    udp.Send(Request(0x100001, [4, 0, 0, 0, 0, 1, 2, 3]), 28);
                    udp.Send(Request(0x100002, new byte[8]), 28);
                }
                catch (SocketException) { }
            lock (Gate)
                if (DateTime.UtcNow - _heard > TimeSpan.FromSeconds(5)) { Log("the controllers' server went quiet - ending"); return 0; }
            Thread.Sleep(1000);
        }
    }

    private static void Receive(UdpClient udp, List<Player> players, string saveOn, Action save)
    {
        while (true)
        {
            byte[] d;
            try { var from = new IPEndPoint(IPAddress.Any, 0); d = udp.Receive(ref from); }
            catch (SocketException) { Thread.Sleep(200); continue; }
            if (d.Length < 80) continue;
            var crc = BitConverter.ToUInt32(d, 8);
            Array.Clear(d, 8, 4);
            if (Encoding.ASCII.GetString(d, 0, 4) != "DSUS" || Crc32(d) != crc || BitConverter.ToUInt32(d, 16) != 0x100002) continue;
            lock (Gate) _heard = DateTime.UtcNow;
            var mask = d[36] | d[37] << 8;
            var on = new HashSet<string>(Buttons.Where(b => (mask & b.Bit) != 0).Select(b => b.Name));
            void Axis(int at, string name) { if (d[at] > 192) on.Add(name + "+"); else if (d[at] < 64) on.Add(name + "-"); }
            Axis(40, "Left X"); Axis(41, "Left Y"); Axis(42, "Right X"); Axis(43, "Right Y");
            foreach (var p in players.Where(p => p.Slot == d[20]))
            {
                if (!p.Connected && d[31] == 1) Log($"{p.Label}: connected");
                p.Connected = d[31] == 1;
                var now = string.Join(" ", p.Binds.Where(b => on.Contains(b.Ds4)).Select(b => b.Game).Distinct());
                if (now == p.Last) continue;
                p.Last = now;
                if (now.Length > 0) Log($"{p.Label}: {now}");
                if (p.Binds.Any(b => b.Game == saveOn && on.Contains(b.Ds4))) save();
            }
        }
    }

    private static readonly uint ClientId = (uint)Environment.TickCount;

    /// <summary>A client message: "DSUC", version 1001, the length after the 16-byte header, its CRC32, our id, the type.</summary>
    private static byte[] Request(uint type, byte[] payload)
    {
        var d = new byte[20 + payload.Length];
        Encoding.ASCII.GetBytes("DSUC").CopyTo(d, 0);
        BitConverter.GetBytes((ushort)1001).CopyTo(d, 4);
        BitConverter.GetBytes((ushort)(d.Length - 16)).CopyTo(d, 6);
        BitConverter.GetBytes(ClientId).CopyTo(d, 12);
        BitConverter.GetBytes(type).CopyTo(d, 16);
        payload.CopyTo(d, 20);
        BitConverter.GetBytes(Crc32(d)).CopyTo(d, 8);
        return d;
    }

    private static uint Crc32(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    /// <summary>An ini file by section and key (the last value of a key wins; a line without '=' is a key of its
    /// own, as Dolphin's code lists are); Qt's %20 is a space.</summary>
    private static Dictionary<string, Dictionary<string, string>> Ini(string path)
    {
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var section = ini[""] = new(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var line = raw.Trim();
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                var name = line.Substring(1, line.Length - 2).Replace("%20", " ");
                if (!ini.TryGetValue(name, out section)) ini[name] = section = new(StringComparer.OrdinalIgnoreCase);
            }
            else if (line.IndexOf('=') is var e and > 0) section[line.Substring(0, e).Trim()] = line.Substring(e + 1).Trim().Trim('"');
            else if (line.Length > 0) section[line] = "";
        }
        return ini;
    }

    private static string? Get(Dictionary<string, Dictionary<string, string>> ini, string section, string key) =>
        ini.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : null;

    private static void Log(string line)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_log)!);
            File.AppendAllText(_log, $"{DateTime.Now:HH:mm:ss.fff} {line}\n");
        }
    }
}
