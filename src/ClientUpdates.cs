using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HubDesktop;

/// An update of this app that the hub offers.
public sealed record AppUpdate(
    Version Version,     // the update's own version
    Uri DownloadUri,     // an absolute URL on the hub it was announced by
    string? Sha256,      // its digest, as the hub announced it
    long? SizeBytes      // its size, as the hub announced it
);

/// Checks the hub for a newer version of this app, fetches the release notes up to it,
/// and runs a downloaded installer.
public static class UpdateChecker
{
    /// <summary>
    /// Revision is dropped and a missing entry assembly gives 0.0.0, so with no entry assembly any
    /// offered version counts as newer.
    /// </summary>
    public static Version CurrentVersion { get; } = Normalize(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version);

    /// <summary>
    /// ToString(3) throws when Build is undefined; Normalize keeps Build at 0 or more, so this
    /// cannot throw.
    /// </summary>
    public static string CurrentVersionText => CurrentVersion.ToString(3);

    // Versions are "major.minor.build" - but not always three numbers.
    private static Version Normalize(Version? v) =>
        v is not null ? new(v.Major, v.Minor, Math.Max(0, v.Build)) : new(0, 0, 0);

    public static async Task<AppUpdate?> CheckAsync(Uri server, CancellationToken ct)
    {
        using var http     = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.GetAsync(new Uri(server, "api/hub-app/latest"), ct).ConfigureAwait(false);

        // A failed request is reported the same way as "no update".
        if (!response.IsSuccessStatusCode)
            return null;

        var body = await response.Content.ReadFromJsonAsync<LatestResponse>(ct).ConfigureAwait(false);

        if (body?.Version is null || body.Url is null || !Version.TryParse(body.Version, out Version? parsed))
            return null;

        // Version.Parse("1.2") has Build -1, which sorts below 1.2.0, so both sides are normalized
        // first; "1.2" then equals 1.2.0 and is not offered.
        if (Normalize(parsed) <= CurrentVersion)
            return null;

        // Accept a download only from the hub that announced it.
        var downloadUri = new Uri(server, body.Url);
        if (downloadUri.Scheme != server.Scheme
            || !string.Equals(downloadUri.Host, server.Host, StringComparison.OrdinalIgnoreCase)
            || downloadUri.Port != server.Port)
        {
            return null;
        }

        // The digest and size are passed on unchecked here.
        return new AppUpdate(Normalize(parsed), downloadUri, body.Sha256, body.SizeBytes);
    }

    /// The release notes of the versions newer than this app, up to and including the update.
    public static async Task<IReadOnlyList<ReleaseNote>> GetNotesAsync(Uri server, Version update, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var notes = await http.GetFromJsonAsync<NotesResponse>(
                new Uri(server, "downloads/ACServerHubWhatsNew.json?v=" + update.ToString(3)),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                ct).ConfigureAwait(false);

        // Only notes in the range (CurrentVersion, update] are kept. At most 20 versions with 30
        // items each; items must be 1 to 2000 characters, and a date over 80 characters becomes
        // null.
        return (notes?.Versions ?? new List<NotesVersion>())
            .Where(v => v.Version != null
                        && Version.TryParse(v.Version, out Version? parsed)
                        && Normalize(parsed) > CurrentVersion
                        && Normalize(parsed) <= update)
            .Take(20)
            .Select(v => new ReleaseNote(
                v.Version!,
                v.Date is { Length: <= 80 } date ? date : null,
                (v.Items ?? new List<string>())
                    .Where(i => i is { Length: > 0 and <= 2000 })
                    .Take(30)
                    .ToList()))
            .ToList();
    }

    /// Downloads the update's installer, checked against the size and digest the hub announced, and
    /// returns where it was saved. It is written under a .part name and only gets its own name once
    /// it checks out, so a refused or broken download leaves no installer behind.
    public static async Task<string> DownloadAsync(AppUpdate update, IProgress<double> progress, CancellationToken ct)
    {
        // The installer runs silently, so one the hub gave no digest for can't be trusted.
        if (update.Sha256 is not { Length: > 0 } expected)
            throw new InvalidDataException("The server didn't say what the update's checksum is.");
        var folder = Path.Combine(Path.GetTempPath(), "ACServerHub-update");
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(update.DownloadUri.LocalPath);
        var path = Path.Combine(folder, name.Length > 0 ? name : $"ACServerHubSetup-{update.Version.ToString(3)}.exe");
        var part = path + ".part";
        try
        {
            // No overall timeout: an installer on a slow line may take minutes; ct ends it instead.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using var response = await http.GetAsync(update.DownloadUri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = update.SizeBytes ?? response.Content.Headers.ContentLength ?? 0;
            using var sha = System.Security.Cryptography.SHA256.Create();
            long received = 0;
            long percent = -1;
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = File.Create(part))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    received += n;
                    // A file that grows past the announced size is stopped there.
                    if (update.SizeBytes is { } most && received > most) break;
                    // Reported once per whole percent, so the windows aren't re-sent their state per chunk.
                    if (total > 0 && received * 100 / total != percent)
                    {
                        percent = received * 100 / total;
                        progress.Report(Math.Min(1.0, (double)received / total));
                    }
                }
            }
            sha.TransformFinalBlock([], 0, 0);
            if (update.SizeBytes is { } size && received != size)
                throw new InvalidDataException("The download isn't the size the server announced.");
            if (!string.Equals(Convert.ToHexString(sha.Hash!), expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download doesn't match the checksum the server announced.");
            File.Move(part, path, overwrite: true);
            progress.Report(1.0);
            return path;
        }
        catch
        {
            try { File.Delete(part); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// Runs the downloaded installer silently. Returns false if it couldn't be started.
    public static bool LaunchInstaller(string installerPath, bool quiet, string? relaunchArgs, bool dryRun)
    {
        // A null relaunchArgs adds /norelaunch=1, an empty one adds no relaunch flag, and
        // "--background" adds /relaunch=--background.
        string args = (quiet ? "/VERYSILENT" : "/SILENT") + " /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS"
                    + (relaunchArgs is null ? " /norelaunch=1"
                       : relaunchArgs.Length > 0 ? " /relaunch=" + relaunchArgs
                       : "");

        if (dryRun)
        {
            // A dry run reports success without checking that the file exists.
            Log.Info("update dry run: would run \"" + installerPath + "\" " + args);
            return true;
        }

        try
        {
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true, Arguments = args });
            // Only the file name is logged here, while the dry run logs the full path.
            Log.Info("running the update: " + Path.GetFileName(installerPath) + " " + args);
            return true;
        }
        catch (Exception ex)
        {
            // Any start failure, such as a missing file, is logged and reported as false rather
            // than thrown.
            Log.Error("starting the update", ex);
            return false;
        }
    }

    private sealed record LatestResponse(string? Version, string? Url, string? Sha256, long? SizeBytes);

    public sealed record ReleaseNote(string Version, string? Date, IReadOnlyList<string> Items);

    private sealed record NotesResponse(List<NotesVersion>? Versions);

    private sealed record NotesVersion(string? Version, string? Date, List<string>? Items);
}
