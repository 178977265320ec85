// The hub server stand-in's Remote PCs, for admins only: the PCs that share themselves (remote-hosts.json, a PC
// known by its id and the SHA-256 of its key), their live lines (the WebSockets /ws/remote/host of a sharing PC and
// /ws/remote/viewer?host=<id> of an app listening to one), wake (a magic packet, logged in remote-wakes.json) and
// forget, the files sent between them (remote-files/ and remote-files.json), and the remote desktops on offer
// (remote-desktop-targets.json). remote.json holds this Hub's limits: "spaceBytes" (room for the files it holds),
// "uploads" (sends taken at once, 2 unless set) and "bytesPerSecond" (how fast its files go out, as a slow link;
// at once unless set). /api/media/lan and /direct are not here: this Hub has no such doors, so they answer 404.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    /// <summary>One live WebSocket: a sharing PC's or a viewer's. Sends go one at a time, as a WebSocket needs.</summary>
    private sealed class RemoteLine(WebSocket socket)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;

        public void Send(JsonNode message) => Locked(() =>
            Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToJsonString())), WebSocketMessageType.Text, true, CancellationToken.None));

        /// <summary>Hangs up with a reason the app reads ("admins", "key").</summary>
        public void Close(string reason) => Locked(() => Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None));

        private void Locked(Func<Task> send)
        {
            _send.Wait();
            try { send().Wait(10000); }
            catch (Exception ex) when (ex is AggregateException or WebSocketException or ObjectDisposedException) { }
            finally { _send.Release(); }
        }

        /// <summary>The next text message, or null once the line is closed or broken.</summary>
        public string? Read()
        {
            var buffer = new byte[64 * 1024];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    text.Write(buffer, 0, r.Count);
                    if (r.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
                }
            }
            catch (Exception ex) when (ex is AggregateException or WebSocketException or ObjectDisposedException) { return null; }
        }
    }

    /// <summary>The sharing PCs' lines by host id, and the viewers by the host they listen to. Guarded by _remoteHosts.</summary>
    private readonly Dictionary<string, RemoteLine> _remoteHosts = [];
    private readonly List<(string Host, RemoteLine Line)> _remoteViewers = [];
    private int _remoteUploads;

    /// <summary>The signed-in admin, or null with the refusal answered: 401 signed out, a bare 403 otherwise (the app
    /// says it in its own words).</summary>
    private JsonObject? RemoteAdmin(Call call)
    {
        var user = call.User;
        if (user is null) call.Status(401, "not signed in");
        else if ((bool?)user["admin"] != true) call.Bytes([], "application/json", 403);
        else return user;
        return null;
    }

    private JsonObject? RemoteHostRecord(string id) =>
        Read<JsonArray>("remote-hosts.json").OfType<JsonObject>().FirstOrDefault(h => (string?)h["id"] == id);

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

    /// <summary>Mono's HttpListener can't accept a WebSocket (AcceptWebSocketAsync isn't implemented there), so the
    /// upgrade is answered on the connection's own stream and Mono's WebSocket.CreateFromStream (public in Mono, missing
    /// from the net48 reference assemblies) does the framing. The caller holds its thread until the line ends.</summary>
    private static RemoteLine? Upgrade(Call call)
    {
        if (call.Context.Request.Headers["Sec-WebSocket-Key"] is not { } key) { call.Status(400, "not a WebSocket request"); return null; }
        // Each line holds a pool thread for its whole life; without more threads a few lines starve the rest.
        ThreadPool.SetMinThreads(64, 64);
        const BindingFlags Inside = BindingFlags.Instance | BindingFlags.NonPublic;
        var connection = typeof(HttpListenerContext).GetProperty("Connection", Inside)!.GetValue(call.Context)!;
        var stream = (Stream)connection.GetType().GetField("stream", Inside)!.GetValue(connection)!;
        using var sha1 = SHA1.Create();
        var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        stream.Write(head, 0, head.Length);
        return new RemoteLine((WebSocket)typeof(WebSocket).GetMethod("CreateFromStream", [typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan)])!
            .Invoke(null, [stream, true, null, TimeSpan.FromSeconds(30)])!);
    }

    /// <summary>Tells a sharing PC how many apps listen to it.</summary>
    private void TellHost(string hostId)
    {
        RemoteLine? host;
        int count;
        lock (_remoteHosts)
        {
            _remoteHosts.TryGetValue(hostId, out host);
            count = _remoteViewers.Count(v => v.Host == hostId);
        }
        host?.Send(new JsonObject { ["type"] = "viewers", ["count"] = count });
    }

    [Route("GET", "/ws/remote/host")]
    private void RemoteHostLine(Call call)
    {
        if (call.User is not { } user) { call.Status(401, "not signed in"); return; }
        if (Upgrade(call) is not { } line) return;
        using var _ = line.Socket;
        if ((bool?)user["admin"] != true) { line.Close("Only Hub admins can share a PC."); return; }
        string? id = null;
        try
        {
            while (line.Read() is { } text)
            {
                if (JsonNode.Parse(text) is not JsonObject m) continue;
                if ((string?)m["type"] == "status" && id != null) TellHost(id);
                if ((string?)m["type"] != "hello" || id != null) continue;
                if ((string?)m["id"] is not { Length: > 0 } hello || (string?)m["key"] is not { Length: > 0 } key)
                {
                    line.Close("A hello needs the PC's id and key.");
                    return;
                }
                using var sha = SHA256.Create();
                var keyHash = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(key)));
                var refused = false;
                Update<JsonArray>("remote-hosts.json", hosts =>
                {
                    var host = hosts.OfType<JsonObject>().FirstOrDefault(h => (string?)h["id"] == hello);
                    // Trust on first use: a PC the Hub knows must bring the same key again.
                    if (host != null && (string?)host["keySha256"] != keyHash) { refused = true; return hosts; }
                    if (host == null) hosts.Add(host = new JsonObject { ["id"] = hello, ["keySha256"] = keyHash });
                    host["name"] = (string?)m["name"];
                    host["ip"] = (string?)m["ip"];
                    host["mac"] = (string?)m["mac"];
                    host["owner"] = (string?)user["username"];
                    host["seen"] = DateTime.UtcNow.ToString("o");
                    return hosts;
                });
                if (refused) { line.Close("The Hub knows this PC by another key."); return; }
                id = hello;
                RemoteLine? earlier;
                lock (_remoteHosts) { _remoteHosts.TryGetValue(id, out earlier); _remoteHosts[id] = line; }
                earlier?.Close("This PC connected again.");
                TellHost(id);
            }
        }
        finally
        {
            if (id != null)
                lock (_remoteHosts)
                    if (_remoteHosts.TryGetValue(id, out var now) && now == line) _remoteHosts.Remove(id);
        }
    }

    [Route("GET", "/ws/remote/viewer")]
    private void RemoteViewerLine(Call call)
    {
        if (call.User is not { } user) { call.Status(401, "not signed in"); return; }
        if (call.Context.Request.QueryString["host"] is not { Length: > 0 } hostId) { call.Status(400, "which PC?"); return; }
        if (Upgrade(call) is not { } line) return;
        using var _ = line.Socket;
        if ((bool?)user["admin"] != true) { line.Close("Only Hub admins can listen to a PC."); return; }
        lock (_remoteHosts) _remoteViewers.Add((hostId, line));
        TellHost(hostId);
        try { while (line.Read() != null) { } }
        finally
        {
            lock (_remoteHosts) _remoteViewers.Remove((hostId, line));
            TellHost(hostId);
        }
    }

    [Route("GET", "/api/remote/hosts")]
    private void RemoteHosts(Call call)
    {
        if (RemoteAdmin(call) is null) return;
        var hosts = Read<JsonArray>("remote-hosts.json").OfType<JsonObject>();
        JsonArray list;
        lock (_remoteHosts)
            list = new JsonArray([.. hosts.Select(h => (JsonNode)new JsonObject
            {
                ["id"] = (string?)h["id"], ["name"] = (string?)h["name"], ["ip"] = (string?)h["ip"], ["mac"] = (string?)h["mac"],
                ["seen"] = (string?)h["seen"], ["online"] = _remoteHosts.ContainsKey((string?)h["id"] ?? ""),
                ["viewers"] = _remoteViewers.Count(v => v.Host == (string?)h["id"]),
            })]);
        call.Send(list);
    }

    [Route("POST", "/api/remote/hosts/{id}/wake")]
    private void RemoteWake(Call call)
    {
        if (RemoteAdmin(call) is not { } user) return;
        if (RemoteHostRecord(call["id"]) is not { } host) { call.Status(404, "The Hub doesn't know that PC."); return; }
        if ((string?)host["mac"] is not { Length: 17 } mac)
        {
            call.Status(409, "The Hub has no network address for that PC - share it once while it's on.");
            return;
        }
        // The magic packet: six 0xFF, then the MAC sixteen times, to the discard port of the local network.
        var address = mac.Split('-', ':').Select(b => Convert.ToByte(b, 16)).ToArray();
        var packet = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(address, 16).SelectMany(b => b)).ToArray();
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 9));
        }
        catch (SocketException ex) { call.Status(502, "The Hub couldn't send the wake signal: " + ex.Message); return; }
        Update<JsonArray>("remote-wakes.json", wakes =>
        {
            wakes.Add(new JsonObject { ["id"] = call["id"], ["mac"] = mac, ["by"] = (string?)user["username"], ["at"] = DateTime.UtcNow.ToString("o") });
            return wakes;
        });
        call.Send(new JsonObject { ["ok"] = true });
    }

    [Route("DELETE", "/api/remote/hosts/{id}")]
    private void RemoteForget(Call call)
    {
        if (RemoteAdmin(call) is null) return;
        var id = call["id"];
        var found = false;
        Update<JsonArray>("remote-hosts.json", hosts =>
        {
            found = hosts.OfType<JsonObject>().FirstOrDefault(h => (string?)h["id"] == id) is { } host && hosts.Remove(host);
            return hosts;
        });
        if (!found) { call.Status(404, "The Hub doesn't know that PC."); return; }
        RemoteLine? line;
        lock (_remoteHosts) { _remoteHosts.TryGetValue(id, out line); _remoteHosts.Remove(id); }
        // A PC still sharing says hello again, and comes back as new.
        line?.Close("An admin forgot this PC on the Hub.");
        call.Send(new JsonObject { ["ok"] = true });
    }

    [Route("GET", "/api/remote-desktop/targets")]
    private void RemoteDesktopTargets(Call call)
    {
        if (RemoteAdmin(call) is null) return;
        call.Send(Read<JsonArray>("remote-desktop-targets.json"));
    }

    /// <summary>A file for a PC (X-Remote-From-Host: 0) or, from a sharing PC, for the apps listening to it (1). It is
    /// kept, and whoever it is for is told where to fetch it.</summary>
    [Route("POST", "/api/remote/send")]
    private void RemoteSend(Call call)
    {
        if (RemoteAdmin(call) is not { } user) return;
        var request = call.Context.Request;
        var hostId = request.QueryString["host"] ?? "";
        var fromHost = request.Headers["X-Remote-From-Host"] == "1";
        if (RemoteHostRecord(hostId) is not { } host) { call.Status(409, "The Hub doesn't know that PC."); return; }
        List<RemoteLine> to;
        lock (_remoteHosts)
            to = fromHost ? [.. _remoteViewers.Where(v => v.Host == hostId).Select(v => v.Line)]
                : _remoteHosts.TryGetValue(hostId, out var line) ? [line] : [];
        if (to.Count == 0) { call.Status(409, fromHost ? "Nobody is listening to this PC." : "That PC isn't connected to the Hub right now."); return; }

        var limits = Read<JsonObject>("remote.json");
        var folder = Path.Combine(Data, "remote-files");
        Directory.CreateDirectory(folder);
        var held = new DirectoryInfo(folder).GetFiles().Sum(f => f.Length);
        if ((long?)limits["spaceBytes"] is { } space && held + Math.Max(0, request.ContentLength64) > space)
        {
            call.Status(507, "Not enough space for that file.");
            return;
        }
        lock (_remoteHosts)
        {
            if (_remoteUploads >= ((int?)limits["uploads"] ?? 2)) { call.Status(423, "The Hub is taking other files - try again shortly."); return; }
            _remoteUploads++;
        }
        try
        {
            var id = Guid.NewGuid().ToString("N");
            var path = Path.Combine(folder, id);
            long size = 0;
            string sha256;
            try
            {
                using (var file = File.Create(path))
                using (var hash = SHA256.Create())
                {
                    var buffer = new byte[81920];
                    for (int n; (n = request.InputStream.Read(buffer, 0, buffer.Length)) > 0; size += n)
                    {
                        file.Write(buffer, 0, n);
                        hash.TransformBlock(buffer, 0, n, null, 0);
                    }
                    hash.TransformFinalBlock([], 0, 0);
                    sha256 = Hex(hash.Hash);
                }
                if (request.ContentLength64 >= 0 && size != request.ContentLength64) throw new IOException("the upload stopped short");
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException)
            {
                // A cancelled send: nothing is kept and nobody is told.
                File.Delete(path);
                return;
            }
            var name = ContentDispositionHeaderValue.TryParse(request.Headers["Content-Disposition"], out var disposition)
                ? disposition.FileNameStar ?? disposition.FileName?.Trim('"') : null;
            var from = fromHost ? (string?)host["name"] ?? hostId : (string?)user["username"];
            var route = request.Cookies["hub-route"]?.Value is { } r ? Uri.UnescapeDataString(r) : null;
            Update<JsonArray>("remote-files.json", files =>
            {
                files.Add(new JsonObject
                {
                    ["id"] = id, ["name"] = name, ["size"] = size, ["sha256"] = sha256, ["host"] = hostId, ["fromHost"] = fromHost,
                    ["from"] = from, ["by"] = (string?)user["username"], ["route"] = route, ["at"] = DateTime.UtcNow.ToString("o"),
                });
                return files;
            });
            foreach (var line in to)
                line.Send(new JsonObject { ["type"] = "file", ["url"] = "/api/remote/files/" + id, ["name"] = name, ["size"] = size, ["from"] = from, ["sha256"] = sha256 });
            call.Send(new JsonObject { ["id"] = id });
        }
        finally
        {
            lock (_remoteHosts) _remoteUploads--;
        }
    }

    [Route("GET", "/api/remote/files/{id}")]
    private void RemoteFile(Call call)
    {
        if (RemoteAdmin(call) is null) return;
        if (call["id"].Any(c => !Uri.IsHexDigit(c))) { call.Status(404, "no such file"); return; }
        call.File(Path.Combine(Data, "remote-files", call["id"]), bytesPerSecond: (long?)Read<JsonObject>("remote.json")["bytesPerSecond"] ?? 0);
    }
}
