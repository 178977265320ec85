using System.Drawing;
using System.Globalization;
using System.Text.Json;

namespace HubDesktop;

/// <summary>The colours of the theme in use, for what C# draws itself (the player's bars, the offline
/// page, the region picker) so it matches the page.</summary>
internal static class AppTheme
{
    /// <summary>CSS colours, as the page's themes give them.</summary>
    public sealed record Palette(string Bg, string BgElev, string Border, string Text, string TextDim,
        string Accent, string Accent2, string OnAccent);

    public sealed record Theme(string Id, string Name, string Group, string About, Palette Colors);

    /// <summary>The look the app has before the page has said which theme the account uses.</summary>
    public static readonly Theme Default = new("dark", "Dark", "Built in", "The app's own dark look.",
        new Palette("#15171c", "#1f2229", "#30343d", "#e8e9ed", "#9aa0ab", "#4f8cff", "#8b5cf6", "#ffffff"));

    public static Palette Colors { get; set; } = Default.Colors;

    public static Color ToColor(string css)
    {
        try { return ColorTranslator.FromHtml(css.Trim()); }
        catch (Exception) { return Color.Gray; }
    }

    /// <summary>a toward b by the share t (0..1).</summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
        (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
}

/// <summary>The signed-in account's theme and the catalog to choose from, as the page reports them
/// (its <c>theme</c> event); the choice itself is made in the page.</summary>
internal sealed class ThemeState
{
    public event Action? Changed;
    /// <summary>False while signed out: each account has its own theme.</summary>
    public bool CanChoose { get; private set; }
    public IReadOnlyList<AppTheme.Theme> Catalog { get; private set; } = [AppTheme.Default];
    public AppTheme.Theme Current { get; private set; } = AppTheme.Default;

    public void OnPage(JsonElement msg)
    {
        if (msg.TryGetProperty("catalog", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            var themes = list.Deserialize<List<AppTheme.Theme>>(HubApp.Json)?.Where(t => t?.Id != null && t.Colors != null).ToList();
            if (themes is { Count: > 0 }) Catalog = themes;
        }
        CanChoose = msg.TryGetProperty("canChoose", out var can) && can.ValueKind == JsonValueKind.True;
        var id = HubApp.Str(msg, "current");
        Current = Catalog.FirstOrDefault(t => t.Id == id) ?? Catalog[0];
        AppTheme.Colors = Current.Colors;
        Changed?.Invoke();
    }
}
