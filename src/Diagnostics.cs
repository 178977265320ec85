using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using HubDesktop.Screenshots;

namespace HubDesktop;

/// <summary>What the tray menu's <b>Diagnostics</b> entries do: open the log folder, or put the app's
/// version, Windows version, displays, HDR capability and recent log lines on the clipboard - the thing
/// to paste when something isn't behaving.</summary>
internal static class Diagnostics
{
    /// <summary>Shows the log file - in Explorer with the file selected when there is one, else the data
    /// folder.</summary>
    public static void OpenLogFolder(HubApp app)
    {
        try
        {
            string? log = Log.FilePath;
            if (log != null && File.Exists(log))
            {
                // UseShellExecute is off because explorer.exe is run directly with a /select
                // argument; the quotes keep a path with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{log}\"") { UseShellExecute = false });
                return;
            }
            // With no log file yet, the data folder itself is opened through the shell, which
            // picks the default folder handler.
            Process.Start(new ProcessStartInfo(app.Options.DataDir) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Error("opening the log folder", ex); }
    }

    /// <summary>Builds the diagnostic report and puts it on the clipboard, then says so through
    /// <see cref="HubMainWindow.ShowNotice"/>.</summary>
    public static void CopyToClipboard(HubApp app)
    {
        string report;
        try { report = Build(app); }
        catch (Exception ex)
        {
            Log.Error("collecting diagnostics", ex);
            // If gathering fails, a one-line report with the version and the error message is
            // still copied, so the user always has something to paste.
            report = $"AC-Server Hub {UpdateChecker.CurrentVersionText} - collecting diagnostics failed: {ex.Message}";
        }

        try
        {
            // Clipboard.SetText throws on an empty string, but the report always holds at least
            // the header or the fallback line.
            Clipboard.SetText(report);
            app.Main.ShowNotice("Diagnostics copied", "Paste them into your bug report - they include the end of the app's log.");
        }
        catch (Exception ex)
        {
            // Clipboard can be transiently locked by another app - say so rather than failing silently.
            Log.Error("copying diagnostics", ex);
            app.Main.ShowNotice("Couldn't copy the diagnostics", "Another app is holding the clipboard - try again.");
        }
    }

    /// <summary>Gathers the report text - the app's state, preferences, Windows, every connected
    /// display and GPU, and the tail of the log.</summary>
    public static string Build(HubApp app)
    {
        AppSettings s = app.Settings;
        StringBuilder sb = new();

        sb.AppendLine($"AC-Server Hub diagnostics - {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");

        sb.AppendLine();
        sb.AppendLine("[App]");
        sb.AppendLine($"Version: {UpdateChecker.CurrentVersionText}{(app.Options.IsCustomDataDir ? " (test copy, --data-dir)" : "")}");
        sb.AppendLine($"Browser: Electron {app.Main.ElectronVersion ?? "?"}, Chromium {app.Main.ChromeVersion ?? "?"}");
        // The uptime prints as days.hours:minutes:seconds; the backslashes escape the literal dot
        // and colons in the TimeSpan format.
        sb.AppendLine($"Running for: {DateTime.Now - Process.GetCurrentProcess().StartTime:d\\.hh\\:mm\\:ss}");
        // Only the scheme, host and port are kept, so no path or query from the server address
        // reaches the report.
        sb.AppendLine($"Server: {s.ServerUri.GetLeftPart(UriPartial.Authority)}");
        sb.AppendLine($"Window: {app.Main.DescribeState()}");
        sb.AppendLine($"Theme: {app.Theme.Current.Id}{(app.Theme.CanChoose ? "" : " (signed out)")}");
        // Each optional part appears only when its value is set, so an up-to-date app with no
        // error prints just the state.
        sb.AppendLine($"Updates: {app.Updates.State}{(app.Updates.AvailableVersion is { } v ? " " + v.ToString(3) : "")}{(app.Updates.Error is { } e ? " - " + e : "")}{(app.Updates.LastCheckedUtc is { } t ? $", checked {t.ToLocalTime():g}" : "")}");
        sb.AppendLine($"Stream: {app.Streams.StateName}");
        sb.AppendLine($"Screenshot shortcut: {app.Screenshots.Describe()}");
        sb.AppendLine($"Playing: {app.Games.Current?.Name ?? "nothing"}{(app.Games.Current is { } g ? " (" + Path.GetFileName(g.ExePath) + ")" : "")}{(s.ShareGameActivity ? "" : " - not shown to contacts")}");
        // HDR is reported only for H.265, the only codec for which the setting is shown as taking
        // effect.
        sb.AppendLine($"Instant replay: {app.Replay.Describe()}{(s.ReplayEnabled ? $", {s.ReplaySeconds} s, {s.ReplayResolution} {s.ReplayFps} fps {s.ReplayCodec}{(s.ReplayCodec == "H.265" && s.ReplayHdr ? " HDR" : "")}, shortcut {app.Replay.HotkeyText ?? "none"}" : "")}");

        sb.AppendLine();
        sb.AppendLine("[Preferences]");
        sb.AppendLine($"Start with Windows: {s.StartWithWindows}, keep running in the background: {s.RunInBackground}, away after: {s.AwayAfterMinutes} min");
        sb.AppendLine($"YouTube auto-play: {s.YouTubeAutoPlay}, mini player: {s.MiniPlayer}, call mini window: {s.CallMini}");
        sb.AppendLine($"Install updates automatically: {s.AutoUpdate}, Explorer Send to: {s.ExplorerSendTo}, PZ status bar: {s.PzStatus}");

        sb.AppendLine();
        sb.AppendLine("[Windows]");
        sb.AppendLine($"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), build {Environment.OSVersion.Version}");
        sb.AppendLine($".NET {Environment.Version}, {CultureInfo.CurrentUICulture.Name}, {Environment.ProcessorCount} logical CPUs");
        sb.AppendLine($"Session: {(SystemInformation.TerminalServerSession ? "remote desktop" : "console")}");

        sb.AppendLine();
        sb.AppendLine("[Displays]");
        foreach (DisplayInfo m in Displays.All())
        {
            // 96 DPI is 100% scale, so 144 DPI prints as 150%; integer division rounds down, so
            // 120 DPI gives 125%.
            sb.AppendLine($"{m.DeviceName}: {m.Bounds.Width}x{m.Bounds.Height} at {m.Bounds.X},{m.Bounds.Y}, {m.Dpi * 100 / 96}% scale{(m.Primary ? ", primary" : "")}, {(m.Hdr ? $"HDR on (SDR white {m.SdrWhiteNits:0} nits, peak {m.MaxNits:0} nits)" : "SDR")} - {m.Adapter}");
        }
        foreach (string a in Displays.Adapters())
            sb.AppendLine($"GPU: {a}");

        sb.AppendLine();
        sb.AppendLine("[End of app.log]");
        // The last 80 log lines are included, enough for recent errors without making the paste
        // too long.
        foreach (string line in Log.Tail(80))
            sb.AppendLine(line);
        return sb.ToString();
    }
}
