using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HubDesktop.Games;

namespace HubDesktop.Remote;

/// <summary>
/// Moving files between this PC and the machine you're connected to, with a
/// single progress list that lasts for as long as the transfer does.
/// </summary>
internal sealed class RemoteTransfers : IDisposable
{
    public sealed class Transfer
    {
        public required string Id;
        public required string Name;
        /// <summary>Going from here to the other machine, not the other way.</summary>
        public required bool Sending;
        /// <summary>Where a send reads from.</summary>
        public string? Path;
        /// <summary>Which connection a send goes to.</summary>
        public string? HostId;
        /// <summary>Where a receive pulls from - a Hub address, which is how a retry finds it again.</summary>
        public string? Url;
        /// <summary>Named in what the other machine reported, which is what the list shows - Url carries both ends of the move, and so can't be the name.</summary>
        public string? From;
        /// <summary>What the giving machine reported.</summary>
        public string? Sha256;
        public bool FromHost;
        public long Size;
        public long Done;
        public double Speed;
        public string? Error;
        public DateTime Ended;
        public string State = "waiting";
        public CancellationTokenSource Stop = new();
        public readonly Queue<(DateTime, long)> Marks = new();
        /// <summary>Which address the move is on - named in the row, so a fast one tells you it got there and a slow one explains itself.</summary>
        public string Route = "";
    }

    private readonly HubApp _app;
    /// <summary>
    /// With UseCookies off, cookies go on each request as a header, so one shared client can carry
    /// different cookies per call.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false })
    {
        // Transfers can take far longer than any fixed timeout, so they are bounded only by
        // cancellation tokens.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };
    private readonly List<Transfer> _all = new();
    private readonly SemaphoreSlim _up = new(1, 1);
    private readonly SemaphoreSlim _down = new(1, 1);
    private DateTime _told;

    public RemoteTransfers(HubApp app) => _app = app;

    /// <summary>The list has changed; called on the UI thread.</summary>
    public event Action? Changed;

    public List<Transfer> Snapshot() { lock (_all) return _all.ToList(); }

    private void Tell(bool now = false)
    {
        // Progress updates are throttled to one UI refresh per 400 ms; state changes pass now =
        // true so they always show.
        if (!now && DateTime.UtcNow - _told < TimeSpan.FromMilliseconds(400)) return;
        _told = DateTime.UtcNow;
        _app.RunOnUi(() => Changed?.Invoke());
    }

    private void Progress(Transfer t, long done)
    {
        t.Done = done;
        var at = DateTime.UtcNow;
        t.Marks.Enqueue((at, done));
        while (t.Marks.Count > 2 && (at - t.Marks.Peek().Item1) > TimeSpan.FromSeconds(5)) t.Marks.Dequeue();
        var (mark, was) = t.Marks.Peek();
        var secs = (at - mark).TotalSeconds;
        // Speed is only recomputed once the window spans a second and bytes have grown; otherwise
        // the last figure stands, so a stall or a fresh start doesn't show a spike or drop to
        // zero.
        t.Speed = secs >= 1 && done > was ? (done - was) / secs : t.Speed;
        Tell();
    }

    private void End(Transfer t, string state, string? error = null)
    {
        t.State = state;
        t.Error = error;
        t.Speed = 0;
        t.Ended = DateTime.UtcNow;
        Tell(true);
    }

    /// <summary>X on a row: takes a finished move off the list, or stops one still going.</summary>
    public void Cancel(string id)
    {
        Transfer? t;
        lock (_all) t = _all.FirstOrDefault(x => x.Id == id);
        if (t is null) return;
        // Finished rows are removed from the list. A live one is only signalled, and its own task
        // ends it as "cancelled".
        if (t.State is "done" or "failed" or "cancelled")
        {
            lock (_all) _all.Remove(t);
            Tell(true);
            return;
        }
        t.Stop.Cancel();
    }

    private async Task<CookieContainer> CookiesAsync() => await _app.Main.GetServerCookiesAsync();

    /// <summary>the server is not the machine at the other end, so its address signs nothing here</summary>
    private HttpRequestMessage Request(HttpMethod method, Uri root, string path, CookieContainer cookies)
    {
        var req = new HttpRequestMessage(method, new Uri(root, path));
        DolphinTool.Cookies(req, cookies, _app.Settings.ServerUri);
        return req;
    }

    /// <summary>Which connection a move took - read off the address, which is the whole of what it was.</summary>
    private string RouteName(Uri route)
    {
        // Only an exact match with the server address counts as the front door; other hosts are
        // told apart by a "lan." prefix.
        if (route == _app.Settings.ServerUri) return "Cloudflare";
        return route.Host.StartsWith("lan.", StringComparison.OrdinalIgnoreCase) ? "LAN" : "Direct";
    }

    /// <summary>
    /// The addresses a move can use, in the order to trust them - what this Hub
    /// offers (its LAN door, then the direct one), then the front door, which a
    /// file always gets through.
    /// </summary>
    private async Task<List<Uri>> RoutesAsync(CookieContainer cookies, CancellationToken ct)
    {
        var server = _app.Settings.ServerUri;
        var routes = new List<Uri>();
        foreach (var path in new[] { "/api/media/lan", "/api/media/direct" })
        {
            try
            {
                using var req = Request(HttpMethod.Get, server, path, cookies);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each probe gets six seconds, so a dead door doesn't hold up the move.
                limit.CancelAfter(TimeSpan.FromSeconds(6));
                using var res = await Http.SendAsync(req, limit.Token);
                if (!res.IsSuccessStatusCode) continue;
                using var d = JsonDocument.Parse(await res.Content.ReadAsStringAsync(limit.Token));
                if (d.RootElement.TryGetProperty("base", out var b)
                    && b.ValueKind == JsonValueKind.String
                    && Uri.TryCreate(b.GetString(), UriKind.Absolute, out var u)
                    && u.Scheme == Uri.UriSchemeHttps && _app.Settings.IsServerLink(u) && u != server)
                    routes.Add(u);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                || ex is OperationCanceledException) { if (ct.IsCancellationRequested) throw; }
        }
        // The front door is always the last route, so the list is never empty.
        routes.Add(server);
        return routes;
    }

    /// <summary>What a refused request said, errors arriving as either shape with the words we want in it.</summary>
    private static async Task<string> ErrorOf(HttpResponseMessage res)
    {
        // 507 gets its own message before the body is read.
        if (res.StatusCode == HttpStatusCode.InsufficientStorage) return "The Hub's server is short of space for that file.";
        try
        {
            using var d = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Errors come either as an object with "error" or as a bare JSON string; empty text
            // falls through to the status code.
            if (d.RootElement.ValueKind == JsonValueKind.Object
                && d.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } s) return s;
            if (d.RootElement.ValueKind == JsonValueKind.String && d.RootElement.GetString() is { Length: > 0 } raw) return raw;
        }
        catch (JsonException) { }
        return (int)res.StatusCode is 401 or 403
            ? "Only Hub admins can do that."
            : $"The Hub said {(int)res.StatusCode}.";
    }

    /// <summary>Pushing some files (or a folder's worth) to the machine being viewed, one transfer each.</summary>
    public void Send(string hostId, IEnumerable<string> paths, bool fromHost)
    {
        foreach (var path in paths)
        {
            FileInfo fi;
            try { fi = new FileInfo(path); if (!fi.Exists) continue; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { continue; }
            // The same file won't be sent twice while it's still going: a row already in flight stands for it.
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{hostId}|{fromHost}|{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}")))[..32].ToLowerInvariant();
            Transfer t;
            lock (_all)
            {
                var existing = _all.FirstOrDefault(x => x.Id == id);
                if (existing is not null)
                {
                    // A row still in flight stands for this file, so nothing is queued; a
                    // finished, failed or cancelled row is replaced by a fresh one.
                    if (existing.State is "waiting" or "sending" or "checking") continue;
                    _all.Remove(existing);
                }
                t = new Transfer { Id = id, Name = fi.Name, Sending = true, Path = fi.FullName, HostId = hostId, FromHost = fromHost, Size = fi.Length };
                _all.Add(t);
            }
            _ = Task.Run(() => SendOneAsync(t));
        }
        Tell(true);
    }

    private async Task SendOneAsync(Transfer t)
    {
        // _up lets only one send run at a time; other sends wait here in the "waiting" state.
        if (!await _up.WaitAsync(Timeout.Infinite)) return;
        var ct = t.Stop.Token;
        t.State = "sending";
        Progress(t, 0);
        try
        {
            var cookies = await CookiesAsync();
            // A move is offered the addresses to trust (LAN door, else the direct
            // door, then the front door, which always works), and falls back
            // between them when one of them won't carry it.
            var routes = await RoutesAsync(cookies, ct);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            foreach (var server in routes)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    t.Route = RouteName(server);
                    // The route cookie names the chosen door's authority. The stored cookies are
                    // only updated when the call reports a change.
                    if (DolphinTool.Cookie(ref cookies, _app.Settings.ServerUri, SharedServer.RouteCookie,
                        Uri.EscapeDataString(server.GetLeftPart(UriPartial.Authority))))
                        _app.Main.SetServerCookies(cookies);
                    while (true)
                    {
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        using var req = Request(HttpMethod.Post, server, $"/api/remote/send?host={Uri.EscapeDataString(t.HostId!)}", cookies);
                        // The window's cancel interrupts the file being read, not only the space between them - so a big copy stops before its next megabyte, and one already in flight hasn't to finish first.
                        var content = new ProgressContent(File.OpenRead(t.Path!), p => Progress(t, done + p), CancellationTokenSource.CreateLinkedTokenSource(ct));
                        var ctr = content.Cancel.Token;
                        req.Content = content;
                        req.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                            { FileNameStar = t.Name, FileName = "file" };
                        req.Headers.TryAddWithoutValidation("X-Remote-From-Host", t.FromHost ? "1" : "0");
                        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ctr);
                        // Only "still doing it" is waited through: 423 is the Hub's own limiter, and asking it does not make this PC's copy finish sooner.
                        if (res.StatusCode == (HttpStatusCode)423)
                        {
                            // Waits before asking the same route again, and wakes early if the
                            // move is cancelled.
                            await Task.WhenAny(Task.Delay(ctr == ct ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(20)), Task.Delay(Timeout.Infinite, ctr));
                            continue;
                        }
                        if (!res.IsSuccessStatusCode)
                        {
                            // This door wouldn't carry it - another might.
                            if ((int)res.StatusCode is 404 or 408 or 423 or 502 or 503 or 504)
                                throw new HttpRequestException($"The Hub said {(int)res.StatusCode}.");
                            End(t, "failed", await ErrorOf(res));
                            return;
                        }
                        await res.Content.ReadAsStringAsync(ctr);
                        break;
                    }
                    End(t, "done");
                    return;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
                catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or InvalidOperationException or ObjectDisposedException)
                {
                    // A user cancel is rethrown so the outer handler marks the move "cancelled"
                    // rather than trying another route.
                    if (ct.IsCancellationRequested) throw;
                    _app.Log("Remote send over " + t.Route + ": " + ex.Message);
                    continue;
                }
            }
            End(t, ct.IsCancellationRequested ? "cancelled" : "failed", "Lost the Hub's server on every route.");
        }
        catch (OperationCanceledException) { End(t, "cancelled"); }
        catch (Exception ex) { _app.Log("Remote send: " + ex); End(t, "failed", ex is IOException or ObjectDisposedException ? "Couldn't read that file any more." : ex.Message); }
        finally { _up.Release(); }
    }

    /// <summary>The Hub reporting something being sent this way; ignored if we already have it going.</summary>
    public void Receive(string url, string name, long size, string from, string? sha256 = null)
    {
        Transfer t;
        if (!url.StartsWith("/api/remote/files/", StringComparison.Ordinal)) return;
        var plain = Path.GetFileName(name ?? "");
        // Only the last path segment of the name is kept, and invalid file-name characters become
        // '_'; an empty result becomes "file".
        var clean = string.Concat((plain is { Length: > 0 } ? plain : "file").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // The giving row and this one are the same transfer, named apart at each
        // end so the two lists read plainly - the id is what stitches them.
        var id = "d" + url[(url.LastIndexOf('/') + 1)..];
        lock (_all)
        {
            // A receive already waiting, going or done is not restarted. A failed or cancelled one
            // is replaced below.
            if (_all.Any(x => x.Id == id && x.State is "waiting" or "receiving" or "done")) return;
            _all.RemoveAll(x => x.Id == id);
            // A negative size is clamped to 0, which turns off the short-file check. The hash is
            // kept only when it is 64 characters long, the length of a hex SHA-256.
            t = new Transfer { Id = id, Name = clean, Sending = false, Url = url, Size = Math.Max(0, size), From = from, Sha256 = sha256 is { Length: 64 } h ? h : null };
            _all.Add(t);
        }
        Tell(true);
        _ = Task.Run(() => ReceiveOneAsync(t));
    }

    private async Task ReceiveOneAsync(Transfer t)
    {
        _app.RunOnUi(() => _app.Notifier.ShowInfo("Receiving " + t.Name, $"{Gb(t.Size)} from {t.From ?? "the Hub"} - its progress is in Remote PCs."));
        // _down lets only one receive run at a time. The notice above shows even while this one
        // waits.
        if (!await _down.WaitAsync(Timeout.Infinite)) return;
        var ct = t.Stop.Token;
        t.State = "receiving";
        Progress(t, 0);
        string? dest = null;
        try
        {
            var cookies = await CookiesAsync();
            // The folder the window's "open folder" shows and the notice names (RemoteHostAgent.FilesFolder).
            Directory.CreateDirectory(RemoteHostAgent.FilesFolder(_app));
            dest = Path.Combine(RemoteHostAgent.FilesFolder(_app), t.Name);
            // Never overwrites an existing file. "a.txt" becomes "a (1).txt", then "a (2).txt". A
            // name starting with its only dot, like ".cfg", gets the number after it.
            for (int n = 1; File.Exists(dest); n++)
            {
                var dot = t.Name.LastIndexOf('.');
                var stem = dot > 0 ? t.Name[..dot] : t.Name;
                var ext = dot > 0 ? t.Name[dot..] : "";
                dest = Path.Combine(RemoteHostAgent.FilesFolder(_app), $"{stem} ({n}){ext}");
            }
            var routes = await RoutesAsync(cookies, ct);
            long done = 0;
            foreach (var server in routes)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    t.Route = RouteName(server);
                    if (DolphinTool.Cookie(ref cookies, _app.Settings.ServerUri, SharedServer.RouteCookie,
                        Uri.EscapeDataString(server.GetLeftPart(UriPartial.Authority))))
                        _app.Main.SetServerCookies(cookies);
                    // Each route downloads the whole file again from the start, so progress and
                    // the speed window are reset first.
                    done = 0;
                    t.Done = 0;
                    t.Speed = 0;
                    t.Marks.Clear();
                    Progress(t, 0);
                    using var req = Request(HttpMethod.Get, server, t.Url!, cookies);
                    using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if ((int)res.StatusCode is 404 or 408 or 423 or 502 or 503 or 504)
                    {
                        continue;
                    }
                    if (!res.IsSuccessStatusCode)
                    {
                        End(t, "failed", await ErrorOf(res));
                        return;
                    }
                    // The Hub was left reading this; a cancel that doesn't close our
                    // stream is a server copy that quietly finishes for nobody.
                    using (var stream = await res.Content.ReadAsStreamAsync(ct))
                    using (var fs = File.OpenWrite(dest))
                    {
                        var buf = new byte[1 << 20];
                        while (true)
                        {
                            var k = await stream.ReadAsync(buf, ct);
                            if (k == 0) break;
                            await fs.WriteAsync(buf.AsMemory(0, k), ct);
                            done += k;
                            Progress(t, done);
                        }
                    }
                    // A move that drops partway is tried again over the next route.
                    if (t.Size > 0 && done < t.Size)
                        throw new HttpRequestException("The move dropped before it finished.");
                    t.Path = dest;
                    End(t, "done");
                    _app.RunOnUi(() => _app.Notifier.ShowInfo("File from " + (t.From ?? "the Hub"), Path.GetFileName(dest) + " is in Downloads › Hub Remote."));
                    return;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { done = 0; continue; }
                catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or InvalidOperationException or ObjectDisposedException)
                {
                    if (ct.IsCancellationRequested) throw;
                    _app.Log("Remote receive over " + t.Route + ": " + ex.Message);
                    continue;
                }
            }
            End(t, ct.IsCancellationRequested ? "cancelled" : "failed", "Lost the Hub's server on every route.");
        }
        catch (OperationCanceledException) { End(t, "cancelled"); }
        catch (Exception ex) { _app.Log("Remote receive: " + ex); End(t, "failed", ex is IOException ? "Couldn't save that file here." : ex.Message); }
        finally
        {
            _down.Release();
            // What came of a move that didn't finish goes, so no cut-short file sits under its name
            // and a retry doesn't land beside it as a numbered copy.
            if (t.State != "done" && dest is not null) try { File.Delete(dest); } catch { }
        }
        // A move that failed says why, not only in the list.
        if (t.Error is { } message)
            _app.RunOnUi(() => _app.Notifier.ShowInfo(t.Name + " didn't arrive", message));
    }

    /// <summary>Asking again for a move that failed - sends walk the paths again, a receive goes back to the file the Hub was already holding.</summary>
    public void Retry(string id)
    {
        Transfer? t;
        // Only failed moves can be retried.
        lock (_all) t = _all.FirstOrDefault(x => x.Id == id && x.State == "failed");
        if (t is null) return;
        if (t.Sending)
        {
            if (t.Path is null || t.HostId is null) return;
            lock (_all) _all.Remove(t);
            // Send recomputes the id from the file as it is now, so an edited file comes back
            // under a new id.
            Send(t.HostId, [t.Path], t.FromHost);
        }
        else
        {
            lock (_all) _all.Remove(t);
            if (t.Url is null) return;
            // Returns to the same Hub address, so the file the Hub already holds is fetched again.
            Receive(t.Url, t.Name, t.Size, t.From!, t.Sha256);
        }
    }

    private static string Gb(long bytes) =>
        bytes < 1024L * 1024 * 1024 ? $"{Math.Max(1, bytes >> 20)} MB" : $"{bytes / 1073741824.0:0.#} GB";

    public void Dispose()
    {
        // Signals every move to stop. A token source that is already disposed is skipped.
        foreach (var t in Snapshot()) try { t.Stop.Cancel(); } catch (ObjectDisposedException) { }
    }
}
