using System.IO;
using System.Text.Json;

namespace HubDesktop;

/// <summary>A page in a window of its own, run by the browser host and addressed by the page's id:
/// messages go to it as "window-post" and come back as "page". The page's HTML is an embedded resource
/// of this assembly.</summary>
internal abstract class PageWindow
{
    private readonly BrowserHost _browser;
    private readonly string _id;
    private bool _closed;

    protected readonly HubApp App;

    protected PageWindow(HubApp app, string id)
    {
        App = app;
        _browser = app.Browser;
        _id = id;
        // Every window subscribes to all browser events and filters by its own id in
        // OnBrowserEvent.
        _browser.EventReceived += OnBrowserEvent;
        // A browser disconnect counts as a close, since the window can't outlive its host.
        _browser.Disconnected += OnClosed;
    }

    /// <summary>Opens the embedded page as a window of the given size.</summary>
    public void Open(string resource, string title, int width, int height, bool resizable = false,
        int minWidth = 0, int minHeight = 0, object? media = null, object? relative = null)
    {
        // The resource name must exist in this assembly; if it doesn't, the stream is null and the
        // read throws.
        using var stream = typeof(PageWindow).Assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        // The browser is started before sending, so window-open reaches a running host.
        _browser.Start();
        // Called before opening or focusing so the window is allowed to come to the front.
        _browser.AllowForeground();
        _browser.Send(new
        {
            cmd = "window-open", id = _id, html = reader.ReadToEnd(), title, width, height,
            resizable, minWidth, minHeight, media,
            relative,
        });
    }

    public void Focus()
    {
        _browser.AllowForeground();
        _browser.Send(new { cmd = "window-focus", id = _id });
    }

    /// <summary>Asks the browser host to close the window.</summary>
    public void Close() => _browser.Send(new { cmd = "window-close", id = _id });

    /// <summary>Sends a message to the page.</summary>
    protected void Post(object message) => _browser.Send(new
    {
        cmd = "window-post", id = _id, json = JsonSerializer.Serialize(message),
    });

    protected abstract void OnMessage(JsonElement message);

    private void OnBrowserEvent(string ev, JsonElement m)
    {
        // Events name their window by "id" or by "win".
        if ((m.TryGetProperty("id", out var mid) && mid.ValueKind == JsonValueKind.String
             ? mid.GetString()
             : m.TryGetProperty("win", out var pw) && pw.ValueKind == JsonValueKind.String ? pw.GetString() : null) != _id)
            return;
        if (ev == "window-closed") { OnClosed(); return; }
        // Only "page" events with a string "json" payload are passed on; anything else for this id
        // is ignored.
        if (ev != "page" || !m.TryGetProperty("json", out var p) || p.GetString() is not { } json) return;
        // The document is disposed after OnMessage, so the element must not be kept past the call.
        // Parse and handler errors are logged, not rethrown.
        try { using var doc = JsonDocument.Parse(json); OnMessage(doc.RootElement); }
        catch (Exception ex) { Log.Error(_id + " window message", ex); }
    }

    private void OnClosed()
    {
        // Guards against running twice when both window-closed and Disconnected fire.
        if (_closed) return;
        _closed = true;
        // Unsubscribing drops the host's references to this window.
        _browser.EventReceived -= OnBrowserEvent;
        _browser.Disconnected -= OnClosed;
        OnClosing();
        Closed?.Invoke();
    }

    /// <summary>The window is gone for whatever reason.</summary>
    public event Action? Closed;

    /// <summary>Called once when the window is gone, before Closed.</summary>
    protected virtual void OnClosing() { }
}
