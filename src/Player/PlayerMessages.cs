/*
 * Turns JSON messages from the HUB wrapper into player requests and commands. Every client value
 * is checked or clamped on the way in. ParseOpen builds the full open request and hands the nested
 * "tracks", "subs", "quality", "segments" and "trickplay" objects to the parsers below. Any server
 * path is accepted only through ServerLink or SubFileFrom, which keep the same host and scheme as
 * the video URL. ApplyCommand sends later messages to a live window. The Str, Num and Bool helpers
 * return null or false on any shape mismatch, so a malformed field just drops out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace HubDesktop.Player;

/// <summary>Protocol helpers shared by the player and the HUB wrapper.</summary>
internal static class PlayerMessages
{
    /// <summary>Build an OpenRequest from an "open" message, clamping client-supplied values.</summary>
    public static PlayerWindow.OpenRequest ParseOpen(JsonElement msg, string playUrl, string serverUrl,
        bool local, bool home = false)
    {
        // Only the first 64 track entries are read, and entries without a numeric "aid" or with an
        // empty label are skipped. The cast to int truncates, so an aid of 2.7 becomes 2, and
        // labels are cut to 120 characters.
        var audio = new List<(int id, string label)>();
        if (msg.TryGetProperty("tracks", out var tr) && tr.ValueKind == JsonValueKind.Array)
            foreach (var t in tr.EnumerateArray().Take(64))
            {
                if (Num(t, "aid") is not { } id) continue;
                var label = Str(t, "label");
                if (!string.IsNullOrEmpty(label)) audio.Add(((int)id, Cap(label!)));
            }
        // Up to 64 subtitle entries; each is resolved against serverUrl and dropped unless it
        // stays on that host.
        var subtitles = new List<PlayerWindow.SubFile>();
        if (msg.TryGetProperty("subs", out var su) && su.ValueKind == JsonValueKind.Array)
            foreach (var s in su.EnumerateArray().Take(64))
                if (SubFileFrom(s, serverUrl) is { } f) subtitles.Add(f);
        var sl = Str(msg, "subLang");
        // A missing "subLang" gives null, an empty string stays empty (kept apart from missing),
        // and anything else must look like a language code. For example, "pt-BR" is kept but
        // "en_US" becomes null.
        string? subLang = sl is null ? null : (sl.Length == 0 || IsLanguageCode(sl) ? sl : null);

        // The title falls back to a fixed text. "sound" is "receiver" only for that exact string
        // and "pc" otherwise. A volume of 1.5 is clamped to 1.0, and a zero or negative bitrate
        // becomes null.
        return new PlayerWindow.OpenRequest(playUrl,
            Str(msg, "title") ?? "AC-Server Hub", Str(msg, "subtitle"),
            Num(msg, "start") ?? 0, Bool(msg, "paused"),
            Num(msg, "audio") is { } a ? (int)a : null,
            Str(msg, "sound") == "receiver" ? "receiver" : "pc",
            Num(msg, "session") ?? 0,
            audio, Bool(msg, "next"), Num(msg, "volume") is { } vo ? Math.Clamp(vo, 0.0, 1.0) : null,
            Num(msg, "bitrate") is { } bi && bi > 0 ? bi : null,
            Bool(msg, "room"), subtitles, subLang, Bool(msg, "subsOnline"),
            Str(msg, "hdr") is { Length: > 0 } hdr ? Cap(hdr) : null)
        {
            // Segments and trickplay are either parsed inline or, when "pending" is true, reduced
            // to a same-host URL to fetch later, so at most one of each pair is set. Buffer needs
            // both numbers, FileId must be 1–40 characters, and Route keeps only the three listed
            // values.
            ServerUrl = serverUrl, Local = local, Home = home,
            Live = Bool(msg, "live"),
            Duration = Num(msg, "duration") is { } du && du > 0 ? du : null,
            Quality = msg.TryGetProperty("quality", out var qu) ? ParseQuality(qu) : null,
            FileId = Str(msg, "fileId") is { Length: > 0 and <= 40 } fid ? fid : null,
            Segments = msg.TryGetProperty("segments", out var se) && !Bool(se, "pending")
                ? ParseSegments(se) : null,
            SegmentsUrl = msg.TryGetProperty("segments", out var ss) && Bool(ss, "pending")
                ? ServerLink(Str(ss, "url"), serverUrl) : null,
            Trickplay = msg.TryGetProperty("trickplay", out var tp) && !Bool(tp, "pending")
                ? ParseTrickplay(tp, serverUrl) : null,
            TrickplayUrl = msg.TryGetProperty("trickplay", out var tpu) && Bool(tpu, "pending")
                ? ServerLink(Str(tpu, "url"), serverUrl) : null,
            Buffer = msg.TryGetProperty("buffer", out var bf)
                && Num(bf, "limit") is { } bl && Num(bf, "resume") is { } bre
                ? new PlayerWindow.BufferLimit(bl, bre) : null,
            Route = Str(msg, "route") is "LAN" or "Direct" or "Cloudflare"
                ? Str(msg, "route") : null,
        };
    }

    /// <summary>Intro and credits ranges, or null if neither is usable. An absurd range is dropped
    /// rather than sending the viewer to a spot the encode never had.</summary>
    public static PlayerWindow.SegmentsInfo? ParseSegments(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var intro = Segment("intro"); var credits = Segment("credits");
        // One usable range is enough; the other side of the result may be null.
        return intro is not null || credits is not null ? new(intro, credits) : null;

        PlayerWindow.Segment? Segment(string name)
        {
            if (!e.TryGetProperty(name, out var s) || s.ValueKind != JsonValueKind.Object) return null;
            if (Num(s, "start") is not { } a || Num(s, "end") is not { } b) return null;
            // The end must lie more than 1 past the start and below 1000000. For example, start 10
            // with end 11 is rejected, while end 11.5 is accepted.
            return a >= 0 && b > a + 1 && b < 1000000 ? new(a, b) : null;
        }
    }

    /// <summary>Sprite sheet of seek preview thumbnails, or null if the field is missing or malformed -
    /// anything outside the valid shape is dropped rather than guessed at.</summary>
    public static PlayerWindow.TrickplayInfo? ParseTrickplay(JsonElement e, string serverUrl)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Each dimension is range-checked as a double, and fractional values that pass are
        // truncated by the int casts at the end.
        if (Num(e, "interval") is not { } interval || interval < 0.5 || interval > 600) return null;
        if (Num(e, "width") is not { } w || w < 16 || w > 1920) return null;
        if (Num(e, "height") is not { } h || h < 9 || h > 1080) return null;
        if (Num(e, "columns") is not { } columns || columns < 1 || columns > 100) return null;
        if (Num(e, "rows") is not { } rows || rows < 1 || rows > 100) return null;
        if (!e.TryGetProperty("sheets", out var sheets) || sheets.ValueKind != JsonValueKind.Array) return null;

        // At most 2000 sheets are read. A non-string or off-host entry becomes null, and one null
        // rejects the whole sheet set below.
        var urls = sheets.EnumerateArray().Take(2000)
            .Select(s => s.ValueKind == JsonValueKind.String ? ServerLink(s.GetString(), serverUrl) : null)
            .ToList();

        if (urls.Count == 0 || urls.Any(u => u is null)) return null;
        // A positive "tiles" is capped at the sheet capacity. With 3 sheets of 10×10, capacity is
        // 300, so 450 becomes 300; when "tiles" is absent, the result is 300 as well.
        var tiles = Num(e, "tiles") is { } t && t > 0
            ? (int)Math.Min(t, urls.Count * columns * rows)
            : urls.Count * (int)columns * (int)rows;

        return new(interval, (int)w, (int)h, (int)columns, (int)rows, tiles,
            urls.Select(u => u!).ToList());
    }

    /// <summary>The server's own path on a file it hands us, made absolute - only when it is on the same
    /// host and scheme as the video stream. Anything else is rejected rather than fetched.</summary>
    public static string? ServerLink(string? url, string videoUrl)
    {
        if (url is not { Length: > 0 }
            || !Uri.TryCreate(videoUrl, UriKind.Absolute, out var video)
            || !Uri.TryCreate(video, url, out var link)
            || link.Host != video.Host || link.Scheme != video.Scheme) return null;
        return link.AbsoluteUri;
    }

    /// <summary>The server's advertised quality menu, or null for none.</summary>
    public static PlayerWindow.QualityInfo? ParseQuality(JsonElement q)
    {
        // Without an "options" array the whole menu is null, even if "custom" or "current" are
        // present.
        if (q.ValueKind != JsonValueKind.Object || !q.TryGetProperty("options", out var arr)
            || arr.ValueKind != JsonValueKind.Array) return null;
        var options = new List<PlayerWindow.QualityOption>();
        foreach (var o in arr.EnumerateArray().Take(40))
        {
            // At most 40 options are read. An option is skipped unless its id is 1–60 characters
            // and its size 1–20.
            if (Str(o, "id") is not { Length: > 0 and <= 60 } id
                || Str(o, "size") is not { Length: > 0 and <= 20 } size) continue;
            options.Add(new(id, size, Str(o, "tier") is { Length: > 0 } tier ? Cap(tier) : null,
                Num(o, "mbps") is { } mb && mb > 0 ? mb : null,
                Str(o, "codec") is { Length: > 0 } codec ? Cap(codec) : null,
                Bool(o, "hdr"))
            {
                // Math.Round uses banker's rounding by default, so 2.5 becomes 2. Values outside
                // the limits become null rather than being clamped.
                VideoKbps = Num(o, "videoKbps") is { } vk && vk > 0 && vk < 1000000
                    ? (int)Math.Round(vk) : null,
                AudioKbps = Num(o, "audioKbps") is { } ak && ak > 0 && ak < 100000
                    ? (int)Math.Round(ak) : null,
            });
        }
        // The custom range needs a minimum of at least 1, a maximum above the minimum, and a
        // maximum below 1000000. For example, 500.4..8000 becomes (500, 8000).
        var customRange = q.TryGetProperty("custom", out var custom)
            && custom.ValueKind == JsonValueKind.Object
            && Num(custom, "minKbps") is { } lo && Num(custom, "maxKbps") is { } hi
            && lo >= 1 && hi > lo && hi < 1000000
                ? new PlayerWindow.CustomRange((int)Math.Round(lo), (int)Math.Round(hi))
                : null;
        return new(Str(q, "current"), options, Str(q, "problem") is { Length: > 0 } p ? Cap(p) : null,
            customRange);
    }

    /// <summary>A subtitle entry from the server's manifest - only a path on the server's own host is
    /// accepted, so it can never be steered away to anything else.</summary>
    public static PlayerWindow.SubFile? SubFileFrom(JsonElement s, string videoUrl)
    {
        // Uses the same host-and-scheme check as ServerLink, applied to the entry's "url".
        if (Str(s, "url") is not { Length: > 0 } url
            || !Uri.TryCreate(videoUrl, UriKind.Absolute, out var video)
            || !Uri.TryCreate(video, url, out var sub)
            || sub.Host != video.Host || sub.Scheme != video.Scheme) return null;
        // An invalid or missing language becomes an empty string, and a missing title defaults
        // before it is capped.
        var lang = Str(s, "lang");
        return new(sub.AbsoluteUri, Cap(Str(s, "title") ?? "Subtitles"),
            lang is not null && IsLanguageCode(lang) ? lang : "");
    }

    /// <summary>
    /// Only ASCII letters and hyphens, 2 to 8 characters long; digits and underscores fail.
    /// </summary>
    private static bool IsLanguageCode(string s) =>
        s.Length is >= 2 and <= 8 && s.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-');
    /// <summary>
    /// Truncates to the first 120 UTF-16 code units.
    /// </summary>
    private static string Cap(string s) => s.Length <= 120 ? s : s[..120];

    /// <summary>Act on a command from the wrapper: a HUB button, a subtitle change, or a file-menu
    /// entry.</summary>
    public static void ApplyCommand(PlayerWindow? window, JsonElement msg)
    {
        var cmd = Str(msg, "cmd");
        // "close" needs only a non-null window and skips the IsDisposed check that the other
        // branches apply.
        if (cmd == "close") { window?.Close(); return; }
        if (cmd == "quality")
        {
            // Null is a real answer here (the server withdrew the whole menu) and must reach the
            // handler, not be swallowed by the generic path below.
            if (window is not null && !window.IsDisposed)
                window.SetQuality(msg.TryGetProperty("quality", out var q) ? ParseQuality(q) : null);
            return;
        }
        if (cmd == "buffer")
        {
            // Both numbers are required. The resume value is passed as invariant-culture text, so
            // 2.5 is sent as "2.5" and never "2,5".
            if (window is not null && !window.IsDisposed && Num(msg, "limit") is { } bl && Num(msg, "resume") is { } br)
                window.Command("buffer", bl, br.ToString(CultureInfo.InvariantCulture));
            return;
        }
        // Any other command goes through unchanged with its optional "value" and "text", and the
        // window decides what it means.
        if (cmd is not null && window is not null && !window.IsDisposed)
            window.Command(cmd, Num(msg, "value"), Str(msg, "text"));
    }

    /// <summary>
    /// Returns null when the element is not an object, the key is missing, or the value is not a
    /// JSON string.
    /// </summary>
    public static string? Str(JsonElement m, string n) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>
    /// Non-number values and non-finite doubles both give null, so callers never see NaN or
    /// infinity.
    /// </summary>
    public static double? Num(JsonElement m, string n) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    public static bool Bool(JsonElement m, string n) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}
