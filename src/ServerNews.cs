using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HubDesktop;

// Announcements to users, served as a small JSON file under downloads/ on the server and
// fetched anonymously. A missing file is normal (no news yet).
internal sealed class ServerNews : IDisposable
{
    /// <summary>
    /// One client is shared by both news streams. A fetch that hangs is given up after 20 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HubApp _app;
    private readonly System.Threading.Timer _timer;
    private bool _buttonShown;
    private readonly string _file;           // which stream's file: announcements or android
    private readonly bool _android;

    public sealed record Entry(string Id, DateTimeOffset? Time, string Date, string Title, IReadOnlyList<string> Items);

    public IReadOnlyList<Entry> Entries { get; private set; } = Array.Empty<Entry>();
    public bool Loaded { get; private set; }
    public event Action Changed;

    // Both streams share the file format and this class. The Android app's feed is a separate
    // file whose seen-marker is kept on its own (AndroidNewsSeen) so opening one doesn't
    // silence the other.
    public ServerNews(HubApp app, string file = "ACServerHubServerNews.json", bool android = false)
    { _app = app; _file = file; _android = android; _timer = new System.Threading.Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5)); }

    // The button is only about news from the last day that people haven't seen – clicking it
    // (via MarkSeen) is the dismissal.
    public bool ShowButton
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            DateTimeOffset? seen = Seen;
            return Entries.Any(e =>
                e.Time is { } t &&
                now - t < TimeSpan.FromHours(24) && t <= now.AddMinutes(10) &&
                (seen is not { } s || t > s));
        }
    }

    // The newest unseen time – only while there's something for the button to be about.
    public DateTimeOffset? NewestUnseen
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            DateTimeOffset? seen = Seen;
            // Unlike ShowButton, the search below has no 24-hour limit. Once the button shows, an
            // older unseen entry can also be the answer.
            if (!ShowButton) return null;
            return Entries.Where(e =>
                    e.Time is { } t &&
                    t <= now.AddMinutes(10) &&
                    (seen is not { } s || t > s))
                .Select(e => e.Time).Max();
        }
    }

    private DateTimeOffset? Seen
    {
        get => _android ? _app.Settings.AndroidNewsSeen : _app.Settings.ServerNewsSeen;
        set { if (_android) _app.Settings.AndroidNewsSeen = value; else _app.Settings.ServerNewsSeen = value; }
    }

    // Marks everything up to the newest entry as seen, but never later than now, so an entry
    // dated in the future doesn't count as seen ahead of time.
    public void MarkSeen()
    {
        // Entries without a time are ignored. If none has a time, the seen-marker stays as it is.
        var newest = Entries.Select(e => e.Time).Where(t => t.HasValue).Max();
        if (newest is null) return;
        var seen = Seen;
        // The marker only moves forward, never back.
        if (seen is { } s && s >= newest) return;
        Seen = newest > DateTimeOffset.UtcNow ? DateTimeOffset.UtcNow : newest;
        _app.Settings.Save();
        Publish();
    }

    public async Task RefreshAsync()
    {
        try
        {
            // The query changes once a minute, so a cache can return a copy at most about a minute
            // old. Example: 125 s after the epoch gives t=2.
            using var response = await Http.GetAsync(new Uri(_app.Settings.ServerUri, $"downloads/{_file}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60}")).ConfigureAwait(false);
            // A 404 means no news and clears the list. Any other failure keeps the last list.
            if (response.StatusCode == HttpStatusCode.NotFound) { Set(Array.Empty<Entry>()); return; }
            if (!response.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!doc.RootElement.TryGetProperty("updates", out var list) || list.ValueKind != JsonValueKind.Array) { return; }

            var entries = new List<Entry>();
            // At most 40 entries are read, with up to 30 items each. Entries without a usable id
            // are dropped.
            foreach (var item in list.EnumerateArray().Take(40))
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var id = Str(item, "id");
                if (id is not { Length: > 0 and <= 120 }) continue;
                // A time that doesn't parse becomes null. The entry is still listed but never
                // lights the button.
                DateTimeOffset? time = Str(item, "time") is { } ts && DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
                var items = item.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array
                    ? arr.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()).Where(s => s is { Length: > 0 and <= 2000 }).Take(30).ToList()
                    : new List<string>();
                entries.Add(new Entry(id, time, Cap(Str(item, "date"), 80), Cap(Str(item, "title"), 160), items));
            }
            Set(entries);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        catch (Exception ex) { Log.Error(_android ? "reading the Android app's news" : "reading the server's news", ex); }
    }

    private void Set(IReadOnlyList<ServerNews.Entry> entries)
    {
        // Time is not part of this comparison. A change only in an entry's time is picked up
        // through the ShowButton check below.
        var changed = !Loaded || entries.Count != Entries.Count
            || !entries.Select(e => e.Id + e.Date + e.Title + string.Concat(e.Items)).SequenceEqual(
                Entries.Select(e => e.Id + e.Date + e.Title + string.Concat(e.Items)));
        Entries = entries;
        Loaded = true;
        // This also publishes when the button state flips just because time passed, for example
        // when an entry becomes older than 24 hours.
        if (changed || ShowButton != _buttonShown) Publish();
    }

    /// <summary>
    /// Changed is raised through RunOnUi because the refresh runs on a timer thread.
    /// </summary>
    private void Publish() { _buttonShown = ShowButton; _app.RunOnUi(() => Changed?.Invoke()); }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Example: Cap("abcdef", 4) gives "abcd". Null and empty strings are returned unchanged.
    /// </summary>
    private static string? Cap(string? s, int max) => s is { Length: > 0 } && s.Length > max ? s[..max] : s;

    public void Dispose() => _timer.Dispose();
}
