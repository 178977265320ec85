/*
 * Finds libmpv-2.dll beside the executable or under the data directory, and otherwise downloads it
 * from the server. EnsureAsync fetches an offer from the server, streams the zip to disk while
 * hashing it and reporting progress, checks the SHA-256, extracts the DLL and deletes the zip. One
 * semaphore makes callers take turns, so a caller that waits finds the already installed file.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace HubDesktop.Player;

/// <summary>
/// libmpv - the player's rendering engine.
/// </summary>
internal static class MpvTool
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Held across all of EnsureAsync, including the check made by Find, so two callers never
    /// download at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private sealed record Offer(string Version, string Url, string Sha256, long SizeBytes);

    public static string InstalledPath(string dataDir)
        => Path.Combine(dataDir, "player", "libmpv-2.dll");

    /// <summary>Where libmpv currently is - beside the exe, or the installed copy.</summary>
    public static string? Find(string dataDir)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "player", "libmpv-2.dll");
        // A copy beside the executable wins over the installed copy.
        if (File.Exists(beside)) return beside;
        var installed = InstalledPath(dataDir);
        return File.Exists(installed) ? installed : null;
    }

    public static async Task<string> EnsureAsync(Uri server, string dataDir, IProgress<double>? progress, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var found = Find(dataDir);
            if (found is not null) return found;

            // The offer's Url is resolved against the server address, so a relative path works.
            var offer = await Http.GetFromJsonAsync<Offer>(new Uri(server, "/api/hub-app/player"), ct)
                        ?? throw new InvalidOperationException("The server doesn't offer the player.");
            var installed = InstalledPath(dataDir);
            var dir = Path.GetDirectoryName(installed)!;
            Directory.CreateDirectory(dir);
            // The zip has a fixed name and is deleted in the finally below whether or not
            // installation succeeds; errors from that delete are ignored.
            var zipPath = Path.Combine(dir, "download.zip");
            try
            {
                using (var response = await Http.GetAsync(new Uri(server, offer.Url), HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    // Falls back to the offer's size when there is no Content-Length; with
                    // neither, progress is not reported. For 5 MB done of 10 MB it reports 0.5,
                    // and Math.Min caps it at 1 if more bytes arrive than expected.
                    var total = response.Content.Headers.ContentLength ?? offer.SizeBytes;
                    using var input = await response.Content.ReadAsStreamAsync(ct);
                    using var output = File.Create(zipPath);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[1024 * 1024]; long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        sha.AppendData(buffer, 0, read);
                        done += read;
                        if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
                    }
                    // Compared case-insensitively because Convert.ToHexString returns uppercase
                    // hex.
                    if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The player's download was damaged - try again.");
                }

                // Pull the one DLL out of the zip.
                using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("libmpv-2.dll", StringComparison.OrdinalIgnoreCase))
                                ?? throw new InvalidDataException("The player's download doesn't have libmpv in it.");
                    // Extracting to a .tmp file first means a half-written DLL never has the name
                    // that Find accepts.
                    var temp = installed + ".tmp";
                    entry.ExtractToFile(temp, overwrite: true);
                    File.Move(temp, installed, overwrite: true);
                }
                Log.Info($"player (libmpv) {offer.Version} downloaded");
                return installed;
            }
            finally { try { File.Delete(zipPath); } catch { } }
        }
        finally { Gate.Release(); }
    }
}
