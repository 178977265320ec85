// The hub server's app-update and news files, as the desktop program fetches them (UpdateChecker,
// ServerNews), answered from the data folder: hub-app/ holds the released installers, named
// <anything>-<version>.exe (e.g. ACServerHubSetup-1.9.1.exe); downloads/ holds ACServerHubWhatsNew.json,
// ACServerHubServerNews.json and ACServerHubAndroidNews.json.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HubServer;

internal sealed partial class Server
{
    /// <summary>The newest release in hub-app/, with its size and SHA-256 read off the file; 404 when there is none.</summary>
    [Route("GET", "/api/hub-app/latest")]
    private void LatestHubApp(Call call)
    {
        var folder = Path.Combine(Data, "hub-app");
        var latest = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.exe") : [])
            .Select(f => (File: f, Match: Regex.Match(Path.GetFileNameWithoutExtension(f), @"-(\d+(\.\d+){1,3})$")))
            .Where(r => r.Match.Success)
            .Select(r => (r.File, Version: Version.Parse(r.Match.Groups[1].Value)))
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();
        if (latest.File is null) { call.Status(404, "no release"); return; }
        using var file = File.OpenRead(latest.File);
        using var sha = SHA256.Create();
        call.Send(new JsonObject
        {
            ["version"] = latest.Version.ToString(),
            ["url"] = "/downloads/hub-app/" + Uri.EscapeDataString(Path.GetFileName(latest.File)),
            ["sha256"] = string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2"))),
            ["sizeBytes"] = file.Length,
        });
    }

    [Route("GET", "/downloads/hub-app/{file}")]
    private void HubAppInstaller(Call call) => call.File(Path.Combine(Data, "hub-app", Path.GetFileName(call["file"])));

    /// <summary>The release notes and the two news feeds; a missing file is a 404, which the program reads as "none".</summary>
    [Route("GET", "/downloads/ACServerHubWhatsNew.json")]
    [Route("GET", "/downloads/ACServerHubServerNews.json")]
    [Route("GET", "/downloads/ACServerHubAndroidNews.json")]
    private void HubAppNotes(Call call) =>
        call.File(Path.Combine(Data, "downloads", Path.GetFileName(call.Context.Request.Url.AbsolutePath)), "application/json");
}
