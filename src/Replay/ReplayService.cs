namespace HubDesktop.Replay;

/// <summary>Instant replay: keeps the last seconds of the screen in the background and saves them as a
/// clip on the hotkey. Filled in by the [replay] issue.</summary>
internal sealed class ReplayService : IDisposable
{
    private readonly HubApp _app;

    public ReplayService(HubApp app) => _app = app;

    public event Action? Changed;
    /// <summary>Where the clips are saved: a folder of their own in the user's Videos.</summary>
    public string ClipsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "AC-Server Hub");
    /// <summary>The registered shortcut, or null when none is.</summary>
    public string? HotkeyText { get; private set; }
    public string? HotkeyError { get; private set; }
    /// <summary>What the running recorder records, or null when none runs.</summary>
    public string? Recording { get; private set; }
    public string? Note { get; private set; }
    public string? Error { get; private set; }
    /// <summary>What the recorder is doing, for Preferences and the diagnostics.</summary>
    public string Describe() =>
        Recording is { } what ? "recording " + what : Error is { } error ? "not recording: " + error : _app.Settings.ReplayEnabled ? "not recording" : "off";
    /// <summary>Follows the Replay* settings (and AwayAfterMinutes) after a change.</summary>
    public void Apply() => throw new NotImplementedException("[replay]");
    /// <summary>No replay shortcut is registered before the [replay] issue, so there is nothing to stand
    /// down yet; Preferences calls this before it stores either shortcut.</summary>
    public void Suspend(bool suspend) { }
    public void SaveClip() => throw new NotImplementedException("[replay]");
    /// <summary>A stream is about to capture this monitor (null: the ffmpeg engine), so the recorder lets go of it.</summary>
    public Task StreamStartingAsync(int? monitor) => throw new NotImplementedException("[replay]");
    public void Dispose() { }
}
