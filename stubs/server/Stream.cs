// The hub server's public video stream, as the desktop program's stream engines use it (StreamPublisher):
// a streaming token per broadcast (POST /api/whip-token), the WHIP ingest (POST /whip/video-stream) and
// the publisher's stats report (POST /api/video-stream/publisher-stats). The real ingest is WebRTC; here
// the stream arrives as one HTTP POST body with the token as its Bearer (the form the ffmpeg stand-in and
// the WebRTC stand-in send), and what arrives is counted per session. The newest session that is
// receiving is the live one, so a second ffmpeg takes over seamlessly and another user takes over.
// Data: whip-tokens.json (the tokens minted), video-stream.json (the sessions with their bytes, the live
// one, each user's last report) and video-viewers.json, which tests fill: [{"name": ..., "kbps": ...}],
// who watches and what their link carries - the slowest sets the bitrate the publisher is asked for.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    /// <summary>When bytes arrived, per session: the live rate is measured over the last two seconds.</summary>
    private readonly Dictionary<string, List<(DateTime At, int Bytes)>> _arrivals = [];

    [Route("POST", "/api/whip-token")]
    private void WhipToken(Call call)
    {
        if (call.User is not { } user) { call.Status(401, "not signed in"); return; }
        if (!(user["features"]?.AsArray() ?? []).Any(f => string.Equals((string?)f, "videostream", StringComparison.OrdinalIgnoreCase)))
        {
            call.Status(403, "this account can't stream");
            return;
        }
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        // ?call=1: the stream is private to the caller's call.
        var privateToCall = call.Context.Request.QueryString["call"] == "1";
        Update<JsonObject>("whip-tokens.json", tokens =>
        {
            tokens[token] = new JsonObject { ["user"] = (string?)user["username"], ["call"] = privateToCall };
            return tokens;
        });
        call.Send(new JsonObject { ["token"] = token });
    }

    /// <summary>The first 16 hex digits of the token's SHA-256: the session's name, as the publisher
    /// builds it from its own token.</summary>
    private static string SessionTag(string token)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(token)).Take(8).Select(b => b.ToString("x2")));
    }

    [Route("POST", "/whip/video-stream")]
    private void WhipIngest(Call call)
    {
        var auth = call.Context.Request.Headers["Authorization"] ?? "";
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
        if (Read<JsonObject>("whip-tokens.json")[token] is not JsonObject grant) { call.Status(401, "no such streaming token"); return; }
        var session = SessionTag(token);
        ChangeSession(session, s => s["sessions"]![session] = new JsonObject
        {
            ["publisher"] = (string?)grant["user"],
            ["privateToCall"] = (bool?)grant["call"] ?? false,
            ["started"] = DateTime.UtcNow.ToString("o"),
            ["bytes"] = 0,
            ["open"] = true,
        });
        var buffer = new byte[65536];
        long total = 0;
        var saved = DateTime.UtcNow;
        try
        {
            var input = call.Context.Request.InputStream;
            for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0;)
            {
                lock (_arrivals)
                {
                    if (!_arrivals.TryGetValue(session, out var list)) _arrivals[session] = list = [];
                    list.Add((DateTime.UtcNow, n));
                    list.RemoveAll(a => a.At < DateTime.UtcNow.AddSeconds(-2));
                }
                // The first bytes make this session the live one.
                if (total == 0) ChangeSession(session, s => s["live"] = session);
                total += n;
                if (DateTime.UtcNow - saved > TimeSpan.FromSeconds(1))
                {
                    saved = DateTime.UtcNow;
                    ChangeSession(session, s => s["sessions"]![session]!["bytes"] = total);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException) { /* the sender went away */ }
        finally
        {
            lock (_arrivals) _arrivals.Remove(session);
            ChangeSession(session, s =>
            {
                var sessions = s["sessions"]!.AsObject();
                sessions[session]!["bytes"] = total;
                sessions[session]!["open"] = false;
                // The live session ended: the newest other one still receiving goes on, if any.
                if ((string?)s["live"] == session)
                    s["live"] = sessions.Where(p => (bool?)p.Value!["open"] == true && (long?)p.Value["bytes"] > 0)
                        .OrderBy(p => (string?)p.Value!["started"]).Select(p => p.Key).LastOrDefault();
            });
        }
        call.Context.Response.AddHeader("Location", "/whip/video-stream/" + session);
        call.Send(new JsonObject { ["session"] = session, ["bytes"] = total }, 201);
    }

    private void ChangeSession(string session, Action<JsonObject> change) => Update<JsonObject>("video-stream.json", s =>
    {
        s["sessions"] ??= new JsonObject();
        change(s);
        return s;
    });

    /// <summary>Kbit/s that arrived for the session over the last two seconds (less when it is newer).</summary>
    private int RateKbps(string? session)
    {
        lock (_arrivals)
        {
            if (session is null || !_arrivals.TryGetValue(session, out var list) || list.Count == 0) return 0;
            var now = DateTime.UtcNow;
            var recent = list.Where(a => a.At >= now.AddSeconds(-2)).ToList();
            var seconds = Math.Max(0.5, Math.Min(2, (now - list[0].At).TotalSeconds));
            return (int)(recent.Sum(a => (long)a.Bytes) * 8 / 1000 / seconds);
        }
    }

    /// <summary>Keeps the report, and answers from what arrived: the live session and publisher, its
    /// rate, and for the live publisher the viewers and the bitrate the slowest of them can take.</summary>
    [Route("POST", "/api/video-stream/publisher-stats")]
    private void PublisherStats(Call call)
    {
        if (call.User is not { } user) { call.Status(401, "not signed in"); return; }
        var name = (string?)user["username"];
        var report = call.Json() as JsonObject ?? [];
        var state = Update<JsonObject>("video-stream.json", s =>
        {
            s["reports"] ??= new JsonObject();
            s["reports"]![name!] = report.DeepClone();
            return s;
        });
        var live = (string?)state["live"];
        var publisher = live is null ? null : (string?)state["sessions"]?[live]?["publisher"];
        var answer = new JsonObject
        {
            ["activeSession"] = live,
            ["publisher"] = publisher,
            ["actualKbps"] = RateKbps(live),
            ["serverTimeMs"] = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
        };
        if (publisher == name)
        {
            var viewers = Read<JsonArray>("video-viewers.json").OfType<JsonObject>()
                .Select(v => (Name: (string?)v["name"] ?? "", Kbps: (int?)v["kbps"] ?? 0)).ToList();
            var max = (int?)report["maxBitrateKbps"] ?? int.MaxValue;
            answer["viewers"] = viewers.Count;
            answer["viewerNames"] = new JsonArray([.. viewers.Select(v => (JsonNode)v.Name)]);
            if (viewers.Count > 0)
            {
                var slowest = viewers.OrderBy(v => v.Kbps).First();
                answer["targetBitrateKbps"] = slowest.Kbps;
                if (slowest.Kbps < max)
                {
                    answer["reducedFor"] = slowest.Name;
                    answer["reducedViewers"] = viewers.Count(v => v.Kbps < max);
                }
            }
        }
        call.Send(answer);
    }
}
