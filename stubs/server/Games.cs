// The hub server's games files, as the desktop program's games launcher fetches them (DolphinTool, GameFiles),
// answered from the data folder to a signed-in user:
//   hub-app/dolphin/, hub-app/lichii/  the files of the emulator build offered to PCs (tests and start.sh copy the
//                                      stubs/emulators build there); offered as a zip named by its hash, none: 404
//   games/<id>/<file>                  a game's one file
//   games/<gameId>/mods/<modId>        a mod's file
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    private static readonly object ZipGate = new();

    /// <summary>The build in hub-app/&lt;tool&gt;/ as DolphinTool's offer: name, hash, url, sha256, sizeBytes.</summary>
    [Route("GET", "/api/hub-app/dolphin")]
    [Route("GET", "/api/hub-app/lichii")]
    private void ToolOffer(Call call)
    {
        if (call.User is null) { call.Status(401, "not signed in"); return; }
        var tool = call.Context.Request.Url.Segments.Last();
        var folder = Path.Combine(Data, "hub-app", tool);
        if (!Directory.Exists(folder)) { call.Status(404, "no " + tool + " build"); return; }
        byte[] zip;
        lock (ZipGate)
        {
            using (var ms = new MemoryStream())
            {
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        archive.CreateEntryFromFile(file, file.Substring(folder.Length + 1).Replace('\\', '/'));
                zip = ms.ToArray();
            }
            File.WriteAllBytes(Path.Combine(Data, "hub-app", tool + ".zip"), zip);
        }
        using var sha = SHA256.Create();
        var hash = string.Concat(sha.ComputeHash(zip).Select(b => b.ToString("x2")));
        call.Send(new JsonObject
        {
            ["name"] = "build-" + hash.Substring(0, 12),
            ["hash"] = hash.Substring(0, 12),
            ["url"] = "/api/hub-app/" + tool + "/" + tool + ".zip",
            ["sha256"] = hash,
            ["sizeBytes"] = zip.Length,
        });
    }

    [Route("GET", "/api/hub-app/dolphin/{zip}")]
    [Route("GET", "/api/hub-app/lichii/{zip}")]
    private void ToolZip(Call call)
    {
        if (call.User is null) { call.Status(401, "not signed in"); return; }
        call.File(Path.Combine(Data, "hub-app", Name(call["zip"])), "application/zip");
    }

    /// <summary>A name from the path as one file name of the data folder: "." and ".." name none.</summary>
    private static string Name(string part) => part is "." or ".." ? "_" : Path.GetFileName(part);

    [Route("GET", "/api/games/{id}/file")]
    private void GameFile(Call call)
    {
        var folder = Path.Combine(Data, "games", Name(call["id"]));
        if (call.User is null) call.Status(401, "not signed in");
        else if (!Directory.Exists(folder) || Directory.GetFiles(folder).FirstOrDefault() is not { } file) call.Status(404, "no such game");
        else call.File(file);
    }

    [Route("GET", "/api/games/{gameId}/mods/{modId}/file")]
    private void ModFile(Call call)
    {
        if (call.User is null) { call.Status(401, "not signed in"); return; }
        call.File(Path.Combine(Data, "games", Name(call["gameId"]), "mods", Name(call["modId"])));
    }
}
