using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace HubDesktop.Games;

/// <summary>The game files resting on this PC - the Games folder, with one folder per game
/// holding its file. Each download happens into a <c>.part</c> beside where it ends up, resumes
/// with a HTTP Range request when there is one, and is renamed into place when it lands.
/// <para>Unzipping a game puts the zip's files flat in the game's folder; the one opened is the
/// file the server named, the base install of a Switch zip, or else the biggest.</para></summary>
internal sealed class GameFiles
{
    /// <summary>
    /// Cookies are attached per request with DolphinTool.Cookies, so the handler's own cookie store
    /// is turned off.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false })
    {
        // An infinite client timeout leaves each phase to its own token: 5 s for route probes, 30
        // s for headers and 60 s per read.
        Timeout = Timeout.InfiniteTimeSpan,   // a download can take an hour; each read is bounded instead
    };

    private readonly HubApp _app;

    public GameFiles(HubApp app) => _app = app;

    public string Root => Path.Combine(_app.Options.DataDir, "Games");

    private string Dir(string id) => Path.Combine(Root, id);

    /// <summary>The game's file in this PC's Games folder - downloading it (the one the server
    /// uploaded) when it isn't there yet or has changed. A zip (a game with no single file, like
    /// a Switch install) comes back as where it was unpacked.</summary>
    public async Task<string> EnsureAsync(string id, string file, string rev, long? size,
        CookieContainer cookies, IProgress<(long Done, long Total)>? progress,
        CancellationToken ct, bool unpack = false, Action<string>? via = null)
    {
        var dir = Dir(id);
        Directory.CreateDirectory(dir);
        var current = Read(id);
        // The cached copy counts only when game.json, the named file and the rev all match, and
        // the size matches too when the server gave one; anything else means a fresh download.
        var done = current is not null && File.Exists(Path.Combine(dir, current.File)) &&
                   current.Rev == rev && (!size.HasValue || current.Size == size);
        if (done)
        {
            // Played now, so making room takes the games played longest ago first.
            Write(id, current! with { Played = DateTime.UtcNow });
            return current.Play ?? Path.Combine(dir, current.File);   // Play: where an unpacked game was opened
        }

        // what an older copy left behind goes - all but a .part of this file, which resumes
        foreach (var old in Directory.GetFiles(dir).Where(f =>
                     !string.Equals(Path.GetFileName(f), file + ".part", StringComparison.OrdinalIgnoreCase) &&
                     Path.GetFileName(f) != "game.json"))
            File.Delete(old);

        // A size of null counts as 0 needed, so only the budget and disk thresholds drive
        // deletion.
        MakeRoom(size ?? 0, keepId: id);
        var path = Path.Combine(dir, file);
        var part = path + ".part";
        var server = _app.Settings.ServerUri;
        var fileUrl = "/api/games/" + Uri.EscapeDataString(id) + "/file";
        var routes = await RoutesAsync(fileUrl, cookies, ct);
        for (var i = 0; i < routes.Count; i++)
        {
            var route = routes[i];
            try
            {
                await DownloadAsync(new Uri(route, fileUrl), part, cookies, server, progress, ct);
                via?.Invoke(RouteName(route, server));
                break;
            }
            // A route whose headers don't come within DownloadAsync's 30 s is cancelled; that too tries the next.
            catch (Exception ex) when (route != server && (ex is HttpRequestException or IOException
                                       || ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                Log.Info("games: " + route.Host + " failed (" + ex.Message + ") - trying the next way");
            }
        }
        // This runs only once a route has succeeded, since the server route is always last and its
        // failure would already have thrown out of the loop.
        File.Move(part, path, overwrite: true);
        Log.Info("games: got " + file + " (" + new FileInfo(path).Length / 1048576 + " MB)");

        var play = unpack && IsZip(path) ? Unpack(path, dir, file) : null;
        Write(id, new Kept(rev, file, new FileInfo(path).Length, DateTime.UtcNow, play));
        return play ?? path;
    }

    private static bool IsZip(string path)
    {
        using var s = File.OpenRead(path);
        Span<byte> head = stackalloc byte[4];
        // Checks the local-file-header signature "PK\x03\x04" rather than the extension. A file
        // shorter than 4 bytes is not a zip.
        return s.Read(head) == 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4;
    }

    /// <summary>Puts the zip's files in the game's folder and returns the one to open - the file
    /// the server named, else the base install of a Switch zip, else the biggest.</summary>
    private static string Unpack(string zipPath, string dir, string file)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
        var kept = new List<string>();
        foreach (var entry in zip.Entries)
        {
            // flat - a zip that names folders doesn't get to put files outside this game's folder
            var name = Path.GetFileName(entry.FullName);
            // Entries that would clash with the folder's own bookkeeping, game.json and .part
            // files, are skipped. Name-only entries are folders and have nothing to extract.
            if (name.Length == 0 || name == "game.json" || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                continue;
            entry.ExtractToFile(Path.Combine(dir, name), overwrite: true);
            kept.Add(name);
        }
        if (kept.Contains(file, StringComparer.OrdinalIgnoreCase)) return Path.Combine(dir, file);
        var baseTitle = kept.FirstOrDefault(n => SwitchFiles.TitleId(n) is { } t && SwitchFiles.KindOf(t) == "base");
        // Throws when the zip yielded no files, because First() has nothing to pick.
        return Path.Combine(dir, baseTitle ?? kept.OrderByDescending(n => new FileInfo(Path.Combine(dir, n)).Length).First());
    }

    /// <summary>Downloads a mod's zip into <paramref name="zip"/>, the way
    /// <see cref="FetchAsync"/> does.</summary>
    public Task DownloadModAsync(string gameId, string modId, string zip, CookieContainer cookies,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct, Action<string>? via = null) =>
        FetchAsync("/api/games/" + Uri.EscapeDataString(gameId) + "/mods/" + Uri.EscapeDataString(modId) + "/file",
            zip, cookies, progress, ct, via);

    /// <summary>Gets <paramref name="path"/> from the server into <paramref name="dest"/> - by a
    /// LAN or direct address when one answered, else by the server itself.
    /// <paramref name="via"/> is told which way the file came.</summary>
    public async Task FetchAsync(string path, string dest, CookieContainer cookies,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct, Action<string>? via = null)
    {
        var server = _app.Settings.ServerUri;
        var part = dest + ".part";
        var routes = await RoutesAsync(path, cookies, ct);
        for (var i = 0; i < routes.Count; i++)
        {
            var route = routes[i];
            try
            {
                await DownloadAsync(new Uri(route, path), part, cookies, server, progress, ct);
                File.Move(part, dest, overwrite: true);
                via?.Invoke(RouteName(route, server));
                return;
            }
            // A route whose headers don't come within DownloadAsync's 30 s is cancelled; that too tries the next.
            catch (Exception ex) when (route != server && (ex is HttpRequestException or IOException
                                       || ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                Log.Info("games: " + route.Host + " failed (" + ex.Message + ") - trying the next way");
            }
        }
    }

    private static string RouteName(Uri route, Uri server) =>
        route == server ? "Cloudflare"
        : route.Host.StartsWith("lan.", StringComparison.OrdinalIgnoreCase) ? "LAN"
        : "Direct";

    private async Task<List<Uri>> RoutesAsync(string path, CookieContainer cookies, CancellationToken ct)
    {
        var server = _app.Settings.ServerUri;
        var routes = new List<Uri>();
        // The server names its LAN and direct addresses; each is used only when it answers for
        // this very file.
        foreach (var ask in new[] { "/api/media/lan", "/api/media/direct" })
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(server, ask));
                DolphinTool.Cookies(req, cookies, server);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                using var res = await Http.SendAsync(req, timeout.Token);
                if (!res.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(timeout.Token));
                // A named address is used only when it is absolute, https and one of the server's
                // own links. Otherwise it is skipped and the next way is tried.
                if (!doc.RootElement.TryGetProperty("base", out var baseUrl) || baseUrl.GetString() is not { } text ||
                    !Uri.TryCreate(text, UriKind.Absolute, out var route) || route.Scheme != Uri.UriSchemeHttps ||
                    !_app.Settings.IsServerLink(route))
                    continue;

                using var first = new HttpRequestMessage(HttpMethod.Get, new Uri(route, path));
                DolphinTool.Cookies(first, cookies, server);
                // Asking for byte 0 alone checks that this route can serve the file without
                // pulling it down. ResponseHeadersRead keeps the body from being read.
                first.Headers.Range = new RangeHeaderValue(0, 0);
                using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probe.CancelAfter(TimeSpan.FromSeconds(5));
                using var answer = await Http.SendAsync(first, HttpCompletionOption.ResponseHeadersRead, probe.Token);
                if (answer.IsSuccessStatusCode)
                    routes.Add(route);
                else
                    Log.Info("games: " + route.Host + " didn't answer for the game (HTTP " + (int)answer.StatusCode + ")");
            }
            catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException or JsonException) &&
                                       !ct.IsCancellationRequested)
            {
                Log.Info("games: not by " + ask[(ask.LastIndexOf('/') + 1)..] + " (" + ex.Message + ")");
            }
        }
        // The server URI goes last on purpose, because the catch filters let its failure
        // propagate, so the caller sees that error instead of an empty loop ending.
        routes.Add(server);   // Cloudflare, the fallback
        Log.Info("games: downloading by " + string.Join(" -> ", routes.Select(r => r.Host)));
        return routes;
    }

    /// <summary>Streams <paramref name="url"/> to <paramref name="part"/> from byte 0, or from
    /// where a previous try left off - a 206 answer is appended to what's there, a 200 (the
    /// file changed since, or the server doesn't do ranges) starts it over.</summary>
    private static async Task DownloadAsync(Uri url, string part, CookieContainer cookies, Uri server,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        DolphinTool.Cookies(req, cookies, server);
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connect.CancelAfter(TimeSpan.FromSeconds(30));
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, connect.Token);
        // A 416 means the .part is at least as long as the server's file. Deleting it lets the
        // next try start clean, and throwing IOException lets a LAN or direct route fall through
        // to the next one.
        if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(part);   // .part is longer than the file now - start it over next time
            throw new IOException("the server's copy changed");
        }
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException(
                "The server didn't let this PC have the game - sign in again.");
        if (res.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("The server doesn't have this game any more.");
        res.EnsureSuccessStatusCode();
        // A 200 answer to a Range request sends the whole body, so the resume offset is dropped
        // and the .part is rewritten from byte 0 rather than appended to.
        if (res.StatusCode != HttpStatusCode.PartialContent) have = 0;
        // The Content-Length of a 206 covers only the remainder. For example, with 300 MB already
        // held and 700 MB sent, total comes to 1000 MB.
        var total = (res.Content.Headers.ContentLength ?? 0) + have;

        using var input = await res.Content.ReadAsStreamAsync(ct);
        using var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 1 << 20);
        var buffer = new byte[1 << 20];   // 1 MB of disk-sized bites
        var done = have;
        var last = DateTime.MinValue;
        // A read that sits for a minute is a stalled connection, not a slow one.
        while (true)
        {
            // A new 60-second token per read bounds each wait on its own, so a slow but steady
            // download never trips it.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(TimeSpan.FromSeconds(60));
            int read;
            try { read = await input.ReadAsync(buffer, stall.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new IOException("no data for a minute"); }
            if (read == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // Progress is reported at most every 250 ms so the UI isn't flooded. The report after
            // the loop always gives the final count.
            if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(250))
            {
                last = DateTime.UtcNow;
                progress?.Report((done, total));
            }
        }
        progress?.Report((done, total));
        // When no Content-Length came, total is 0 and a short body can't be detected here.
        if (total > 0 && done != total)
            throw new IOException("the download ended early");
    }

    /// <summary>Removes previously downloaded games until <paramref name="need"/> and what's
    /// kept all fit in the configured budget and the disk isn't nearly out - oldest played
    /// first, never the game this download is for. Only running out of disk makes the
    /// download fail; anything else that goes wrong here is logged.</summary>
    private void MakeRoom(long need, string keepId)
    {
        try
        {
            // The budget is at least 1 GB. A setting of 5 gives 5 << 30 = 5,368,709,120 bytes.
            var budget = ((long)Math.Max(1, _app.Settings.KeepGamesGb)) << 30;
            var kept = Directory.Exists(Root)
                ? Directory.GetDirectories(Root)
                    .Select(d => (Id: Path.GetFileName(d), Info: Read(Path.GetFileName(d)), Size: DirSize(d)))
                    .Where(k => k.Id != keepId).ToList()
                : new List<(string Id, Kept? Info, long Size)>();
            var used = kept.Sum(k => k.Size);
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root))!).AvailableFreeSpace;
            // Games with no readable game.json sort as never played, so they go first.
            foreach (var k in kept.OrderBy(k => k.Info?.Played ?? DateTime.MinValue))
            {
                // Deleting stops once the kept games plus the new one fit the budget and more than
                // 2 GB of disk stays free.
                if (used + need <= budget && free - need > 2L << 30) break;
                try
                {
                    Directory.Delete(Dir(k.Id), recursive: true);
                    used -= k.Size;
                    free += k.Size;
                    Log.Info("games: removed " + (k.Info?.File ?? k.Id) + " from this PC (room for another)");
                }
                catch (Exception ex) { Log.Info("games: couldn't remove " + k.Id + ": " + ex.Message); }
            }
            // The download fails only below 1 GB of headroom, which is looser than the 2 GB target
            // above. Budget overruns alone never fail it.
            if (free - need < 1L << 30)
                throw new IOException("There isn't room for this game on this PC.");
        }
        catch (IOException) { throw; }
        catch (Exception ex) { Log.Error("making room for a game", ex); }
    }

    private static long DirSize(string dir)
    {
        try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch { return 0; }
    }

    private Kept? Read(string id)
    {
        try { return JsonSerializer.Deserialize<Kept>(File.ReadAllText(Path.Combine(Dir(id), "game.json"))); }
        catch { return null; }
    }

    private void Write(string id, Kept kept)
    {
        try { File.WriteAllText(Path.Combine(Dir(id), "game.json"), JsonSerializer.Serialize(kept)); }
        catch { /* a missing game.json costs a re-download, not correctness */ }
    }

    /// <summary><paramref name="Play"/> is where the game is opened - the zip unpacked, or null
    /// when the game is the one file it came as.</summary>
    private sealed record Kept(string Rev, string File, long Size, DateTime Played, string? Play = null);
}
