using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace HubDesktop.Games;

/// <summary>
/// The emulators under the hub, delivered to each PC by the server: this asks /api/hub-app/&lt;tool&gt; for the newest
/// build and keeps it in the hub's data directory. Dolphin feeds the Wii and the GameCube; Lichii feeds the Switch.
/// </summary>
internal static class DolphinTool
{
    /// <param name="Folder">under the hub's data directory</param>
    /// <param name="Exe">at the top of every build's folder</param>
    public sealed record Kind(string Name, string Endpoint, string Folder, string Exe);

    public static readonly Kind Dolphin = new("Dolphin", "/api/hub-app/dolphin", "Dolphin", "Dolphin.exe");
    public static readonly Kind Lichii = new("Lichii", "/api/hub-app/lichii", "Lichii", "eden-cli.exe");

    private sealed record Offer(string Name, string Hash, string Url, string Sha256, long SizeBytes);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    // Every download funnels here; serialise them.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static string Root(string dataDir, Kind kind) => Path.Combine(dataDir, kind.Folder);

    /// <summary>The tool's exe in a build's folder, at its top or under Dolphin-x64, or none.</summary>
    private static string? ExeIn(string dir, Kind kind)
    {
        foreach (var c in new[] { Path.Combine(dir, kind.Exe), Path.Combine(dir, "Dolphin-x64", kind.Exe) })
            if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>The newest build already here, or none.</summary>
    public static string? Installed(string dataDir, Kind kind)
    {
        var root = Root(dataDir, kind);
        if (!Directory.Exists(root)) return null;
        // Folders starting with '_' are staging areas. Newest is judged by folder write time, and
        // a folder without the exe is skipped.
        return Directory.GetDirectories(root).Where(d => !Path.GetFileName(d).StartsWith('_'))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .Select(d => ExeIn(d, kind)).OfType<string>().FirstOrDefault();
    }

    /// <summary>The path of Dolphin.exe, fetched from the server if the server has one.</summary>
    public static Task<string> EnsureAsync(Uri server, CookieContainer cookies, string dataDir,
        IProgress<double> progress, CancellationToken ct) => EnsureAsync(Dolphin, server, cookies, dataDir, progress, ct);

    /// <summary>The build to run - the server's if it has one, else the newest already here.</summary>
    public static async Task<string> EnsureAsync(Kind kind, Uri server, CookieContainer cookies, string dataDir,
        IProgress<double> progress, CancellationToken ct)
    {
        // Only one download runs at a time, across both tools. The staging folder name is shared
        // within a tool.
        await Gate.WaitAsync(ct);
        try
        {
            // 1. What the server says it has - /api/hub-app/dolphin and /api/hub-app/lichii answer JSON, or something
            //    else when the server has no build of that tool.
            Offer? offer = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(server, kind.Endpoint));
                Cookies(req, cookies, server);
                using var res = await Http.SendAsync(req, ct);
                if (res.IsSuccessStatusCode && res.Content.Headers.ContentType?.MediaType == "application/json")
                    offer = await res.Content.ReadFromJsonAsync<Offer>(ct);
                else Log.Info($"games: the server doesn't offer {kind.Name} (HTTP {(int)res.StatusCode}, {res.Content.Headers.ContentType?.MediaType})");
            }
            catch (Exception e) when (e is HttpRequestException or JsonException || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                Log.Info($"games: couldn't ask the server for {kind.Name} - {e.Message}");
            }

            // A missing offer or a name outside 1-40 letters, digits, '-', '.' or '_', or of dots
            // alone, falls back to the newest local build. The name becomes a folder, so this check
            // also keeps it from leaving the tool's root.
            if (offer is null || !IsName(offer.Name))
                return Installed(dataDir, kind) ?? throw new InvalidOperationException($"The server doesn't have {kind.Name} for this PC yet.");

            var dir = Path.Combine(Root(dataDir, kind), offer.Name);
            // A build is only ever moved into place whole, so an exe already in the named folder
            // means that version is fully installed.
            if (ExeIn(dir, kind) is { } have) return have;

            // 2. Download and unpack it under a staging name, only moving it into place once every byte is in.
            var staging = Path.Combine(Root(dataDir, kind), "_download");
            // Leftovers from a run that stopped partway are wiped. The leading underscore keeps
            // this folder out of Installed and Tidy.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            var zipPath = Path.Combine(staging, "download.zip");
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, new Uri(server, offer.Url)))
                {
                    Cookies(req, cookies, server);
                    using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    res.EnsureSuccessStatusCode();
                    // With no Content-Length the offer's size is used. If that is zero too, no
                    // progress is reported.
                    long total = res.Content.Headers.ContentLength ?? offer.SizeBytes;
                    using var input = await res.Content.ReadAsStreamAsync(ct);
                    using var output = File.Create(zipPath);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[1 << 20];
                    long done = 0;
                    for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        sha.AppendData(buffer, 0, read);
                        done += read;
                        // Capped at 1 because the server's length can be lower than the bytes
                        // actually read.
                        if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
                    }
                    // The hash is taken over the same bytes as they are written, so the file is
                    // never read a second time. The offer's hex digest may be in either case.
                    if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"{kind.Name}'s download was damaged - try again.");
                }

                var extracted = Path.Combine(staging, "files");
                ZipFile.ExtractToDirectory(zipPath, extracted);
                if (ExeIn(extracted, kind) is null)
                    throw new InvalidDataException($"{kind.Name}'s download doesn't have {kind.Name} in it.");
                File.Delete(zipPath);

                // A folder here has no exe, since the check above returned otherwise. It is a broken copy
                // and is replaced.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.Move(extracted, dir);

                Log.Info($"games: {kind.Name} {offer.Name} downloaded");
                // This runs only after the new build is in place, so a failed download never costs
                // the old builds.
                Tidy(dataDir, kind, offer.Name);
                return ExeIn(dir, kind)!;
            }
            finally
            {
                // Runs on success too, clearing the zip's folder. A failure to delete must not
                // hide the result or the real exception.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Keeps the build in use plus one spare.</summary>
    private static void Tidy(string dataDir, Kind kind, string keep)
    {
        try
        {
            // Apart from the kept build, only the most recent other folder survives. For example,
            // with builds a (newest), b and c besides keep, b and c are deleted.
            foreach (var d in Directory.GetDirectories(Root(dataDir, kind))
                .Where(d => !Path.GetFileName(d).StartsWith('_') && Path.GetFileName(d) != keep)
                .OrderByDescending(Directory.GetLastWriteTimeUtc).Skip(1))
            {
                try { Directory.Delete(d, true); }
                catch { }
            }
        }
        catch { }
    }

    private static bool IsName(string? name) => name is { Length: > 0 and <= 40 }
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && name.Trim('.').Length > 0;

    internal static void Cookies(HttpRequestMessage req, CookieContainer cookies, Uri server)
    {
        var c = cookies.GetCookieHeader(server);
        if (c.Length > 0) req.Headers.Add("Cookie", c);
    }

    /// <summary>Sets one cookie for the server in the jar. True when its value changed, so the caller knows the
    /// browser's copy needs it too.</summary>
    internal static bool Cookie(ref CookieContainer cookies, Uri server, string name, string value)
    {
        if (cookies.GetCookies(server)[name]?.Value == value) return false;
        cookies.Add(server, new Cookie(name, value, "/"));
        return true;
    }
}
