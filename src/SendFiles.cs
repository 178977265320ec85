using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace HubDesktop;

// Used when files are handed to the app from Explorer.
// It holds the files until the web page has answered with its send destinations.
internal sealed class SendFiles
{
    public const int MaxFiles = 500;
    private readonly HubApp _app;
    private readonly List<string> _files = new();
    private SendWindow _window;
    /// <summary>
    /// Each Add restarts this 700 ms wait, so a selection that arrives in several calls opens only
    /// one window.
    /// </summary>
    private readonly System.Windows.Forms.Timer _gather = new() { Interval = 700 };
    private int _skippedFolders;

    public SendFiles(HubApp app)
    {
        _app = app;
        _gather.Tick += (_, _) => { _gather.Stop(); ShowWindow(); };
    }

    public IReadOnlyList<string> Files => _files;
    public int SkippedFolders => _skippedFolders;
    public JsonElement? Targets { get; private set; }

    // A big selection doesn't arrive as one call, so gather for a moment before showing the window.
    public void Add(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            string full;
            // Surrounding spaces and quotes are trimmed first. A path GetFullPath rejects is
            // skipped.
            try { full = Path.GetFullPath(path.Trim().Trim('"')); } catch { continue; }
            if (Directory.Exists(full)) { _skippedFolders++; continue; }
            if (!File.Exists(full)) continue;
            // Paths are compared case-insensitively, so the same file given twice is listed once.
            if (_files.Contains(full, StringComparer.OrdinalIgnoreCase)) continue;
            // Files beyond MaxFiles are dropped without notice. Folders are only counted, so the
            // window can say they were left out.
            if (_files.Count < MaxFiles) _files.Add(full);
        }
        _window?.PostState();
        _gather.Stop();
        _gather.Start();
    }

    public void Remove(int index)
    {
        if (index >= 0 && index < _files.Count) _files.RemoveAt(index);
        if (_files.Count == 0) _window?.Close(); else _window?.PostState();
    }

    private void ShowWindow()
    {
        // The window also opens when only folders were given, so the user sees why nothing was
        // taken.
        if (_files.Count == 0 && _skippedFolders == 0) return;
        if (_window != null) { _window.Focus(); _window.PostState(); return; }

        // A fresh set of files always asks the page again rather than reusing old targets.
        Targets = null;
        var window = new SendWindow(_app, this);
        _window = window;
        window.Closed += () =>
        {
            // A window that closes after a newer one has replaced it must not clear the newer
            // window's files.
            if (!ReferenceEquals(_window, window)) return;
            _window = null;
            _files.Clear();
            _skippedFolders = 0;
        };
        window.Open();
        AskForTargets();
    }

    public void AskForTargets() => _app.Main.PostSendTargetsRequest();

    public void OnPageTargets(JsonElement msg) { Targets = msg.Clone(); _window?.PostState(); }

    // Called by the window. Returns null on success, otherwise the text to show the user.
    public async System.Threading.Tasks.Task<string> SendAsync(Dictionary<string, object> target)
    {
        // Files may have been deleted since they were added. Only the ones still there are sent.
        var exists = _files.Where(File.Exists).ToList();
        if (exists.Count == 0) return "Those files aren't there any more.";
        var error = await _app.Main.SendFilesToPageAsync(exists, target, true);
        // The window closes only on success, so after an error the user can try again. Files added
        // while this send went stay listed, and the window with them.
        if (error == null)
        {
            Log.Info($"sent {exists.Count} file(s) from Explorer to {target["kind"]}");
            _files.RemoveAll(f => exists.Contains(f) || !File.Exists(f));
            if (_files.Count == 0) _window?.Close(); else _window?.PostState();
        }
        return error;
    }
}
