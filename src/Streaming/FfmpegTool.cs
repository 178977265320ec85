using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
namespace HubDesktop.Streaming;

// The software encoder: the server says which FFmpeg build it's got and where to download it from,
// and the Hub fetches it once, checks it against the server's hash and keeps it.
internal static class FfmpegTool
{
    // The build lives in the data folder, not the install folder: an update reinstalls the Hub over
    // its own folder and would have to download it again every time.
    public static string InstalledPath(string dataDir) => Path.Combine(dataDir, "ffmpeg", "ffmpeg.exe");

    // Where the encoder is for this run: next to the Hub if it came with the Hub, else downloaded.
    public static string? Find(string dataDir)
    {
        // A build shipped beside the Hub wins over a downloaded one, so nothing is fetched when
        // the install already has it.
        string bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
        if (File.Exists(bundled)) return bundled;
        string installed = InstalledPath(dataDir);
        return File.Exists(installed) ? installed : null;
    }

    // Fetches the build when there's none yet. Progress is the download itself, 0 to 1.
    public static async Task<string> EnsureAsync(Uri server, string dataDir, IProgress<double>? progress, CancellationToken ct)
    {
        // Only a missing build triggers the offer request; an existing file is never re-checked
        // against the server's hash.
        if (Find(dataDir) is { } found) return found;

        var offer = await Http.GetFromJsonAsync<Offer>(new Uri(server, "/api/hub-app/ffmpeg"), ct)
            ?? throw new InvalidOperationException("The server doesn't offer the software encoder.");
        // The download sits in the same folder as the final file, so its temp zip never lands
        // elsewhere.
        string dir = Path.GetDirectoryName(InstalledPath(dataDir))!;
        Directory.CreateDirectory(dir);

        string zipPath = Path.Combine(dir, "download.zip");
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(new Uri(server, offer.Url),
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header the offer's size stands in for the total; when
                // both are zero or missing no progress is reported at all.
                long total = response.Content.Headers.ContentLength ?? offer.SizeBytes;
                using Stream input = await response.Content.ReadAsStreamAsync(ct);
                // File.Create truncates any zip left over from an earlier failed attempt.
                using FileStream output = File.Create(zipPath);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[1 << 20];
                long done = 0;
                for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The hash runs over the same bytes as they are written, so the file is never
                    // read back to check it.
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // Min keeps progress at 1 when more bytes arrive than the announced size.
                    if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
                }
                // The build runs on your machine, so the hash has to prove it's the build the server named.
                if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The software encoder's download was damaged - try again.");
            }

            // Into a temp name, then onto ours: a half-extracted ffmpeg must never be what Find returns.
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // Entries are matched by file name alone, so ffmpeg.exe may sit in any subfolder
                // of the archive; the first match is used.
                ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The software encoder's download doesn't have ffmpeg in it.");
                string partial = InstalledPath(dataDir) + ".tmp";
                entry.ExtractToFile(partial, true);
                // The move replaces any earlier build in one step.
                File.Move(partial, InstalledPath(dataDir), true);
            }
            Log.Info($"ffmpeg {offer.Version} downloaded");
            return InstalledPath(dataDir);
        }
        finally
        {
            // The zip is removed on success and on failure alike; a failed delete must not hide
            // the real result or exception.
            try { File.Delete(zipPath); }
            catch { }
        }
    }

    /// <summary>
    /// One shared client with a long timeout, since the download can be large and slow.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

    private sealed record Offer(string Version, string Url, string Sha256, long SizeBytes);
}
