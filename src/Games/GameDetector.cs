using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace HubDesktop.Games;

/// <summary>Which game is being played, and the user's list of games (AppSettings.RegisteredGames):
/// a program of that list that runs now, and isn't switched off, is the game being played.</summary>
internal sealed class GameDetector : IDisposable
{
    private readonly HubApp _app;
    /// <summary>Looks at what runs every few seconds, on the UI thread, where the settings change.</summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 5000 };

    public GameDetector(HubApp app)
    {
        _app = app;
        _poll.Tick += (_, _) => Poll();
        _poll.Start();
    }

    /// <summary>A game being played: the Hub's own (an emulated game) or a program on this PC.</summary>
    public sealed record Game(string Name, string ExePath, bool Hub, nint? Window, string? System = null,
        string? SystemLabel = null, string? Where = null, string? Emulator = null, DateTime StartedUtc = default);

    /// <summary>A running program that can be added as a game.</summary>
    public sealed record Running(string Exe, string Name, string Title);

    public event Action? Changed;
    public event Action? RegistryChanged;
    /// <summary>The game being played, or null.</summary>
    public Game? Current { get; private set; }
    public IEnumerable<RegisteredGame> Registered => _app.Settings.RegisteredGames;

    public void SetOff(string exe, bool off)
    {
        if (Find(exe) is not { } game) return;
        game.Off = off;
        Edited();
    }

    /// <summary>A blank name, or the detected one, goes back to the detected name.</summary>
    public void Rename(string exe, string? name)
    {
        if (Find(exe) is not { } game) return;
        name = name?.Trim();
        game.CustomName = string.IsNullOrEmpty(name) || name == game.Name ? null : name;
        Edited();
    }

    /// <summary>Adds a program file that is there (the page offers the running ones), once.</summary>
    public void Add(string exe)
    {
        if (Find(exe) is not null || !Path.IsPathRooted(exe) || !File.Exists(exe)) return;
        _app.Settings.RegisteredGames.Add(new RegisteredGame { Exe = exe, Name = NameOf(exe), Added = true, FirstSeen = DateTime.UtcNow });
        Edited();
    }

    public void Forget(string exe)
    {
        if (Find(exe) is not { } game) return;
        _app.Settings.RegisteredGames.Remove(game);
        Edited();
    }

    /// <summary>The programs running now that could be added: not the system's own, not this program or
    /// its browser, not a game already in the list; one entry per program file.</summary>
    public IReadOnlyList<Running> RunningPrograms()
    {
        var ours = new[] { Environment.ProcessPath, BrowserHost.FindExecutable() };
        return Processes()
            .Where(p => !SystemFolders.Any(f => p.Exe.StartsWith(f, StringComparison.OrdinalIgnoreCase))
                && !ours.Any(o => string.Equals(o, p.Exe, StringComparison.OrdinalIgnoreCase)) && Find(p.Exe) is null)
            .GroupBy(p => p.Exe, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Running(g.Key, NameOf(g.Key), g.Select(p => p.Title).FirstOrDefault(t => t.Length > 0) ?? ""))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Where the operating system's own programs live: Windows' folder, or Linux's.</summary>
    private static readonly string[] SystemFolders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
        .Where(f => f.Length > 0).Select(f => f.TrimEnd('\\') + "\\")
        .Concat(Path.DirectorySeparatorChar == '/' ? ["/usr/", "/bin/", "/sbin/", "/lib"] : [])
        .ToArray();

    private RegisteredGame? Find(string exe) =>
        _app.Settings.RegisteredGames.FirstOrDefault(g => string.Equals(g.Exe, exe, StringComparison.OrdinalIgnoreCase));

    /// <summary>Saves the list, then tells who shows it and looks again at what is being played, since the
    /// change may start or end it: after the caller is done (Preferences hides its running list after an add).</summary>
    private void Edited()
    {
        _app.Settings.Save();
        _app.RunOnUi(() =>
        {
            RegistryChanged?.Invoke();
            Poll();
        });
    }

    /// <summary>The games launcher's own game from its start, a Hub game that takes the place of a registered one;
    /// null when it has ended, and a registered game that runs is looked for again.</summary>
    public void PlayHub(Game? game)
    {
        if (game is null && Current is not { Hub: true }) return;
        _app.Log(game is null ? "stopped playing " + Current!.Name : "playing " + game.Name);
        Current = game;
        Changed?.Invoke();
        if (game is null) Poll();
    }

    /// <summary>The first registered game that runs and isn't switched off becomes Current; a game stops
    /// being Current once it no longer runs. Its LastPlayed is stamped when it starts and when it ends.
    /// A Hub game (the launcher's own) is left as it is.</summary>
    private void Poll()
    {
        if (Current is { Hub: true } || (Current is null && _app.Settings.RegisteredGames.All(g => g.Off))) return;
        var running = Processes();
        Game? now = null;
        foreach (var game in _app.Settings.RegisteredGames.Where(g => !g.Off))
        {
            var process = running.FirstOrDefault(p => string.Equals(p.Exe, game.Exe, StringComparison.OrdinalIgnoreCase));
            if (process.Exe is null) continue;
            var name = game.CustomName ?? game.Name;
            now = Current is { } same && string.Equals(same.ExePath, game.Exe, StringComparison.OrdinalIgnoreCase)
                ? same with { Name = name }
                : new Game(name, game.Exe, false, process.Window == 0 ? null : process.Window, StartedUtc: DateTime.UtcNow);
            break;
        }
        if (now == Current) return;
        if (now?.ExePath != Current?.ExePath)
        {
            foreach (var exe in new[] { Current?.ExePath, now?.ExePath })
                if (exe is not null && Find(exe) is { } entry) entry.LastPlayed = DateTime.UtcNow;
            _app.Settings.Save();
            _app.Log(now is null ? "stopped playing " + Current!.Name : "playing " + now.Name);
        }
        Current = now;
        Changed?.Invoke();
    }

    /// <summary>Each running process's program file, window title and window. Mono runs a managed .exe
    /// through itself, so for a mono process the program is the .exe on its command line.</summary>
    private static List<(string Exe, string Title, nint Window)> Processes()
    {
        var list = new List<(string, string, nint)>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    // Mono's MainModule reads every module's version info: far too slow for each process.
                    var exe = Directory.Exists("/proc") ? LinkTarget($"/proc/{p.Id}/exe") : p.MainModule?.FileName;
                    if (exe is not null && Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal) && File.Exists($"/proc/{p.Id}/cmdline"))
                        exe = File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0')
                            .FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Path.IsPathRooted(a)) ?? exe;
                    // Mono has no window titles: it answers "null".
                    var title = p.MainWindowTitle is { } t && t != "null" ? t : "";
                    if (exe is not null && Path.IsPathRooted(exe) && File.Exists(exe)) list.Add((exe, title, p.MainWindowHandle));
                }
                // it ended meanwhile, or isn't ours to look at
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException or NotSupportedException) { }
        return list;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string path, byte[] buffer, int size);

    private static string? LinkTarget(string path)
    {
        var buffer = new byte[4096];
        var length = readlink(path, buffer, buffer.Length);
        return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
    }

    /// <summary>The program's own description of itself, or its file name.</summary>
    private static string NameOf(string exe)
    {
        try
        {
            if (FileVersionInfo.GetVersionInfo(exe).FileDescription is { Length: > 0 } described) return described.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return Path.GetFileNameWithoutExtension(exe);
    }

    public void Dispose() => _poll.Dispose();
}
