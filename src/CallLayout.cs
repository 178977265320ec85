/*
 * Validates and merges call-layout settings kept as JSON, checking each key against fixed lists of
 * known settings and allowed values. Merge applies a partial layout to a deep copy of the current
 * one, handling top-level settings itself and passing each style's settings to MergeStyle, while
 * SetChoice and SetSwitch handle single values. Clean passes a saved layout through Merge and
 * MergeStyle starting from nothing, which drops unknown keys and invalid values, and moves style
 * settings found at the top level into the active style. Reset builds a patch holding only the
 * current time as resetAt.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HubDesktop;

internal static class CallLayout
{
    // The call layout's settings and the values each one accepts.
    static readonly string[] Styles = { "focus", "spotlight", "grid", "classic" };

    /// <summary>
    /// Top-level settings that take one of a fixed set of strings; "layout" must name one of the
    /// four styles.
    /// </summary>
    static readonly Dictionary<string, string[]> GlobalChoices = new()
    {
        ["layout"] = Styles,
        ["fsMsgs"] = new[] { "popup", "badge", "none" },
    };
    /// <summary>
    /// Top-level settings that accept only true or false.
    /// </summary>
    static readonly string[] GlobalSwitches = { "remember", "dbl", "exitEnd", "keys" };

    /// <summary>
    /// Per-style settings, each limited to its listed strings.
    /// </summary>
    static readonly Dictionary<string, string[]> StyleChoices = new()
    {
        ["bar"] = new[] { "docked", "floating", "over" },
        ["yt"] = new[] { "docked", "floating", "closed" },
        ["music"] = new[] { "docked", "closed" },
        ["myPrev"] = new[] { "show", "hide", "cam" },
        ["theirPrev"] = new[] { "show", "hide" },
        ["prevSize"] = new[] { "s", "m", "l" },
        ["corner"] = new[] { "tl", "tr", "bl", "br" },
        ["stripSide"] = new[] { "right", "left", "bottom" },
        ["gridFit"] = new[] { "fit", "fill" },
        ["fsShows"] = new[] { "video", "previews" },
        ["fsBar"] = new[] { "auto", "always", "hidden" },
        ["chatPanel"] = new[] { "right", "left", "bottom", "tucked" },
        ["tmWhere"] = new[] { "tl", "tr", "bl" },
        ["tmStyle"] = new[] { "line", "panel" },
    };
    static readonly string[] StyleSwitches = { "labels", "timer", "tm", "ytAuto", "musicAuto" };
    /// <summary>
    /// The only names allowed inside a style's tmItems object, each with a boolean value.
    /// </summary>
    static readonly string[] TmItems = { "upV", "upA", "downV", "downA", "res", "fps", "codec", "rtt", "loss", "dot", "decoder", "route" };

    /// <summary>The saved layout with anything this program doesn't understand removed, or
    /// <see langword="null"/> when nothing is left. Style settings found at the top level go to the
    /// active style when it has none of its own.</summary>
    public static JsonObject? Clean(JsonObject? saved)
    {
        if (saved == null)
        {
            return null;
        }
        try
        {
            // Serializing and reparsing gives Merge a JsonElement to read; any failure along the
            // way makes Clean return null.
            using var doc = JsonDocument.Parse(saved.ToJsonString());
            // Both passes read the same root: Merge keeps the top-level settings, MergeStyle picks
            // up style settings. For {"layout":"grid","bar":"over"} the result is
            // {"layout":"grid","styles":{"grid":{"bar":"over"}}}.
            var cleaned = Merge(null, doc.RootElement);
            var style = MergeStyle(null, doc.RootElement);
            if (style.Count > 0)
            {
                // Without a valid layout the active style is taken to be "focus".
                var active = cleaned["layout"]?.GetValue<string>() ?? "focus";
                if (cleaned["styles"] is not JsonObject styles)
                {
                    cleaned["styles"] = styles = new JsonObject();
                }
                // An existing entry for the active style wins, and the top-level style settings
                // are then discarded.
                if (styles[active] == null)
                {
                    styles[active] = style;
                }
            }
            return cleaned.Count > 0 ? cleaned : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A new layout with a partial one applied: an unknown setting is left alone, a value
    /// that isn't allowed is ignored, and a null removes the setting.</summary>
    public static JsonObject Merge(JsonObject? current, JsonElement patch)
    {
        // Works on a deep copy so the caller's object is never changed; a patch that isn't an
        // object returns the copy unchanged.
        var result = current == null ? new JsonObject() : (JsonObject)current.DeepClone();
        if (patch.ValueKind != JsonValueKind.Object)
        {
            return result;
        }
        foreach (var prop in patch.EnumerateObject())
        {
            var key = prop.Name;
            var value = prop.Value;
            if (GlobalChoices.TryGetValue(key, out var choices))
            {
                SetChoice(result, key, value, choices);
            }
            else if (GlobalSwitches.Contains(key))
            {
                SetSwitch(result, key, value);
            }
            else if (key == "resetAt")
            {
                // Only a non-negative integer that fits in 64 bits is stored; anything else, null
                // included, leaves resetAt as it was.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var ms) && ms >= 0)
                {
                    result[key] = ms;
                }
            }
            else if (key == "styles")
            {
                if (value.ValueKind == JsonValueKind.Null)
                {
                    result.Remove("styles");
                }
                else if (value.ValueKind == JsonValueKind.Object)
                {
                    var styles = result["styles"] as JsonObject;
                    foreach (var sp in value.EnumerateObject())
                    {
                        // Unknown style names are skipped, and a null value removes that style's
                        // settings.
                        if (!Styles.Contains(sp.Name))
                        {
                            continue;
                        }
                        if (sp.Value.ValueKind == JsonValueKind.Null)
                        {
                            styles?.Remove(sp.Name);
                            continue;
                        }
                        // Each style is merged onto its existing settings; a style left empty is
                        // removed, and so is "styles" when no style remains. Patching
                        // {"grid":{"bar":"bogus"}} onto {"grid":{"bar":"floating"}} keeps
                        // "floating".
                        var merged = MergeStyle(styles?[sp.Name] as JsonObject, sp.Value);
                        if (styles == null)
                        {
                            result["styles"] = styles = new JsonObject();
                        }
                        if (merged.Count > 0)
                        {
                            styles[sp.Name] = merged;
                        }
                        else
                        {
                            styles.Remove(sp.Name);
                        }
                    }
                    if (styles != null && styles.Count == 0)
                    {
                        result.Remove("styles");
                    }
                }
            }
        }
        return result;
    }

    static JsonObject MergeStyle(JsonObject? current, JsonElement patch)
    {
        var result = current == null ? new JsonObject() : (JsonObject)current.DeepClone();
        if (patch.ValueKind != JsonValueKind.Object)
        {
            return result;
        }
        foreach (var prop in patch.EnumerateObject())
        {
            var key = prop.Name;
            var value = prop.Value;
            if (StyleChoices.TryGetValue(key, out var choices))
            {
                SetChoice(result, key, value, choices);
            }
            else if (StyleSwitches.Contains(key))
            {
                SetSwitch(result, key, value);
            }
            else if (key == "tmItems" && value.ValueKind == JsonValueKind.Object)
            {
                // Only an object value touches tmItems; entries with unknown names or non-boolean
                // values, null included, are ignored, and the object is created only for the first
                // valid entry.
                var items = result["tmItems"] as JsonObject;
                foreach (var item in value.EnumerateObject())
                {
                    if (TmItems.Contains(item.Name) && item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        if (items == null)
                        {
                            result["tmItems"] = items = new JsonObject();
                        }
                        items[item.Name] = item.Value.GetBoolean();
                    }
                }
            }
        }
        return result;
    }

    static void SetChoice(JsonObject target, string key, JsonElement value, string[] options)
    {
        // Null removes the setting; a string is stored only if it exactly matches an allowed
        // option, and any other value leaves the previous one in place.
        if (value.ValueKind == JsonValueKind.Null)
        {
            target.Remove(key);
            return;
        }
        if (value.ValueKind == JsonValueKind.String && options.Contains(value.GetString()))
        {
            target[key] = value.GetString();
        }
    }

    static void SetSwitch(JsonObject target, string key, JsonElement value)
    {
        // Null removes the switch, true or false sets it, and other kinds are ignored.
        if (value.ValueKind == JsonValueKind.Null)
        {
            target.Remove(key);
        }
        else if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            target[key] = value.GetBoolean();
        }
    }

    /// <summary>The patch that puts the layout back to its defaults, stamped with the current
    /// time as <c>resetAt</c>.</summary>
    public static JsonObject Reset() => new()
    {
        ["resetAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };
}
