using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace HubDesktop;

/// <summary>
///   Runs the desktop app as a Chrome "native messaging" host, so the extension can hand YouTube
///   links to it. Chrome starts the host itself when the extension connects - explicitly by
///   <see cref="HostName"/>, which is why the one exception to this app's single-instance guard is
///   recognised by the chrome-extension:// origin in its arguments.
/// </summary>
internal static class NativeMessaging
{
    public const string HostName = "net.ixnefen.hub";

    /// <summary>The extension's ID, which is what Chrome checks before letting it in.</summary>
    public const string ExtensionId = "EXTENSION_ID_PLACEHOLDER";

    /// <summary>
    /// Any argument with that prefix counts, in any letter case.
    /// </summary>
    public static bool IsHostLaunch(string[] args) =>
        Array.Exists(args, a => a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase));

    /// <summary>Points each Chromium browser at this app, so whichever one is installed finds it.</summary>
    public static void Register(LaunchOptions options)
    {
        if (options.IsCustomDataDir) return; // test instances mustn't grab the production app's hand-off

        try
        {
            var dir = Path.Combine(options.DataDir, "native-messaging");
            Directory.CreateDirectory(dir);

            // Chrome runs the manifest's path and adds its own arguments. The batch file forwards
            // all of them (%*), and the quotes cover spaces in the exe path.
            var exe = Environment.ProcessPath!;
            var cmd = Path.Combine(dir, "hub-host.bat");
            // It is rewritten on every run, so it always points at the current exe.
            File.WriteAllText(cmd, "@echo off\r\n\"" + exe + "\" %*\r\n", Encoding.ASCII);

            var manifest = Path.Combine(dir, HostName + ".json");
            var body = new Dictionary<string, object?>
            {
                ["name"] = HostName,
                ["description"] = "AC-Server Hub",
                ["path"] = cmd,
                ["type"] = "stdio",
                ["allowed_origins"] = new[] { "chrome-extension://" + ExtensionId + "/" },
            };
            File.WriteAllText(manifest, JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = true }));

            foreach (var key in BrowserKeys)
            {
                using var reg = Registry.CurrentUser.CreateSubKey(key + "\\" + HostName, true);
                // The value is written only when it differs, which avoids a registry write on
                // every start.
                if (reg.GetValue(null) as string != manifest) reg.SetValue(null, manifest);
            }
        }
        catch (Exception ex) { Log.Error("registering for the Chrome extension", ex); }
    }

    /// <summary>Turns the Chrome extension off: no more messages from it will reach the app.</summary>
    public static void Unregister()
    {
        // With false, a missing key isn't an error. Each browser is tried on its own, so one
        // failure doesn't skip the rest.
        foreach (var key in BrowserKeys)
            try { Registry.CurrentUser.DeleteSubKeyTree(key + "\\" + HostName, false); }
            catch (Exception ex) { Log.Error("removing the Chrome extension registration", ex); }
    }

    /// <summary>
    ///   One run of the host: read Chrome's message from stdin, do what it asked, write the reply
    ///   to stdout - Chrome connects again for the next thing.
    /// </summary>
    public static int RunHost(string[] args)
    {
        var dataIx = Array.FindIndex(args, a => a.Equals("--data-dir", StringComparison.OrdinalIgnoreCase));
        // A trailing --data-dir with no value falls back to the default directory.
        var dataDir = dataIx >= 0 && dataIx + 1 < args.Length ? Path.GetFullPath(args[dataIx + 1]) : LaunchOptions.DefaultDataDir;
        Log.Init(dataDir, "app.log");

        using var stdout = Console.OpenStandardOutput();
        try
        {
            using var stdin = Console.OpenStandardInput();
            using var msg = JsonDocument.Parse(ReadMessage(stdin));
            WriteMessage(stdout, Handle(msg.RootElement, dataDir, customDataDir: dataIx >= 0));
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("message from the Chrome extension", ex);
            // Best effort: stdout may already be gone, and the exit code still reports the
            // failure.
            try { WriteMessage(stdout, new { ok = false, error = ex.Message }); } catch { }
            return 1;
        }
    }

    private static object Handle(JsonElement message, string dataDir, bool customDataDir)
    {
        // A non-string "type" throws here, and RunHost turns that into an error reply.
        var type = message.TryGetProperty("type", out var t) ? t.GetString() : null;
        switch (type)
        {
            case "ping":
                return new { ok = true, version = UpdateChecker.CurrentVersionText };

            case "open-youtube":
                var url = message.TryGetProperty("url", out var u) ? u.GetString() : null;
                if (!IsYouTubeLink(url, out var link))
                    return new { ok = false, error = "That isn't a YouTube link." };

                Log.Info("the Chrome extension sent a YouTube link");
                // A running app takes the link directly. Otherwise a new instance is started, and
                // it keeps any custom data dir.
                if (SingleInstance.TrySend(dataDir, "youtube " + link)) return new { ok = true };

                // The app isn't running: start it with the link.
                var args = "--open-youtube \"" + link + "\"" + (customDataDir ? " --data-dir \"" + dataDir + "\"" : "");
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args) { UseShellExecute = true });
                return new { ok = true, started = true };

            default:
                return new { ok = false, error = "Unknown request." };
        }
    }

    /// <summary>Only YouTube, and only as a plain web address.</summary>
    public static bool IsYouTubeLink(string? text, out string link)
    {
        link = "";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http")) return false;

        var host = uri.Host.ToLowerInvariant();
        // The dot in ".youtube.com" stops hosts such as "notyoutube.com" from passing.
        if (host != "youtu.be" && host != "youtube.com" && !host.EndsWith(".youtube.com", StringComparison.Ordinal))
            return false;

        link = uri.AbsoluteUri;
        // Over 2048 characters is rejected, even though link has already been set.
        return link.Length <= 2048;
    }

    private static readonly string[] BrowserKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts",
        @"Software\Microsoft\Edge\NativeMessagingHosts",
        @"Software\Chromium\NativeMessagingHosts",
    ];

    /// <summary>Chrome's framing: a 32-bit native-endian length, then that many bytes of JSON.</summary>
    private static byte[] ReadMessage(Stream input)
    {
        var lengthBytes = ReadExactly(input, 4);
        // Native byte order is correct because Chrome runs on the same machine. Zero, negative or
        // over-64 KiB lengths are refused before any allocation.
        var length = BitConverter.ToInt32(lengthBytes, 0);
        if (length is <= 0 or > 64 * 1024) throw new InvalidDataException($"Unexpected message length {length}.");
        return ReadExactly(input, length);
    }

    private static byte[] ReadExactly(Stream input, int count)
    {
        var buffer = new byte[count];
        var done = 0;
        while (done < count)
        {
            var n = input.Read(buffer, done, count - done);
            // A zero-byte Read means end of stream, so a short message can't loop forever.
            if (n == 0) throw new EndOfStreamException("The browser closed the connection.");
            done += n;
        }
        return buffer;
    }

    private static void WriteMessage(Stream output, object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // The reply uses the same native-endian 32-bit prefix that ReadMessage expects.
        output.Write(BitConverter.GetBytes(body.Length));
        output.Write(body);
        output.Flush();
    }
}
