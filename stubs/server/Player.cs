// The hub server stand-in's player endpoints: the player itself (libmpv, offered as the zip the program
// downloads) and the films, from the data folder:
//   films/<id>/film.*                     the film (any one file named film.*)
//   films/<id>/info.json                  optional: title, subtitle (the episode line), duration, hdr, quality
//   films/<id>/subs/<title>.<lang>.<ext>  subtitle files
//   films/<id>/segments.json              optional: {intro:{start,end}, credits:{start,end}}
//   films/<id>/trickplay/trickplay.json   optional: {interval,width,height,columns,rows,tiles}, with the
//                                         sheets beside it (*.jpg, in name order)
// The player zip is made once from Debian's libmpv (libmpv.so.2, in this machine's multiarch folder) under
// the name the program asks for, libmpv-2.dll, and kept as hub-app/player.zip.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    private static readonly string SystemMpv = Directory.GetDirectories("/usr/lib", "*-linux-gnu")
        .Select(d => Path.Combine(d, "libmpv.so.2")).FirstOrDefault(File.Exists) ?? "/usr/lib/x86_64-linux-gnu/libmpv.so.2";

    [Route("GET", "/api/hub-app/player")]
    private void PlayerOffer(Call call)
    {
        if (PlayerZip() is not { } zip) { call.Status(404, "no player to offer"); return; }
        using var sha = SHA256.Create();
        using var file = File.OpenRead(zip);
        call.Send(new JsonObject
        {
            ["version"] = MpvVersion(),
            ["url"] = "/api/hub-app/player/download",
            ["sha256"] = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""),
            ["sizeBytes"] = file.Length,
        });
    }

    [Route("GET", "/api/hub-app/player/download")]
    private void PlayerDownload(Call call)
    {
        if (PlayerZip() is { } zip) call.File(zip, "application/zip");
        else call.Status(404, "no player to offer");
    }

    private string? PlayerZip()
    {
        var zip = Path.Combine(Data, "hub-app", "player.zip");
        lock (_lock)
        {
            if (File.Exists(zip)) return zip;
            if (!File.Exists(SystemMpv)) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            using (var archive = ZipFile.Open(zip + ".tmp", ZipArchiveMode.Create))
                archive.CreateEntryFromFile(SystemMpv, "libmpv-2.dll");
            File.Move(zip + ".tmp", zip);
            return zip;
        }
    }

    /// <summary>The library's full version, from the name the soname link points at (libmpv.so.2.0.0).</summary>
    private static string MpvVersion() =>
        Directory.GetFiles(Path.GetDirectoryName(SystemMpv)!, "libmpv.so.2.*").Select(f => Path.GetFileName(f).Substring("libmpv.so.".Length))
            .OrderBy(v => v, StringComparer.Ordinal).LastOrDefault() ?? "2";

    // --- films ---------------------------------------------------------------------------------------

    private string MediaDir(Call call) => Path.Combine(Data, "films", Path.GetFileName(call["id"]));

    private static string? Film(string dir) =>
        Directory.Exists(dir) ? Directory.GetFiles(dir, "film.*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;

    /// <summary>What the page opens the player with, as the server describes a film: where it streams from,
    /// its size (the precache key with its id), and its subtitles, segments, seek thumbnails and quality menu.</summary>
    [Route("GET", "/api/films/{id}")]
    private void MediaInfo(Call call)
    {
        var dir = MediaDir(call);
        if (Film(dir) is not { } film) { call.Status(404, "no such film"); return; }
        var id = Path.GetFileName(dir);
        var info = File.Exists(Path.Combine(dir, "info.json")) ? JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "info.json"))) as JsonObject : null;
        var answer = new JsonObject
        {
            ["url"] = $"/api/films/{id}/stream",
            ["fileId"] = id,
            ["size"] = new FileInfo(film).Length,
            ["title"] = info?["title"]?.DeepClone() ?? id,
        };
        foreach (var key in new[] { "subtitle", "duration", "hdr", "quality" })
            if (info?[key] is { } value) answer[key] = value.DeepClone();
        var subs = Path.Combine(dir, "subs");
        if (Directory.Exists(subs))
            answer["subs"] = new JsonArray([.. Directory.GetFiles(subs).OrderBy(f => f, StringComparer.Ordinal).Select(f =>
            {
                // "English.en.vtt": the title, then the language.
                var parts = Path.GetFileNameWithoutExtension(f).Split('.');
                return (JsonNode)new JsonObject
                {
                    ["url"] = $"/api/films/{id}/subs/{Uri.EscapeDataString(Path.GetFileName(f))}",
                    ["title"] = parts[0],
                    ["lang"] = parts.Length > 1 ? parts[parts.Length - 1] : "",
                };
            })]);
        if (Segments(dir) is { } segments) answer["segments"] = segments;
        if (Trickplay(dir, id) is { } trickplay) answer["trickplay"] = trickplay;
        call.Send(answer);
    }

    private static JsonObject? Segments(string dir) =>
        File.Exists(Path.Combine(dir, "segments.json")) ? JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "segments.json"))) as JsonObject : null;

    private static JsonObject? Trickplay(string dir, string id)
    {
        var folder = Path.Combine(dir, "trickplay");
        if (!File.Exists(Path.Combine(folder, "trickplay.json")) || JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "trickplay.json"))) is not JsonObject trickplay)
            return null;
        trickplay["sheets"] = new JsonArray([.. Directory.GetFiles(folder, "*.jpg").OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (JsonNode)$"/api/films/{id}/trickplay/{Uri.EscapeDataString(Path.GetFileName(f))}")]);
        return trickplay;
    }

    [Route("GET", "/api/films/{id}/stream")]
    private void MediaStream(Call call)
    {
        if (Film(MediaDir(call)) is { } film) call.File(film, "video/" + Path.GetExtension(film).TrimStart('.'));
        else call.Status(404, "no such film");
    }

    [Route("GET", "/api/films/{id}/subs/{name}")]
    private void MediaSubtitles(Call call) =>
        call.File(Path.Combine(MediaDir(call), "subs", Path.GetFileName(call["name"])), "text/plain; charset=utf-8");

    /// <summary>The segments once they are known, for a player told they were still pending.</summary>
    [Route("GET", "/api/films/{id}/segments")]
    private void MediaSegments(Call call)
    {
        if (Segments(MediaDir(call)) is { } segments) call.Send(segments);
        else call.Status(404, "no segments yet");
    }

    /// <summary>The seek thumbnails once they are made, for a player told they were still pending.</summary>
    [Route("GET", "/api/films/{id}/trickplay")]
    private void MediaTrickplay(Call call)
    {
        if (Trickplay(MediaDir(call), Path.GetFileName(MediaDir(call))) is { } trickplay) call.Send(trickplay);
        else call.Status(404, "no thumbnails yet");
    }

    [Route("GET", "/api/films/{id}/trickplay/{name}")]
    private void MediaTrickplaySheet(Call call) =>
        call.File(Path.Combine(MediaDir(call), "trickplay", Path.GetFileName(call["name"])), "image/jpeg");
}
