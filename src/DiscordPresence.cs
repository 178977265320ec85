/*
 * Keeps the user's Discord profile status matched to what the desktop app is doing: a game, a film
 * or show, music or a video. It talks to the locally running Discord client over its named-pipe
 * IPC. A timer and the OnNowPlaying/OnPartyState feeds call Update, which builds the wanted
 * activity in Activity and serializes it into a comparison key. It connects if needed and sends
 * SET_ACTIVITY only when that key differs from the last one sent. Commands are matched to their
 * replies through a nonce map that a background read loop fills; the loop also answers pings and
 * hands join requests and join invites to their handlers. Join codes for a party room are fetched
 * from, and redeemed at, the app's server over HTTP, and Drop resets the shared connection state.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace HubDesktop;

/// <summary>
/// Discord Rich Presence — "Playing AC-Server Hub - Super Mario World" on someone's profile. This uses the IPC
/// that the running Discord client listens on — the `discord-ipc-N` named pipes (op 0 handshake, op 1 frame,
/// op 2 close, op 3 ping, op 4 pong) — so the status only shows while Discord itself is running.
/// </summary>
internal sealed class DiscordPresence : IDisposable
{
    /// <summary>Discord application id used for native protocol/IPC presence.</summary>
    public const string ApplicationId = "DISCORD_APPLICATION_ID";

    /// <summary>
    /// System ids that have their own image under the server's /discord/ path; any other system, or
    /// none, falls back to the "hub" image.
    /// </summary>
    static readonly HashSet<string> Badges =
    [
        "nes", "snes", "gb", "gbc", "gba", "genesis", "sms", "gg", "n64",
        "psx", "psp", "gamecube", "switch", "switch2"
    ];

    /// <summary>
    /// One shared client for the join-code calls. The handler keeps no cookies, because each
    /// request gets the user's server cookies copied onto it explicitly.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(20) };

    readonly HubApp _app;
    /// <summary>
    /// Only one UpdateAsync runs at a time; a call that finds this gate taken returns at once
    /// instead of queueing.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Serializes whole-frame writes so the handshake, pongs and command frames sent from different
    /// tasks never interleave bytes on the pipe.
    /// </summary>
    readonly SemaphoreSlim _write = new(1, 1);
    readonly System.Threading.Timer _timer;
    /// <summary>
    /// Nonce to awaiting command: CommandAsync adds and removes entries, ReadLoopAsync completes
    /// them, and Drop fails every one still open.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _waiting = new();
    /// <summary>
    /// Keyed by Discord user id, so a second request from the same person replaces the first
    /// instead of adding a row.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, JoinRequest> _pendingJoins = new();
    NamedPipeClientStream? _pipe;
    NowPlaying? _nowPlaying;
    Party? _party;
    /// <summary>
    /// JSON of the last activity sent on the current connection; "" means nothing sent yet or a
    /// cleared status.
    /// </summary>
    string _sent = "";
    /// <summary>
    /// Earliest time ConnectAsync may try the pipes again, which throttles reconnect attempts while
    /// Discord is closed.
    /// </summary>
    DateTime _nextTry = DateTime.MinValue;

    public DiscordPresence(HubApp app)
    {
        _app = app;
        // The protocol registration happens once. The timer first fires after 5 s and then every
        // 15 s, so a status appears after Discord starts even with no other trigger.
        Register();
        _timer = new System.Threading.Timer(_ => { Update(); }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
    }

    public void Update() => _ = UpdateAsync();

    /// <summary>True while we have an open pipe to Discord's running client.</summary>
    public bool Connected => _pipe is { IsConnected: true };

    /// <summary>The status that's actually on the profile, or null for "nothing" — the options window shows it.</summary>
    public string? Showing { get; private set; }

    /// <summary>The connection, the status on the profile or the waiting join requests changed.</summary>
    public event Action? StatusChanged;

    /// <summary>
    /// Only "music" and "youtube" messages with a non-empty title are kept; any other message
    /// clears the current track. A non-positive duration becomes null, and a missing position
    /// becomes 0.
    /// </summary>
    public void OnNowPlaying(JsonElement msg)
    {
        var kind = Str(msg, "kind");
        var npMusic = kind == "music" || kind == "youtube";
        _nowPlaying = npMusic && Str(msg, "title") is { Length: > 0 } nt
            ? new NowPlaying(
                kind!,
                Cap(nt, 128),
                Str(msg, "subtitle") is { Length: > 0 } ns ? Cap(ns, 128) : null,
                Num(msg, "durationMs") is { } d && d > 0 ? d : null,
                Num(msg, "positionMs") ?? 0,
                msg.TryGetProperty("paused", out var pz) && pz.ValueKind == JsonValueKind.True,
                DateTime.UtcNow)
            : null;
        // At records when the position was reported, so Activity can move the position forward
        // from that moment.
        Update();
    }

    public void OnPartyState(JsonElement msg)
    {
        var room = Str(msg, "room");
        // A room id must be 1–64 ASCII letters, digits, '-' or '_' because it goes into a URL path
        // and the party id. Anything else counts as leaving the party, which also declines every
        // waiting join request.
        if (room is not { Length: > 0 and <= 64 } || !room.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            _party = null;
            DropRequests();
            Update();
            return;
        }
        // For example, size 3 with no max gives max 4. Size 6 with max 4 gives max 6, because max
        // is never below size.
        var size = Math.Clamp((int)(Num(msg, "size") ?? 1), 1, 8);
        var max = Math.Clamp((int)(Num(msg, "max") ?? 4), size, 8);
        // A new state for the same room keeps its join code. A different room starts with none and
        // fetches one in the background.
        var code = _party?.Room == room ? _party.Code : null;
        _party = new Party(room, Str(msg, "gameId"), size, max, code);
        if (code is null) _ = CodeAsync(room);
        Update();
    }

    /// <summary>
    /// Asks the server for a join code for the room, sending the user's cookies. The code is
    /// applied only if the party is still in that room when the reply arrives, so a late reply for
    /// a room already left is discarded.
    /// </summary>
    async Task CodeAsync(string room)
    {
        try
        {
            var server = _app.Settings.ServerUri;
            var jar = await _app.Main.GetServerCookiesAsync();
            using var req = new HttpRequestMessage(HttpMethod.Post,
                new Uri(server, "/api/games/party/" + Uri.EscapeDataString(room) + "/discord-code"));
            Games.DolphinTool.Cookies(req, jar, server);
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                Log.Info($"discord: no join code for the room (HTTP {(int)res.StatusCode})");
                return;
            }
            var body = await res.Content.ReadFromJsonAsync<JsonElement>();
            var code = body.TryGetProperty("code", out var c) ? c.GetString() : null;
            // Codes longer than 128 characters or empty are ignored, leaving the party without a
            // join secret.
            if (code is { Length: > 0 and <= 128 } && _party?.Room == room)
            {
                _party = _party with { Code = code };
                Update();
            }
        }
        catch (Exception ex) { Log.Info("discord: couldn't get a join code - " + ex.Message); }
    }

    async Task UpdateAsync()
    {
        // A zero timeout never waits: if another update is in flight this one is skipped, and the
        // next tick catches up.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            var on = _app.Settings.DiscordPresence;
            var activity = Activity();
            // The serialized activity doubles as the "already sent" key; a null activity maps to
            // "", the same value as nothing sent.
            var key = activity is null ? "" : JsonSerializer.Serialize(activity);
            // The option is off and no pipe is open, so there is nothing to clear. _sent is reset
            // so that turning the option back on sends again.
            if (!on && _pipe is not { IsConnected: true })
            {
                _sent = "";
                return;
            }
            if (!await ConnectAsync()) return;     // no Discord right now - a later tick tries again
            if (key == _sent && on) return;        // already showing exactly this (or clearing, and it still is)
            // Reached only when the option is off and the profile is already clear (key and _sent
            // both ""), so the connection is closed without a command.
            if (key == _sent) { Drop(); return; } // already turned off

            // A null activity clears the status. pid ties the activity to this process.
            var reply = await CommandAsync("SET_ACTIVITY", new { pid = Environment.ProcessId, activity });
            // Logs only transitions between shown and cleared, not every change of content.
            if (Str(reply, "evt") == "ERROR") Log.Info("discord: " + Trim(reply.ToString()));
            else if ((key.Length == 0) != (_sent.Length == 0))
                Log.Info(activity is null ? "discord: status cleared" : "discord: status shown");
            _sent = key;
            // The clearing activity has just been sent, so the profile is empty before the
            // connection closes.
            if (!on)
            {
                Showing = null;
                Drop();                            // the option is off - close the connection, don't keep it alive for nothing
                return;
            }
            var label = activity is null ? null : Describe(activity);
            if (label != Showing)
            {
                Showing = label;
                _app.RunOnUi(() => StatusChanged?.Invoke());
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            Drop();
        }
        catch (Exception ex) { Log.Error("Discord", ex); Drop(); }
        finally { _gate.Release(); }
    }

    /// <summary>The status that should be on the profile right now, or null for "nothing".</summary>
    object? Activity()
    {
        long Unix(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();

        var s = _app.Settings;
        // Order of precedence is a hub game, then the media library, then music or video; the
        // first that applies wins.
        if (!s.DiscordPresence) return null;                       // off → clear whatever's showing

        // Scheme, host and port of the server, which serves the badge images Discord loads by URL.
        var origin = s.ServerUri.GetLeftPart(UriPartial.Authority);
        if (s.DiscordGames && _app.Games.Current is { Hub: true } game)
        {
            var badge = Badges.Contains(game.System ?? "") ? game.System! : "hub";
            var where = game.Where switch { "native" => "on this PC", "stream" => "streamed from the server", _ => "in the Hub" };
            var emulator = EmulatorName(game.Emulator);
            var system = string.Join(" · ", new[] { game.SystemLabel, emulator }.Where(x => !string.IsNullOrEmpty(x)));
            // With the party option off the game shows without party or join secret, even while a
            // room exists.
            var joinable = s.DiscordParty ? _party : null;       // the party is only shown when that option is on
            // Entries whose value is null are removed before returning. A join secret is added
            // only with the join option on, a code fetched and room left: size 4 of max 4 gives no
            // secret.
            return new Dictionary<string, object?>
            {
                ["type"] = 0,                                                  // "Playing …" — videos, films and music are kinds 3 / 2
                ["details"] = s.DiscordTitles ? Cap(game.Name, 128) : "A game",
                ["state"] = Cap(joinable is not null ? (system.Length > 0 ? system + " · " : "") + "Play together"
                                                     : system.Length > 0 ? system : "AC-Server Hub", 128),
                ["timestamps"] = s.DiscordTimes ? new { start = Unix(game.StartedUtc) } : null,
                ["assets"] = new
                {
                    large_image = origin + "/discord/" + badge + ".png", large_text = Cap(game.SystemLabel is { Length: > 0 } sl
                        ? sl + (emulator is null ? "" : " on " + emulator) : "AC-Server Hub", 128),
                    small_image = origin + "/discord/hub.png", small_text = "AC-Server Hub - " + where
                },
                ["party"] = joinable is null ? null : new { id = joinable.Room, size = new[] { joinable.Size, joinable.Max } },
                ["secrets"] = s.DiscordJoin && joinable is { Code: { } code, Size: var sz } && sz < joinable.Max ? new { join = code } : null
            }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        // Media Library playback is reported as "Watching", with elapsed and remaining time drawn
        // from start and end.
        if (s.DiscordWatching && _app.Player.NowWatching is { } watching)
        {
            // Seconds into the media right now. For example, Time 100 reported 10 s ago while
            // playing gives 110, so start is 110 s before now.
            var at = watching.Time + (watching.Paused ? 0 : (DateTime.UtcNow - watching.At).TotalSeconds);
            var start = DateTime.UtcNow.AddSeconds(-at);        // Discord draws the bar forward from `start`
            // 50e6 ticks of 100 ns each is 5 s; subtracting the remainder floors start down to a
            // multiple of 5 s.
            start = new DateTime(start.Ticks - start.Ticks % (long)50e6, DateTimeKind.Utc);   // rounded to 5 s, so the activity stays the same between ticks and isn't resent
            // Paused media sends no timestamps. With no known duration, end is set one day after
            // start.
            return new Dictionary<string, object?>
            {
                ["type"] = 3,                                                  // "Watching …"
                ["details"] = s.DiscordTitles ? Cap(watching.Title, 128) : "A film or show",
                ["state"] = watching.Paused ? "Paused" : s.DiscordTitles && watching.Subtitle is { Length: > 0 } ws ? Cap(ws, 128) : "Media Library",
                ["timestamps"] = !watching.Paused && s.DiscordTimes
                    ? watching.Duration is { } dur ? new { start = Unix(start), end = Unix(start.AddSeconds(dur)) }
                                                   : new { start = Unix(start), end = Unix(start.AddDays(1)) }
                    : null,
                ["assets"] = new { large_image = origin + "/discord/hub.png", large_text = "Media Library" }
            }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        // Music is gated by the music option and every other kept kind (YouTube) by the YouTube
        // option.
        if (_nowPlaying is { } np && (np.Kind == "music" ? s.DiscordMusic : s.DiscordYouTube))
        {
            // PositionMs becomes seconds here; for example, 30000 ms reported 2 s ago while
            // playing gives 32 s.
            var at = np.PositionMs / 1000 + (np.Paused ? 0 : (DateTime.UtcNow - np.At).TotalSeconds);
            var start = DateTime.UtcNow.AddSeconds(-at);
            start = new DateTime(start.Ticks - start.Ticks % (long)50e6, DateTimeKind.Utc);  // see the note above
            // Unlike the film case, a track with no duration gets only a start, so Discord counts
            // elapsed time with no end.
            object? timestamps = !np.Paused && s.DiscordTimes
                ? np.DurationMs is { } dur ? new { start = Unix(start), end = Unix(start.AddMilliseconds(dur)) } : new { start = Unix(start) }
                : null;
            var isMusic = np.Kind == "music";
            return new Dictionary<string, object?>
            {
                ["type"] = isMusic ? 2 : 3,                                     // 2 = "Listening to …" for music, 3 = "Watching …" for a video
                ["details"] = s.DiscordTitles ? np.Title : isMusic ? "Music" : "A video",
                ["state"] = np.Paused ? "Paused" : s.DiscordTitles ? np.Subtitle ?? (isMusic ? "Music Player" : "YouTube Sync") : (isMusic ? "Music Player" : "YouTube Sync"),
                ["timestamps"] = timestamps,
                ["assets"] = new { large_image = origin + "/discord/hub.png", large_text = isMusic ? "Music Player" : "YouTube Sync" }
            }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        // null makes UpdateAsync send a clearing SET_ACTIVITY.
        return null;
    }

    // The line the options window shows for what's on the profile - "Playing AC-Server Hub - Super Mario World".
    static string? Describe(object activity) =>
        activity is Dictionary<string, object?> d
            ? $"{((d.GetValueOrDefault("type") is int t) ? t switch { 2 => "Listening to", 3 => "Watching", _ => "Playing" } : "Playing")} AC-Server Hub - {d.GetValueOrDefault("details")}"
            : null;

    /// <summary>
    /// Maps a core id to a display name; unknown ids pass through unchanged, and null or empty
    /// yields null so it drops out of the joined system line.
    /// </summary>
    static string? EmulatorName(string? core) => core switch
    {
        null or "" => null,
        "fceumm" => "FCEUmm",
        "snes9x" => "Snes9x",
        "mgba" => "mGBA",
        "gambatte" => "Gambatte",
        "genesis_plus_gx" => "Genesis Plus GX",
        "mupen64plus_next" => "Mupen64Plus-Next",
        "parallel_n64" => "ParaLLEl N64",
        "pcsx_rearmed" => "PCSX ReARMed",
        "ppsspp" => "PPSSPP",
        "dolphin" => "Dolphin",
        "eden" => "Eden",
        "lichii" => "Lichii",
        _ => core
    };

    // =================================================================
    //  join secrets — accepting a Discord invite to a Play together game
    // =================================================================

    /// <summary>People who asked to join (Discord's "Request to join") and haven't been answered yet.</summary>
    public IReadOnlyList<JoinRequest> JoinRequests =>
        _pendingJoins.Values.OrderBy(r => r.At).ToList();

    /// <summary>
    /// Runs on the read-loop task. The user id must be 1–32 ASCII digits because it becomes a
    /// dictionary key, a toast tag and part of the avatar URL.
    /// </summary>
    void OnJoinRequest(JsonElement data)
    {
        if (!data.TryGetProperty("user", out var u)) return;
        var id = Str(u, "id");
        if (id is null || id.Length is 0 or > 32 || !id.All(char.IsAsciiDigit)) return;
        // Prefers the display name, then the username, then a generic word, capped at 64
        // characters.
        var name = Cap(Str(u, "global_name") ?? Str(u, "username") ?? "Someone", 64);
        // Discord sends the avatar as a hash — it only goes into the CDN URL once it's vetted.
        var a = Str(u, "avatar");
        var avatar = a is { Length: > 0 and <= 64 } && a.All(c => char.IsAsciiLetterOrDigit(c) || c is '_')
            ? $"https://cdn.discordapp.com/avatars/{id}/{a}.png?size=64" : null;
        // Only the first request from someone raises a toast.
        var fresh = !_pendingJoins.ContainsKey(id);
        // Overwrites any earlier entry, refreshing At and so moving this person later in
        // JoinRequests' ordering.
        _pendingJoins[id] = new JoinRequest(id, name, avatar, DateTime.UtcNow);
        Log.Info("discord: a request to join Play together");
        // The toast and the request count are touched on the UI thread only.
        _app.RunOnUi(() =>
        {
            if (fresh) _app.Notifier.ShowInfo(name + " wants to join on Discord",
                "Accept to let them into your Play together game.", "discord-join:" + id, "Accept");
            PostRequests();
        });
    }

    /// <summary>Answers one person's request — Accept / Decline on the options window, or a button on their toast.</summary>
    public void AnswerJoin(string userId, bool accept)
    {
        // Removing first makes each request answered at most once; a second click or toast action
        // for the same person does nothing.
        if (!_pendingJoins.TryRemove(userId, out _)) return;
        // Fire-and-forget: SafeCommandAsync reconnects if needed and swallows pipe failures, so
        // the local answer stands even if Discord never gets it.
        _ = SafeCommandAsync(accept ? "SEND_ACTIVITY_JOIN_INVITE" : "CLOSE_ACTIVITY_REQUEST", new { user_id = userId });
        Log.Info(accept ? "discord: join request accepted" : "discord: join request declined");
        _app.RunOnUi(() =>
        {
            _app.Notifier.Remove("discord-join:" + userId);
            PostRequests();
        });
    }

    public void AcceptJoin(string userId) => AnswerJoin(userId, true);

    /// <summary>
    /// Keys are copied first because AnswerJoin removes entries while this loops; each person is
    /// sent a decline.
    /// </summary>
    void DropRequests()
    {
        foreach (var id in _pendingJoins.Keys.ToList()) AnswerJoin(id, false);
    }

    /// <summary>
    /// Both callers run this on the UI thread; it passes the waiting count to the native layer and
    /// refreshes the options window.
    /// </summary>
    void PostRequests()
    {
        _app.Native.JoinRequestsWaiting(_pendingJoins.Count);
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Discord hands us the join secret — a short-lived invite code. Redeem it server-side for the
    /// party's room, then let the user into the game.
    /// </summary>
    async void OnJoin(JsonElement data)
    {
        try
        {
            var code = Str(data, "secret");
            // Secrets that are empty, missing or longer than 128 characters are ignored.
            if (code is null or { Length: 0 or > 128 }) return;
            Log.Info("discord: joining a Play together game");

            var server = _app.Settings.ServerUri;
            var jar = await _app.Main.GetServerCookiesAsync();              // whose account gets the game
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "/api/games/party/join-code"))
            { Content = JsonContent.Create(new { code }) };
            Games.DolphinTool.Cookies(req, jar, server);

            using var res = await Http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            JsonElement j = default;
            // An empty or non-JSON body leaves j undefined, which Str treats as having no
            // properties.
            try { if (body.Length > 0) j = JsonSerializer.Deserialize<JsonElement>(body); } catch (JsonException) { }
            var room = res.IsSuccessStatusCode ? Str(j, "room") : null;

            // The message shown is the server's own error text if present, else a 403 message,
            // else a generic one.
            if (room is null or { Length: 0 or > 64 })
            {
                var why = Str(j, "error") is { Length: > 0 } e ? Cap(e, 200)
                    : res.StatusCode == HttpStatusCode.Forbidden ? "This account doesn't have the Games tab."
                    : "That game has ended, or the server couldn't be reached.";
                _app.RunOnUi(() => _app.Notifier.ShowInfo("Couldn't join", why, "info"));
                return;
            }
            // Joining the room happens on the UI thread, after the server has turned the secret
            // into a room id.
            _app.RunOnUi(() => _app.Main.JoinParty(room));
        }
        catch (Exception ex) { Log.Error("joining from Discord", ex); }
    }

    // =================================================================
    //  registration — Discord needs an app to open on click
    // =================================================================

    void Register()
    {
        // Skipped with a custom data directory or when the executable path is unknown. Otherwise
        // it writes a per-user URL-protocol key whose open command launches this executable.
        if (_app.Options.IsCustomDataDir || Environment.ProcessPath is not { } exe) return;
        try
        {
            // The protocol key Discord opens the app through.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\discord-" + ApplicationId);
            key.SetValue("", "URL:Run game " + ApplicationId + " protocol");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey(@"DefaultIcon"))
                icon.SetValue("", '"' + exe + "\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", '"' + exe + "\"");
        }
        catch (Exception ex) { Log.Error("registering with Discord", ex); }
    }

    // =================================================================
    //  the pipe
    // =================================================================

    async Task<bool> ConnectAsync()
    {
        // At most one pass over the pipes every 14 s. _nextTry is set before the attempt, so calls
        // made during it return false.
        if (_pipe is { IsConnected: true }) return true;
        if (DateTime.UtcNow < _nextTry) return false;
        _nextTry = DateTime.UtcNow.AddSeconds(14);
        // Tries discord-ipc-0 through discord-ipc-9, waiting 300 ms on each, and uses the first
        // that accepts.
        for (var i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(300); }
            catch (Exception ex) when (ex is TimeoutException or IOException) { pipe.Dispose(); continue; }  // nothing on this pipe - try the next

            // Stored before the handshake so that Drop, on a refusal or failure, disposes this
            // pipe.
            _pipe = pipe;
            try
            {
                await WriteAsync(pipe, 0, new { v = 1, client_id = ApplicationId });   // op 0: handshake
                var (op, body) = await ReadFrameAsync(pipe, TimeSpan.FromSeconds(5));
                // Discord answers an accepted handshake with op 1; any other op is a refusal.
                if (op != 1) { Log.Info("discord: refused - " + Trim(body)); Drop(); return false; }
                Log.Info("discord: connected");
                _app.RunOnUi(() => StatusChanged?.Invoke());          // the options window's line, if it's open while Discord starts
                // A new connection can't vouch for what the profile shows, so the next update
                // always sends.
                _sent = "";                                            // it doesn't know what's currently on the profile
                _ = Task.Run(() => ReadLoopAsync(pipe));               // answers op 3, and takes the SET_ACTIVITY replies
                // Subscriptions are fire-and-forget; their replies arrive through the read loop
                // started above.
                foreach (var evt in new[] { "ACTIVITY_JOIN", "ACTIVITY_JOIN_REQUEST" })
                    _ = SafeCommandAsync("SUBSCRIBE", null, evt);
                return true;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
            { Drop(); continue; }
        }
        return false;
    }

    /// <summary>
    /// Reads with no timeout for as long as the pipe stays open. When it ends it drops the
    /// connection only if this pipe is still current, so an old loop can't close a newer
    /// connection.
    /// </summary>
    async Task ReadLoopAsync(NamedPipeClientStream pipe)
    {
        try
        {
            while (pipe.IsConnected)
            {
                var (op, body) = await ReadFrameAsync(pipe, Timeout.InfiniteTimeSpan);
                // The pong echoes the ping's body back.
                if (op == 3) await WriteAsync(pipe, 4, JsonSerializer.Deserialize<JsonElement>(body)); // ping → pong
                else if (op == 1)
                {
                    var frame = JsonSerializer.Deserialize<JsonElement>(body);
                    // A reply whose nonce is awaited completes that command; other frames are
                    // handled only as DISPATCH events.
                    if (Str(frame, "nonce") is { } nonce && _waiting.TryRemove(nonce, out var tcs))
                        tcs.TrySetResult(frame);
                    else if (Str(frame, "cmd") == "DISPATCH" && frame.TryGetProperty("data", out var d))
                        switch (Str(frame, "evt"))
                        {
                            case "ACTIVITY_JOIN_REQUEST": OnJoinRequest(d); break;
                            case "ACTIVITY_JOIN": OnJoin(d); break;
                        }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or JsonException) { }
        if (_pipe == pipe) Drop();
    }

    /// <summary>
    /// Sends one command and waits up to 5 s for its reply, throwing TimeoutException otherwise.
    /// The nonce is registered before writing so a fast reply can't arrive unmatched.
    /// </summary>
    async Task<JsonElement> CommandAsync(string cmd, object? args, string? evt = null)
    {
        var pipe = _pipe ?? throw new IOException("not connected");
        var nonce = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[nonce] = tcs;
        try
        {
            // Event commands such as SUBSCRIBE also carry evt, and their args default to an empty
            // object.
            await WriteAsync(pipe, 1, evt is null
                ? new { cmd, args, nonce }
                : new { cmd, args = args ?? new { }, evt, nonce });
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { _waiting.TryRemove(nonce, out _); }
    }

    /// <summary>
    /// Like CommandAsync, but it connects first and logs error replies; pipe failures and timeouts
    /// are swallowed.
    /// </summary>
    async Task SafeCommandAsync(string cmd, object? args, string? evt = null)
    {
        try
        {
            if (!await ConnectAsync()) return;
            var reply = await CommandAsync(cmd, args, evt);
            if (Str(reply, "evt") == "ERROR") Log.Info($"discord: {cmd}{(evt is null ? "" : " " + evt)} - {Trim(reply.ToString())}");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>
    /// A frame is a 4-byte little-endian op, a 4-byte little-endian length, then the UTF-8 JSON
    /// body; a 20-byte body makes a 28-byte frame.
    /// </summary>
    async Task WriteAsync(NamedPipeClientStream pipe, int op, object body)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(body);
        var frame = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), json.Length);
        json.CopyTo(frame, 8);
        await _write.WaitAsync();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await pipe.WriteAsync(frame, cts.Token);
            await pipe.FlushAsync(cts.Token);
        }
        finally { _write.Release(); }
    }

    /// <summary>
    /// Reads one frame. Bodies above 1 MiB (1 &lt;&lt; 20) or with a negative length are rejected,
    /// and an op 2 close frame turns into an IOException.
    /// </summary>
    static async Task<(int Op, string Body)> ReadFrameAsync(NamedPipeClientStream pipe, TimeSpan timeout)
    {
        using var cts = timeout == Timeout.InfiniteTimeSpan ? new CancellationTokenSource() : new CancellationTokenSource(timeout);
        var head = new byte[8];
        await pipe.ReadExactlyAsync(head, cts.Token);
        var op = BinaryPrimitives.ReadInt32LittleEndian(head);
        var len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
        if (len is < 0 or > 1 << 20) throw new IOException("a frame too big");
        var body = new byte[len];
        await pipe.ReadExactlyAsync(body, cts.Token);
        if (op == 2) throw new IOException("Discord closed the connection: " + Trim(Encoding.UTF8.GetString(body)));
        return (op, Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// StatusChanged is raised only if a pipe existed. Every command still waiting fails with an
    /// IOException instead of hanging until its timeout.
    /// </summary>
    void Drop()
    {
        var wasShowing = _pipe is not null;
        try { _pipe?.Dispose(); } catch { }
        if (wasShowing) _app.RunOnUi(() => StatusChanged?.Invoke());
        _pipe = null;
        _sent = "";              // a new connection starts with nothing on the profile - don't suppress the next status
        foreach (var tcs in _waiting.Values) tcs.TrySetException(new IOException("Discord's connection closed"));
        _waiting.Clear();
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property, or a value that isn't a string.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null unless the property is a JSON number that fits a double.
    /// </summary>
    static double? Num(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;

    /// <summary>
    /// Truncates by UTF-16 code units; for example, a 150-character title at max 128 keeps its
    /// first 128.
    /// </summary>
    static string Cap(string s, int max) => s.Length <= max ? s : s[..max];

    static string Trim(string s) => s.Length <= 200 ? s : s[..200];

    /// <summary>
    /// Stops further timer ticks, then closes the pipe and fails any waiting commands.
    /// </summary>
    public void Dispose()
    {
        _timer.Dispose();
        Drop();
    }

    /// <summary>
    /// PositionMs is the position at time At; Activity adds the time since then unless Paused.
    /// </summary>
    sealed record NowPlaying(string Kind, string Title, string? Subtitle, double? DurationMs, double PositionMs, bool Paused, DateTime At);

    /// <summary>One person asking to play the game — Discord's own "Request to join" toast.</summary>
    public sealed record JoinRequest(string Id, string Name, string? Avatar, DateTime At);
    /// <summary>
    /// Code stays null until CodeAsync fetches one for the same room.
    /// </summary>
    sealed record Party(string Room, string? GameId, int Size, int Max, string? Code);
}
