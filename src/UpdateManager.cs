using System.IO;

namespace HubDesktop;

/// <summary>
/// Keeps the app up to date. It checks the server, downloads the newer installer in the
/// background and - when the window is closed and no stream is running - installs it
/// quietly and brings the updated copy straight back. With auto-update off it waits for
/// the Update button instead.
/// </summary>
sealed class UpdateManager : IDisposable
{
    /// <summary>
    /// Scheduled checks are at least this far apart, since the timer ticks every minute and only
    /// acts once _nextCheckUtc has passed. After a failed check or download the gap is 30 minutes
    /// instead.
    /// </summary>
    static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);

    readonly HubApp _app;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 60_000 };
    /// <summary>
    /// The first check runs about 20 seconds after startup. Start also fires one Tick at that
    /// point, so it doesn't wait for the first one-minute timer tick.
    /// </summary>
    DateTime _nextCheckUtc = DateTime.UtcNow.AddSeconds(20);
    AppUpdate? _update;
    string? _installerPath;
    Version? _notifiedAvailable;
    Version? _notifiedReady;
    bool _installWhenReady;
    /// <summary>
    /// This records which version the notes were requested for. Together with NotesLoaded it stops
    /// a repeat fetch for the same version.
    /// </summary>
    Version? _notesFor;

    public enum Phase { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }

    public Phase State { get; private set; } = Phase.Idle;
    public Version? AvailableVersion => _update?.Version;
    public double Progress { get; private set; }
    public string? Error { get; private set; }
    public DateTime? LastCheckedUtc { get; private set; }
    public bool InstallingWhenReady => _installWhenReady;

    /// <summary>What's new in the version that's queued up.</summary>
    public IReadOnlyList<UpdateChecker.ReleaseNote> UpcomingNotes { get; private set; } = [];
    public bool NotesLoaded { get; private set; }

    public event Action? Changed;

    public UpdateManager(HubApp app)
    {
        _app = app;
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        _timer.Start();
        Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => _app.RunOnUi(Tick));
    }

    void Tick()
    {
        // A check or download already in flight is left to finish. Tick never starts a second one
        // alongside it.
        if (_app.Exiting || State is Phase.Checking or Phase.Downloading) return;
        // Once an installer is downloaded, each tick retries the quiet install until the app is
        // idle.
        if (State == Phase.Ready)
        {
            InstallIfIdle();
            return;
        }
        if (DateTime.UtcNow >= _nextCheckUtc) _ = CheckAsync(userAsked: false);
    }

    void SetState(Phase state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>
    /// Pulls the release notes for the queued-up version off the server, once per
    /// version.
    /// </summary>
    public async Task LoadNotesAsync()
    {
        var update = _update;
        // The version is taken before the await. A newer update arriving mid-fetch still gets its
        // own notes load, because _notesFor will differ.
        if (update is null || (_notesFor == update.Version && NotesLoaded)) return;
        _notesFor = update.Version;
        NotesLoaded = false;
        try
        {
            // This fetch is started fire-and-forget from CheckAsync. Failures are logged and leave
            // an empty list, so no exception escapes unobserved.
            UpcomingNotes = await UpdateChecker.GetNotesAsync(
                _app.Settings.ServerUri, update.Version, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Info(
                $"what's new in {update.Version.ToString(3)}: {ex.Message}");
            UpcomingNotes = [];
        }
        NotesLoaded = true;
        Changed?.Invoke();
    }

    public async Task CheckAsync(bool userAsked)
    {
        if (State is Phase.Checking or Phase.Downloading) return;
        // In Ready a new check is skipped. The downloaded installer stays current until it is
        // installed.
        if (State == Phase.Ready)
        {
            // Already have it; asking again just installs it.
            if (userAsked) InstallNow();
            return;
        }

        Error = null;
        SetState(Phase.Checking);
        try
        {
            var update = await UpdateChecker.CheckAsync(_app.Settings.ServerUri, CancellationToken.None);
            LastCheckedUtc = DateTime.UtcNow;
            // The next scheduled check is set only after a successful call. The catch below pushes
            // it out to 30 minutes.
            _nextCheckUtc = DateTime.UtcNow + CheckEvery;

            if (update is null)
            {
                SetState(Phase.UpToDate);
                return;
            }

            _update = update;
            SetState(Phase.Available);
            Log.Info($"update {update.Version} available");
            _ = LoadNotesAsync();

            // A check the user asked for downloads even with auto-update off. A scheduled check
            // only sends a notification.
            if (_app.Settings.AutoUpdate || userAsked)
            {
                await DownloadAsync(installAfter: false);
            }
            else
            {
                // Each version is announced only once, even though checks repeat every few
                // minutes.
                NotifyAvailable();
            }
        }
        catch (Exception ex)
        {
            Log.Error("checking for updates", ex);
            Error = "Couldn't reach the server.";
            _nextCheckUtc = DateTime.UtcNow.AddMinutes(30);
            SetState(Phase.Failed);
        }
    }

    /// <summary>The Automatic updates switch changed. Turning it on picks up a pending update straight away.</summary>
    public void OnAutoUpdateChanged()
    {
        if (_app.Settings.AutoUpdate && State == Phase.Available) _ = DownloadAsync(installAfter: false);
    }

    async Task DownloadAsync(bool installAfter)
    {
        if (_update is null) return;
        Progress = 0;
        SetState(Phase.Downloading);
        try
        {
            var progress = new Progress<double>(p =>
            {
                Progress = p;
                Changed?.Invoke();
            });
            _installerPath = await UpdateChecker.DownloadAsync(_update, progress, CancellationToken.None);
            Log.Info($"update {_update.Version} downloaded");
            SetState(Phase.Ready);

            // This runs when the user pressed Update during the download or before it started. The
            // flag is cleared first, so a later download doesn't install on its own.
            if (installAfter || _installWhenReady)
            {
                _installWhenReady = false;
                InstallNow();
            }
            else if (!InstallIfIdle())
            {
                // Window open or a stream running - held until it's free.
                NotifyReady();
            }
        }
        catch (Exception ex)
        {
            Log.Error("downloading the update", ex);
            // Messages from invalid-data and IO errors are shown as they are. Any other failure
            // gets a generic text.
            Error = ex is InvalidDataException or IOException ? ex.Message : "The download didn't finish.";
            _nextCheckUtc = DateTime.UtcNow.AddMinutes(30);
            SetState(Phase.Failed);
        }
    }

    /// <summary>Installs now if the app is tray-only and nothing is streaming.</summary>
    bool InstallIfIdle()
    {
        // With auto-update off, nothing installs by itself. The installer waits for InstallNow or
        // the button.
        if (!_app.Settings.AutoUpdate || _installerPath is null) return false;
        if (_app.Main.IsInUse) return false;
        // Because the window wasn't in use, the relaunch is tray-only.
        return Install(quiet: true, relaunchArgs: "--background");
    }

    public void InstallNow()
    {
        // If the update isn't downloaded yet, it downloads first and installs straight after.
        if (State == Phase.Available) { _ = DownloadAsync(installAfter: true); return; }
        if (State == Phase.Downloading) { _installWhenReady = true; Changed?.Invoke(); return; }
        if (State != Phase.Ready || _installerPath is null) return;
        // The window was hidden, so the user didn't ask to see it - relaunch tray-only.
        var relaunchArgs = _app.Main.Visible ? "" : "--background";
        Install(quiet: true, relaunchArgs);
    }

    bool Install(bool quiet, string? relaunchArgs)
    {
        // This returns false if the installer can't be launched. The app then stays running and
        // reports Failed.
        if (!UpdateChecker.LaunchInstaller(_installerPath!, quiet, relaunchArgs, _app.Options.UpdateDryRun))
        {
            Error = "The update couldn't start.";
            SetState(Phase.Failed);
            return false;
        }
        // The installer is running: the exit's InstallOnExit mustn't start it a second time.
        if (!_app.Options.UpdateDryRun) _installerPath = null;
        // In dry-run mode the installer call still runs, but the app keeps running.
        if (!_app.Options.UpdateDryRun) _app.Exit(askFirst: true, persistAutostart: false);
        return true;
    }

    /// <summary>Runs from the shutdown sequence: a downloaded update installs as the app closes.</summary>
    public void InstallOnExit()
    {
        // The installer only runs if auto-update is on. Without a relaunch argument the app isn't
        // brought back after installing.
        if (State != Phase.Ready || _installerPath is null || !_app.Settings.AutoUpdate) return;
        UpdateChecker.LaunchInstaller(_installerPath, quiet: true, relaunchArgs: null, dryRun: _app.Options.UpdateDryRun);
    }

    void NotifyAvailable()
    {
        if (_update is null || _notifiedAvailable == _update.Version) return;
        _notifiedAvailable = _update.Version;
        _app.Notifier.ShowInfo($"AC-Server Hub {_update.Version.ToString(3)} is available",
            "Update now, or any time from the tray icon.", "update", "Update now");
    }

    void NotifyReady()
    {
        if (_update is null || _notifiedReady == _update.Version) return;
        _notifiedReady = _update.Version;
        _app.Notifier.ShowInfo($"AC-Server Hub {_update.Version.ToString(3)} is ready",
            "It installs by itself next time the app is in the tray, or restart now.", "update", "Restart now");
    }

    public void Dispose() => _timer.Dispose();
}
