/*
 * Serves the send window: it takes the page's messages (ready, remove, open-hub, targets, send),
 * hands file edits, contact lookups and the send itself to the shared SendFiles, and answers each
 * change by posting a full "state" snapshot. The _sending and _error fields are the only state
 * kept here and travel to the page with each snapshot.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HubDesktop;

/// <summary>
/// Send-to-contact popup: the list of files to send and the contacts to send them to. React
/// renders it in the HTML-built "send" window (see PageWindow and JS bridge).
/// </summary>
internal sealed class SendWindow : PageWindow
{
    private readonly SendFiles _send;
    private bool _sending;
    private string? _error;

    public SendWindow(HubApp app, SendFiles send) : base(app, "send") { _send = send; }

    public void Open() => Open("send.html", "Send to AC-Server Hub", 500, 580, resizable: false);

    /// <summary>
    /// Async void, so each await resumes on the window's thread and the page only learns the
    /// outcome from the next PostState.
    /// </summary>
    protected override async void OnMessage(JsonElement msg)
    {
        switch (msg.TryGetProperty("type", out var tEl) ? tEl.GetString() : null)
        {
            case "ready":
                PostState();
                break;
            case "remove":
                // Ignored unless "index" is a JSON integer that fits an int.
                if (msg.TryGetProperty("index", out var rEl) && rEl.TryGetInt32(out var idx)) _send.Remove(idx);
                break;
            case "open-hub":
                App.Main.ShowFromTray();
                break;
            case "targets":
                _send.AskForTargets();
                break;
            case "send":
                // A second send that arrives while one is still awaiting is dropped rather than
                // queued.
                if (_sending) break;
                var kind = msg.TryGetProperty("kind", out var kEl) && kEl.ValueKind == JsonValueKind.String ? kEl.GetString() : null;
                var user = msg.TryGetProperty("username", out var uEl) && uEl.ValueKind == JsonValueKind.String ? uEl.GetString() : null;
                // Only the three known kinds pass, and "contact" also needs a username of 1 to 64
                // characters: "shared" with no username goes through, while "contact" with "" is
                // ignored.
                if ((kind == "contact" || kind == "shared" || kind == "music") && (kind != "contact" || user is { Length: > 0 and <= 64 }))
                {
                    var request = new Dictionary<string, object> { ["kind"] = kind! };
                    if (kind == "contact") request["username"] = user!;
                    _sending = true;
                    _error = null;
                    // Posted before the await so the page shows the send as under way and cleared
                    // of the old error.
                    PostState();
                    // Whatever SendAsync returns becomes the shown error, and a thrown exception's
                    // message takes its place.
                    try { _error = await _send.SendAsync(request); }
                    catch (Exception ex) { _error = ex.Message; }
                    _sending = false;
                    PostState();
                }
                break;
        }
    }

    public void PostState()
    {
        var files = _send.Files.Select(f =>
        {
            long size = 0;
            // A file that can no longer be read is listed with size 0 instead of breaking the
            // snapshot.
            try { size = new FileInfo(f).Length; } catch { /* gone - the send rejects it */ }
            return new { name = Path.GetFileName(f), size, isMedia = f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".flac", StringComparison.OrdinalIgnoreCase) };
        }).ToList();
        Post(new
        {
            type = "state",
            files,
            skipped = _send.SkippedFolders,
            maxSize = SendFiles.MaxFiles,
            serverReady = App.Main.PageReady, // without a connection there is nobody to send to
            users = _send.Targets,
            sending = _sending,
            error = _error,
        });
    }
}
