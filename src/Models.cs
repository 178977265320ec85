using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace HubDesktop;

/// <summary>A window's size and position, since the last session.</summary>
public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);

/// <summary>A game the Hub knows about.</summary>
public sealed class RegisteredGame
{
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
    public string? CustomName { get; set; }
    public bool Off { get; set; }
    public bool Added { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime? LastPlayed { get; set; }
}

/// <summary>
/// A recently played game. The ID is the server's; the Title and System are kept so the entry
/// can be drawn without asking the server again.
/// </summary>
public sealed record RecentGame(string Id, string Title, string System);

/// <summary>A room's ID and last-known name.</summary>
public sealed record RoomRef(string Id, string Name);

/// <summary>
/// The Hub's own settings (settings.json in the data directory).
/// </summary>
public sealed class AppSettings
{
    public const string DefaultServerUrl = "https://media.hubserver.example";

    public string ServerUrl { get; set; } = DefaultServerUrl;
    public bool StartWithWindows { get; set; } = true;
    public bool RunInBackground { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public int AwayAfterMinutes { get; set; } = 10;
    public string ScreenshotHotkey { get; set; } = "Alt+Shift+S";
    public bool ExplorerSendTo { get; set; } = true;

    public bool PzStatus { get; set; } = true;

    public bool DashStatus { get; set; } = true;
    public bool ShareGameActivity { get; set; } = true;
    public bool DiscordPresence { get; set; } = true;
    public bool DiscordGames { get; set; } = true;
    public bool DiscordWatching { get; set; } = true;
    public bool DiscordYouTube { get; set; } = true;
    public bool DiscordMusic { get; set; } = true;

    public bool DiscordTitles { get; set; } = true;

    public bool DiscordTimes { get; set; } = true;

    public bool DiscordParty { get; set; } = true;

    public bool DiscordJoin { get; set; } = true;
    public bool ShareShaders { get; set; } = true;
    public string ReplayHotkey { get; set; } = "Alt+Shift+R";

    public int ReplaySeconds { get; set; } = 30;

    public string ReplayResolution { get; set; } = "1440p";

    public int ReplayFps { get; set; } = 60;

    public string ReplayCodec { get; set; } = "H.265";

    public bool ReplayHdr { get; set; } = true;

    /// <summary>How much game data to keep, in GiB.</summary>
    public int KeepGamesGb { get; set; } = 50;

    public List<RegisteredGame> RegisteredGames { get; set; } = new();

    public int PrecacheKeepHours { get; set; } = 48;

    public string? PrecacheFolder { get; set; }

    public List<RecentGame> RecentGames { get; set; } = new();
    public List<RoomRef> Rooms { get; set; } = new();
    public bool YouTubeAutoPlay { get; set; }
    public bool MiniPlayer { get; set; }
    public WindowPlacement? MiniWindow { get; set; }

    public bool CallMini { get; set; }

    /// <summary>The user's arrangement of the Nav's tabs, by id.</summary>
    public List<string>? TabOrder { get; set; }

    /// <summary>Which tabs the user pinned, by id.</summary>
    public List<string>? PinnedTabs { get; set; }

    public bool LichiiOwnControls { get; set; }

    public bool RemoteHost { get; set; }
    public string? RemoteHostId { get; set; }
    public string? RemoteHostKey { get; set; }
    public bool ReplayEnabled { get; set; }
    public bool ReplayHubAudio { get; set; }

    /// <summary>The call stage's layout, cleaned by <see cref="HubDesktop.CallLayout"/> on load.</summary>
    public JsonObject? CallLayout { get; set; }

    public bool TrayHintShown { get; set; }

    /// <summary>Which release this profile was last running.</summary>
    public string? LastRunVersion { get; set; }

    public bool WhatsNewPending { get; set; }

    public DateTimeOffset? ServerNewsSeen { get; set; }

    public DateTimeOffset? AndroidNewsSeen { get; set; }

    public bool BrowserMigrated { get; set; }

    public WindowPlacement? Window { get; set; }

    /// <summary>The server's root, or the default server's if <see cref="ServerUrl"/> isn't a usable address.</summary>
    public Uri ServerUri =>
        TryParseServerUrl(ServerUrl, out var uri) ? uri : new Uri("https://media.hubserver.example/");

    /// <summary>Whether a link points at the server itself or, over https, at a sibling host under its parent domain.</summary>
    public bool IsServerLink(Uri link)
    {
        var server = ServerUri;
        if (link.Host == server.Host && link.Scheme == server.Scheme) return true;
        if (link.Scheme != Uri.UriSchemeHttps || link.HostNameType != UriHostNameType.Dns ||
            server.HostNameType != UriHostNameType.Dns) return false;
        // With no dot in the host, IndexOf gives -1, so the parent becomes the whole host and the
        // Contains check below rejects it.
        var parent = server.Host[(server.Host.IndexOf('.') + 1)..];
        // A parent with no dot would be a bare top-level domain, which would match every host
        // under it.
        return parent.Contains('.') && link.Host.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only the link's path and query and puts them on the server's root, dropping the link's
    /// own host and fragment.
    /// </summary>
    public Uri PublicLink(Uri link) => new Uri(ServerUri, link.PathAndQuery);

    public static bool TryParseServerUrl(string? text, out Uri uri)
    {
        uri = null!;
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var parsed)) return false;
        if (parsed.Scheme is not ("http" or "https") || string.IsNullOrEmpty(parsed.Host)) return false;
        uri = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    public static AppSettings Load(string dataDir)
    {
        var path = Path.Combine(dataDir, "settings.json");
        AppSettings? settings = null;
        var hadRemoteControl = false;
        try
        {
            // A file still holding the removed remote-control feature's keys is saved again without them.
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // Deserialize can return null for the JSON literal null; the ??= below covers both
                // that and a read failure.
                settings = JsonSerializer.Deserialize<AppSettings>(json);
                // This is a plain text search, so the keys are found wherever they appear in the
                // file, nested or not.
                hadRemoteControl = json.Contains("\"SunshinePassword\"") || json.Contains("\"SunshineUser\"") ||
                                   json.Contains("\"MoonlightPath\"");
            }
        }
        catch (Exception ex)
        {
            Log.Error("reading settings", ex);
        }

        settings ??= new AppSettings();
        // Set before the Save below, because Save writes to _path.
        settings._path = path;
        if (hadRemoteControl)
        {
            // Serializing only the known properties drops the removed keys from the file.
            settings.Save();
            Log.Info("settings: what the removed remote-control feature had saved was deleted");
        }

        // Profiles last run on 1.5.0 or 1.5.1 move from a 1080p replay resolution to 1440p.
        var v = settings.LastRunVersion;
        // Runs every time the settings load, but only touches an explicit 1080p from those two
        // releases, so a later choice of 1080p is kept.
        if ((v is "1.5.0" or "1.5.1") && settings.ReplayResolution == "1080p") settings.ReplayResolution = "1440p";

        // Profiles last run before 1.8.7 get both status switches turned on.
        if (System.Version.TryParse(settings.LastRunVersion, out var prev) && prev < new System.Version(1, 8, 7))
        {
            settings.PzStatus = true;
            settings.DashStatus = true;
        }

        settings.CallLayout = HubDesktop.CallLayout.Clean(settings.CallLayout);
        return settings;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // Writing to a temporary file and then moving it over the old one means a crash
            // mid-write leaves the previous settings file whole.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so in-memory settings can differ from what is on disk.
            Log.Error("saving settings", ex);
        }
    }

    private string _path = "";
}
