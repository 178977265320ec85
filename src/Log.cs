using System.IO;

namespace HubDesktop;

// Minimal diagnostics file. A tray app has no console, so anything that needs to be traceable goes here.
internal static class Log
{
    private static readonly object Gate = new();
    private static string? _path;
    public static string? FilePath => _path;

    /// <summary>Last <paramref name="lines" /> lines of the log, newest last.
    /// Reads only the last 64 KB of the file on purpose: the log rotates at ~1 MB, and 64 KB of tail is
    /// ample for a few hundred lines.</summary>
    public static IReadOnlyList<string> Tail(int lines)
    {
        // Before Init succeeds, or after it fails, there is no file and the tail is empty.
        if (_path is null) return [];
        lock (Gate)
        {
            try
            {
                // ReadWrite and Delete sharing let the read run while the file is open elsewhere
                // for writing or being moved.
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                const long Window = 65536;
                if (fs.Length > Window) fs.Seek(-Window, SeekOrigin.End);
                using var reader = new StreamReader(fs);
                // A partial first line in the window is not dropped, just possibly short.
                var all = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
                // When the file holds fewer lines than asked, all of them are returned; asking 50
                // from 30 skips 0.
                return all.Skip(Math.Max(0, all.Count - lines)).ToList();
            }
            catch { return []; }
        }
    }

    // `fileName` lets a caller log to a file other than app.log.
    public static void Init(string dataDir, string fileName = "app.log")
    {
        try
        {
            // The data folder is created here, so logging works even on a first run in a new
            // --data-dir.
            Directory.CreateDirectory(dataDir);
            _path = Path.Combine(dataDir, fileName);
            var info = new FileInfo(_path);
            // Once the log passes 1 MB it is moved to <name>.old.log, replacing any earlier copy, so the
            // file stays bounded while the previous trace survives one rotation.
            if (info.Exists && info.Length > 1_000_000)
                File.Move(_path, Path.Combine(dataDir, Path.GetFileNameWithoutExtension(fileName) + ".old.log"), overwrite: true);
        }
        catch { _path = null; }
    }

    public static void Info(string message) => Write("info", message);

    public static void Error(string what, Exception ex) => Write("error", $"{what}: {ex}");

    private static void Write(string level, string message)
    {
        if (_path is null) return;
        // The shared lock keeps appends from different threads from interleaving and keeps Tail
        // from reading a half-written line.
        lock (Gate)
        {
            // Timestamps are local time.
            try { File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}"); }
            catch { /* diagnostics must never take the app down */ }
        }
    }
}
