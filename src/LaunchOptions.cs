using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace HubDesktop;

// Command-line options for the desktop shell.
//
// `--background` (set by the autostart entry) launches with no window, down in the tray. Without it the window
// is shown. `--uninstall` runs the bundled uninstaller.
//
// `--data-dir <path>` overrides the per-user data directory (%LOCALAPPDATA%\AC-Server Hub by default) where
// the program, the AC server files, and the saved settings live. Pointing it elsewhere is what lets several
// server setups run side by side, each with its own folder.
//
// `--update-dry-run` runs the startup update check WITHOUT installing anything.
//
// `--remote-debugging-port <port>` remote-debugs the WebView2s. Strictly opt-in; only ports above 1024 are taken.
//
// `--open-youtube <value>` opens the content pane straight on YouTube with that value prefilled. The value is
// either an http(s) link or search text to run as a search - the dialog decides.
//
// `--go <tab>` lands on that main view instead of the last-opened one.
//
// `--game <id>` / `--room <id>` open that match's server-browser detail dialog at start. `--stream`,
// `--preferences`, `--clips` (Background Recorder + clip library) and `--couch` (the Couch game facade)
// open those dialogs.
//
// `--send <path>...` shares clips to Discord. Everything after it is a file to upload to Discord as
// a video attachment.
//
// `--remote` opens the remote dialog.
internal sealed record LaunchOptions(
    bool Background,
    bool Uninstall,
    string DataDir,
    bool IsCustomDataDir,
    int? DebugPort,
    bool UpdateDryRun,
    string? OpenYouTube)
{
    public static string DefaultDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AC-Server Hub");

    public string? GoTab { get; init; }
    public string? Game { get; init; }
    public string? Room { get; init; }
    public bool Stream { get; init; }
    public bool Preferences { get; init; }
    public bool Clips { get; init; }
    public bool Couch { get; init; }
    public bool Remote { get; init; }
    public IReadOnlyList<string> SendFiles { get; init; } = [];

    public static LaunchOptions Parse(string[] args)
    {
        bool background = false, uninstall = false, dryRun = false,
             stream = false, preferences = false, clips = false, couch = false, remote = false;
        string? dataDir = null, youTube = null, go = null, game = null, room = null;
        int? debugPort = null;
        var send = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--background": background = true; break;
                case "--uninstall": uninstall = true; break;
                case "--update-dry-run": dryRun = true; break;
                case "--stream": stream = true; break;
                case "--preferences": preferences = true; break;
                case "--clips": clips = true; break;
                case "--couch": couch = true; break;
                case "--remote": remote = true; break;
                // Without a following value a value-taking flag matches no case and is ignored,
                // and the loop continues from the next argument.
                case "--data-dir" when i + 1 < args.Length: dataDir = args[++i]; break;
                case "--open-youtube" when i + 1 < args.Length: youTube = args[++i]; break;
                // A value that fails validation clears any earlier --go rather than keeping it.
                // Tab ids are compared lowercased, so "--go Servers" is rejected before lowering
                // because IsTabId allows only lowercase.
                case "--go" when i + 1 < args.Length: go = IsTabId(args[++i]) ? args[i].ToLowerInvariant() : null; break;
                // Game and room ids keep their original case; an invalid id resets the field to
                // null, so the last occurrence wins.
                case "--game" when i + 1 < args.Length: game = IsGameId(args[++i]) ? args[i] : null; break;
                case "--room" when i + 1 < args.Length: room = IsGameId(args[++i]) ? args[i] : null; break;
                case "--send":
                    // Everything after --send is a file; no other flags mean anything further on.
                    send.AddRange(args.Skip(i + 1).Where(a => !string.IsNullOrWhiteSpace(a)));
                    // Jumping i to the end stops the loop, so a later "--background" is kept as a
                    // file path, not read as a flag.
                    i = args.Length;
                    break;
                // The value is consumed even when parsing fails or the port is out of range.
                // "--remote-debugging-port 80" takes "80" and leaves DebugPort null; 1025 to 65535
                // is accepted.
                case "--remote-debugging-port" when i + 1 < args.Length
                    && int.TryParse(args[++i], out var port) && port is > 1024 and < 65536:
                    debugPort = port;
                    break;
            }
        }

        // A blank or whitespace --data-dir counts as absent and falls back to DefaultDataDir. A
        // relative path resolves against the current directory, e.g. "srv2" becomes "<cwd>\srv2".
        var custom = !string.IsNullOrWhiteSpace(dataDir);
        return new LaunchOptions(background, uninstall,
            custom ? Path.GetFullPath(dataDir!) : DefaultDataDir, custom, debugPort, dryRun, youTube)
        {
            GoTab = go, Game = game, Room = room,
            Stream = stream, Preferences = preferences, Clips = clips, Couch = couch, Remote = remote,
            SendFiles = send,
        };
    }

    // A tab id is a lowercase slug; validating it here keeps the WebView2 eval that acts on it injection-safe.
    public static bool IsTabId(string id) => id is { Length: > 0 and <= 40 } && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    // A GUID from discovery. Validated the same way as tab ids before any eval or storage key derives from it.
    public static bool IsGameId(string id) => id is { Length: > 0 and <= 40 }
        && id.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_');

    // The single-instance pipe command a later invocation forwards to the already-running copy: the action these options ask for
    // (open YouTube, send clips, go to a tab, open a game or room, open a dialog) or null for a plain show.
    public string? InstanceCommand()
    {
        // Only one command is forwarded, chosen in this fixed order; with both --open-youtube and
        // --go, only the YouTube request reaches the running copy.
        if (OpenYouTube is { } y) return "youtube " + y;
        // The file list goes out as a JSON array, so paths with spaces or quotes survive the
        // single-line command.
        if (SendFiles.Count > 0) return "send " + JsonSerializer.Serialize(SendFiles);
        // Game is tested ahead of Room, and both ahead of GoTab, so a detail dialog wins over a
        // plain tab switch.
        if (Game is { } g) return "game " + g; // before GoTab.
        if (Room is { } r) return "room " + r;
        if (GoTab is { } t) return "go " + t;
        if (Stream) return "stream";
        if (Preferences) return "preferences";
        if (Clips) return "clips";
        if (Couch) return "couch";
        // Null means nothing beyond showing the existing window was asked for.
        return Remote ? "remote" : null;
    }
}
