using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace HubDesktop.Streaming;

public sealed class StreamPublisher : IDisposable
{
    /// <summary>
    /// Empty by default, so it has to be set before the ffmpeg engine is started.
    /// </summary>
    public static string FfmpegPath { get; set; } = "";

    public static string FfmpegLogPath { get; set; } = Path.Combine(Path.GetTempPath(), "ACServerHub-ffmpeg.log");

    /// <summary>
    /// Only the first matching line is kept as FirstError, and later matches never replace it.
    /// </summary>
    private static readonly Regex ErrorLineRegex = new("error|fail|timeout|could not|cannot|invalid", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Either of these WHIP lines marks the media port as unreachable. Failure() then reports that
    /// ahead of any other error.
    /// </summary>
    private static readonly Regex MediaPortUnreachableRegex =
        new(@"\[WHIP muxer @[^\]]*\]\s*(DTLS handshake timeout|Failed to read message)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Static because every publisher appends to the same shared log file.
    /// </summary>
    private static readonly SemaphoreSlim LogLock = new(1, 1);

    // ffmpeg's progress output: key=value lines. Only used to recognise and skip them.
    private static readonly Regex ProgressLineRegex = new(@"^\w+=", RegexOptions.Compiled);

    // Matches only context segments a logging line is *led* by - "[out#0/WHIP @ 0x...]"
    // appearing later in a message body must stay, since it identifies what the failure
    // refers to.
    private static readonly Regex LogContextRegex = new(@"^(\[[^\]]+\]\s*)+", RegexOptions.Compiled);

    public StreamState State { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>Informational message (an audio note, an automatic restart). Not an error.</summary>
    public string? Notice { get; private set; }

    public int CurrentBitrateKbps { get; private set; }

    /// <summary>Actual output bitrate as measured. 0 until it has run for a moment.</summary>
    public int ActualBitrateKbps { get; private set; }

    /// <summary>Average per-frame encode time. Null until measured.</summary>
    public double? EncodeMsPerFrame { get; private set; }

    public int MaxBitrateKbps { get; private set; }

    /// <summary>Set while the server is throttling this publisher for slower viewers; null otherwise.</summary>
    public string? ReducedFor { get; private set; }

    /// <summary>Viewer count the server reports along with ReducedFor.</summary>
    public int ReducedViewers { get; private set; }

    public int ViewerCount { get; private set; }

    /// <summary>Bitrate target last reported by the server; null when it sent none.</summary>
    public int? ServerTargetKbps { get; private set; }

    /// <summary>Null until the first stats response arrives.</summary>
    public IReadOnlyList<string>? ViewerNames { get; private set; }

    // Adaptive bitrate is always on while streaming.
    public bool IsAdaptive => State == StreamState.Streaming;

    /// <summary>Description of the stream's setup, reported to the server with every stats report.</summary>
    public string StreamInfo { get; private set; }

    public string? SourceLabel => _settings?.SourceLabel;

    public string? Username { get; private set; }

    public bool PrivateToCall { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// The server does not echo WHIP session URLs, so this is how the session id the server
    /// reports for the active publisher gets matched to the local pipeline.
    /// </summary>
    private static string SessionTagOf(string token)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token));
        // The tag is the first 16 hex digits of the token's SHA-256, lowercased. The same token
        // always yields the same tag, so the server's active-session value must be built the same
        // way for the comparisons against it to match.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private readonly SemaphoreSlim _restartLock = new(1, 1);

    private CookieContainer? _cookies;
    private Uri? _baseUri;
    private Uri? _whipUri;
    private FfmpegInstance? _ffmpeg;

    private DirectStreamer? _direct;

    // Monotonic per ffmpeg start, so a stderr reader can tell whether it belongs to the
    // current pipeline.
    private int _nextGeneration;
    /// <summary>
    /// Volatile because the stderr readers check it on other threads.
    /// </summary>
    private volatile int _pipelineGeneration;
    private Task? _switchTask;
    private FfmpegInstance? _switchCandidate;
    private volatile int _switchingToKbps;
    // A max-bitrate change for the ffmpeg pipeline, applied once this time has passed and
    // no switch is in flight.
    private DateTime? _manualSwitchDueUtc;
    private DateTime _lastBitrateSwitchUtc = DateTime.MinValue;
    private int _watchdogStrikes;
    private DateTime _lastDataUtc = DateTime.UtcNow;
    private DateTime _lastWatchdogStrikeUtc = DateTime.MinValue;
    private CancellationTokenSource? _cts;
    private Task? _watchdogTask;
    private Task? _controlTask;
    private StreamSettings? _settings;
    private HttpClient? _statsHttp;

    // Server's view of which pipeline is currently live, from the publisher-stats response.
    // _serverReportsSession stays false if the server predates the field (an older Hub
    // deployment).
    private volatile string? _serverActiveSession;
    /// <summary>
    /// Once true, it stays true until the next StartAsync.
    /// </summary>
    private volatile bool _serverReportsSession;
    private volatile string? _serverPublisher;
    private volatile string? _currentSessionTag;
    private readonly Queue<(double Rtt, double Offset)> _clockSamples = new();
    private bool _confirmedLive;
    private double? _clockOffsetMs;

    private string? TakenOverBy()
    {
        var publisher = _serverPublisher;
        if (publisher is null)
            return null;

        // Case-insensitive, because the server's publisher name may differ in case from the
        // signed-in name.
        var mine = string.Equals(publisher, Username, StringComparison.OrdinalIgnoreCase);

        // Only adopt our session after the server has reported one being ours at least once;
        // until then a different publisher may well be the previous stream, still winding
        // down, and declaring takeover against it would false-alarm.
        if (mine)
        {
            // The session counts as ours only when the server names our user and our current
            // session tag together.
            var active = _serverActiveSession;
            if (active is not null && active == _currentSessionTag)
                _confirmedLive = true;
        }

        // Returns a name only once this stream has been confirmed live. A different publisher seen
        // before that is never treated as a takeover.
        return _confirmedLive && !mine ? publisher : null;
    }

    private volatile bool _pipelineFailed;

    public async Task StartAsync(StreamSettings settings, Uri server, CookieContainer cookies, bool privateToCall = false)
    {
        // Stops any previous run first, so its watchdog, control loop and processes never overlap
        // with the new ones.
        await ShutdownAsync();

        PrivateToCall = privateToCall;
        State = StreamState.Connecting;
        LastError = null;
        Notice = null;
        _pipelineFailed = false;
        StateChanged?.Invoke();

        settings = settings.Clone(); // detach - caller's object may be edited live after this point
        _settings = settings;

        try
        {
            _baseUri = new Uri(server.GetLeftPart(UriPartial.Authority));
            _cookies = cookies;

            // Verify the user is signed in before anything is launched.
            using (var handler = new HttpClientHandler { CookieContainer = _cookies })
            using (var http = new HttpClient(handler) { BaseAddress = _baseUri, Timeout = TimeSpan.FromSeconds(15) })
            {
                var response = await http.GetAsync("/api/me");
                // A redirect to a login page also counts as signed out, because it can come back
                // as a successful response.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    || (response.RequestMessage?.RequestUri?.AbsolutePath.Contains("login", StringComparison.OrdinalIgnoreCase) ?? false))
                    throw new InvalidOperationException("Sign in to AC-Server Hub first - the stream goes out as your Hub account.");

                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Couldn't reach AC-Server Hub ({(int)response.StatusCode}).");

                var me = await response.Content.ReadFromJsonAsync<MeResponse>();
                Username = me?.Username;
                if (string.IsNullOrEmpty(Username))
                    throw new InvalidOperationException("Sign in to AC-Server Hub first - the stream goes out as your Hub account.");

                // A missing feature list doesn't block streaming.
                if (me?.Features is { } features &&
                    !features.Contains("videostream", StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Your account can't stream - ask the admin to turn on Public Video Stream for it.");
            }

            // Only scheme and authority are kept, so any path on the server URI is ignored.
            _whipUri = new Uri(_baseUri.Scheme + "://" + _baseUri.Authority + "/whip/video-stream");

            _cts = new CancellationTokenSource();
            CurrentBitrateKbps = settings.BitrateManuallySet
                ? settings.BitrateKbps
                : FfmpegCommandBuilder.ResolveDefaultBitrateKbps(settings.Resolution, SourceOf(settings)?.Height);
            // The starting bitrate is also the ceiling. Server targets are capped to it.
            MaxBitrateKbps = CurrentBitrateKbps;
            ActualBitrateKbps = 0;
            EncodeMsPerFrame = null;
            ReducedFor = null;
            ServerTargetKbps = null;
            ViewerNames = null;
            _lastBitrateSwitchUtc = DateTime.UtcNow;
            _manualSwitchDueUtc = null;
            _serverActiveSession = null;
            _serverReportsSession = false;
            _serverPublisher = null;
            _currentSessionTag = null;
            _confirmedLive = false;
            lock (_clockSamples)
            {
                _clockSamples.Clear();
                _clockOffsetMs = null;
            }
            _statsHttp = new HttpClient(new HttpClientHandler { CookieContainer = _cookies })
            {
                BaseAddress = _baseUri,
                Timeout = TimeSpan.FromSeconds(5),
            };

            TrimLog();

            // The initial launch waits until the server sees data, so a stream that never arrives
            // fails StartAsync instead of reaching Streaming.
            await LaunchPipelineAsync(settings, CurrentBitrateKbps, _cts.Token, waitUntilStreaming: true);
            // Resets the stall clock so the time spent launching does not count against the
            // watchdog.
            _lastDataUtc = DateTime.UtcNow;
            _watchdogStrikes = 0;
            _watchdogTask = Task.Run(() => WatchdogAsync(_cts.Token));
            _controlTask = Task.Run(() => ControlLoopAsync(_cts.Token));

            State = StreamState.Streaming;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            State = StreamState.Error;
            // The loops are started only after a successful launch, so only the pipeline needs
            // stopping here.
            await StopPipelineAsync();
        }

        StateChanged?.Invoke();
    }

    private async Task<string> MintWhipTokenAsync(CancellationToken ct)
    {
        using var handler = new HttpClientHandler { CookieContainer = _cookies };
        using var http = new HttpClient(handler) { BaseAddress = _baseUri };

        // A call-private stream asks for a token with call=1, so the token carries that scope.
        var response = await http.PostAsync(PrivateToCall ? "/api/whip-token?call=1" : "/api/whip-token", content: null, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Could not obtain a streaming token ({(int)response.StatusCode}).");

        var body = await response.Content.ReadFromJsonAsync<WhipTokenResponse>(ct).ConfigureAwait(false);
        return body?.Token ?? throw new InvalidOperationException("Streaming token response was empty.");
    }

    // The captured window's or monitor's geometry decides the default bitrate and the
    // reported output size.
    private static CaptureSourceOption? SourceOf(StreamSettings settings)
    {
        try
        {
            // A window source is measured from its own window when it is found. Otherwise the
            // monitor with the matching id is used, then the first monitor.
            if (settings.SourceType == "window" && CaptureSources.FindWindow(settings) is { } hwnd
                && CaptureSources.WindowOption(hwnd) is { } windowOption)
                return windowOption;

            var monitors = CaptureSources.GetMonitors();
            return monitors.FirstOrDefault(m => m.Id == settings.SourceId) ?? monitors.FirstOrDefault();
        }
        catch
        {
            // Any error gives null, and callers then fall back to defaults without a size.
            return null;
        }
    }

    // waitUntilStreaming (initial publish) makes a launch the server never sees fail the
    // start; mid-stream restarts don't wait.
    private async Task LaunchPipelineAsync(StreamSettings settings, int bitrateKbps, CancellationToken ct, bool waitUntilStreaming = false)
    {
        // The direct engine gets a token minter as well, so it can fetch new tokens on its own.
        if (settings.Engine == "Direct")
        {
            var token = await MintWhipTokenAsync(ct);
            DirectStreamer direct = new();
            await direct.StartAsync(settings, bitrateKbps, _whipUri!, token, MintWhipTokenAsync, ct);
            _direct = direct;

            if (direct.AudioNote is { } audioNote)
                Notice = audioNote;

            // The direct pipeline's tag comes from the first token it was given.
            _currentSessionTag = SessionTagOf(token);

            StreamInfo = direct.HdrUnavailableReason is { } hdrNote
                ? $"{direct.StreamDetails} (HDR off: {hdrNote})"
                : direct.StreamDetails;
            _lastDataUtc = DateTime.UtcNow;
            return;
        }

        StreamInfo = FfmpegStreamInfo(settings);

        var instance = await StartFfmpegAsync(settings, bitrateKbps, ct);
        if (waitUntilStreaming && !await WaitUntilServerReceivesAsync(instance, ct))
        {
            await StopInstanceAsync(instance);
            // The launched process is stopped before the error is thrown, so a failed start leaves
            // nothing running.
            throw new InvalidOperationException($"ffmpeg couldn't start streaming: {instance.Failure()} Details are in {FfmpegLogPath}.");
        }
        MakeCurrent(instance);
    }

    /// <summary>
    /// The one proof that matters: a session the server reports as active, with data
    /// arriving, is one it actually receives. A process that dies early never shows up there.
    /// ffmpeg's own "progress=" signal is accepted as a fallback only when the server
    /// doesn't report an active session at all.
    /// </summary>
    private async Task<bool> WaitUntilServerReceivesAsync(FfmpegInstance instance, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Overall limit of 25 s, polled every 500 ms.
        while (sw.Elapsed < TimeSpan.FromSeconds(25))
        {
            // Started completes with false when stderr closes, so a dead ffmpeg ends the wait
            // early.
            if (instance.Proc.HasExited || instance.Started.Task is { IsCompleted: true, Result: false })
                return false;

            var stats = await ReportStatsAsync(StreamInfo, null);
            // Proof requires both this process's session tag and a nonzero rate reported by the
            // server.
            if (stats?.ActiveSession == instance.SessionTag && stats.ActualKbps is > 0)
                return true;
            // Used only when the server has answered but has never reported a session, and only
            // after 8 s with ffmpeg's own progress signal.
            if (stats is not null && !_serverReportsSession
                && instance.Started.Task.IsCompletedSuccessfully && sw.Elapsed > TimeSpan.FromSeconds(8))
                return true;

            await Task.Delay(500, ct);
        }
        return false;
    }

    private static string FormatSize((int W, int H) size) => $"{size.W}×{size.H}";

    private sealed class FfmpegInstance
    {
        public required Process Proc { get; init; }
        public AudioCapturePipe? AudioPipe { get; init; }
        public required int Generation { get; init; }
        public required int BitrateKbps { get; init; }
        public required string SessionTag { get; init; }
        public string? FirstError { get; set; }
        public string? LastMessage { get; set; }
        public bool MediaPortUnreachable { get; set; }

        /// <summary>An unreachable media port explains the other error lines, so it is named first.</summary>
        public string Failure() => MediaPortUnreachable
            ? "Couldn't connect to the server's media port (UDP) - nothing answered. The server's firewall, or its router's port forwarding, is probably blocking the port it assigned from its WHIP port range."
            : FirstError ?? LastMessage ?? "ffmpeg stopped without an error message.";

        public TaskCompletionSource<bool> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async Task<FfmpegInstance> StartFfmpegAsync(StreamSettings settings, int bitrateKbps, CancellationToken ct)
    {
        var token = await MintWhipTokenAsync(ct);

        string? audioPipePath = null;
        WaveFormatInfo? audioFormat = null;
        // A created audio pipe is owned by the instance from here on. On any failure before
        // return, it is disposed.
        AudioCapturePipe? audioPipe = settings.AudioEnabled
            ? await AudioCapturePipe.CreateAsync(settings.AudioDeviceId, settings.ExcludeHubAudio)
            : null;
        if (audioPipe is not null)
        {
            audioPipePath = audioPipe.PipePath;
            audioFormat = audioPipe.Format;
        }
        if (audioPipe?.Note is { } pipeNote)
            Notice = pipeNote;

        try
        {
            var args = FfmpegCommandBuilder.BuildArgs(
                settings, bitrateKbps,
                audioPipePath: audioPipePath,
                audioFormat: audioFormat,
                whipUrl: _whipUri!.ToString(),
                bearerToken: token);

            var psi = new ProcessStartInfo(FfmpegPath)
            {
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg.");
            FfmpegInstance instance = new()
            {
                Proc = proc,
                AudioPipe = audioPipe,
                Generation = Interlocked.Increment(ref _nextGeneration),
                BitrateKbps = bitrateKbps,
                SessionTag = SessionTagOf(token),
            };
            // Fire-and-forget. Redirected stderr has to be read continuously, or ffmpeg can block
            // once the pipe buffer fills.
            _ = DrainStderrAsync(instance);

            // Audio capture starts only once ffmpeg is running and can read the pipe.
            try
            {
                if (audioPipe is not null)
                    await audioPipe.StartAsync(ct);
            }
            catch
            {
                await StopInstanceAsync(instance);
                throw;
            }
            return instance;
        }
        catch
        {
            // This catch covers everything from BuildArgs to the audio start, so the pipe never
            // survives a failed launch.
            audioPipe?.Dispose();
            throw;
        }
    }

    private void MakeCurrent(FfmpegInstance instance)
    {
        // Setting the generation here switches stall-clock updates over to the new process's
        // reader. Lines from the old one stop counting.
        _ffmpeg = instance;
        _currentSessionTag = instance.SessionTag;
        _pipelineGeneration = instance.Generation;
        CurrentBitrateKbps = instance.BitrateKbps;
        // The stall clock starts fresh for the new pipeline.
        _lastDataUtc = DateTime.UtcNow;
    }

    private static async Task StopInstanceAsync(FfmpegInstance instance)
    {
        var proc = instance.Proc;
        try
        {
            if (!proc.HasExited)
            {
                // 'q' asks ffmpeg to shut down cleanly; Kill is only the fallback below.
                await proc.StandardInput.WriteAsync("q");
                await proc.StandardInput.FlushAsync();
            }
        }
        catch
        {
            // stdin may already be closed if ffmpeg crashed on its own
        }

        // Audio capture is stopped after the quit request and before waiting up to 3 s for exit.
        if (instance.AudioPipe is { } pipe)
        {
            await pipe.StopAsync();
            pipe.Dispose();
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch
        {
            // fall back to the hard kill below
        }

        try
        {
            if (!proc.HasExited)
                proc.Kill(entireProcessTree: true);
        }
        catch
        {
            // already gone
        }

        try
        {
            proc.Dispose();
        }
        catch
        {
            // best-effort
        }
    }

    private async Task RestartPipelineAsync(int bitrateKbps, CancellationToken ct)
    {
        // Read before StopPipelineAsync clears _direct.
        var wasDirect = _direct is not null;
        await StopPipelineAsync();

        // Let the server tear down the old direct WHIP session before a new one is posted.
        if (wasDirect)
            await Task.Delay(300, ct);

        await LaunchPipelineAsync(_settings!, bitrateKbps, ct);
    }

    private static void TrimLog()
    {
        try
        {
            var info = new FileInfo(FfmpegLogPath);
            // Checked only when a stream starts. The log is deleted once it exceeds 5 MB and can
            // grow past that during a single run.
            if (info.Exists && info.Length > 5 * 1024 * 1024)
                info.Delete();
        }
        catch
        {
            // log file is best-effort
        }
    }

    private static async Task LogAsync(string line)
    {
        await LogLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FfmpegLogPath)!);
            await File.AppendAllTextAsync(FfmpegLogPath, line + Environment.NewLine);
        }
        catch
        {
            // log file is best-effort
        }
        finally
        {
            LogLock.Release();
        }
    }

    private static string StripContext(string line) => LogContextRegex.Replace(line.Trim(), "");

    private async Task DrainStderrAsync(FfmpegInstance instance)
    {
        var proc = instance.Proc;
        var generation = instance.Generation;

        try
        {
            await LogAsync($"--- ffmpeg #{generation} started {DateTime.Now:yyyy-MM-dd HH:mm:ss} (bitrate {instance.BitrateKbps}kbps) ---");

            string? line;
            while ((line = await proc.StandardError.ReadLineAsync()) is not null)
            {
                if (ProgressLineRegex.IsMatch(line))
                {
                    // A "progress=" line means ffmpeg is streaming.
                    if (line.StartsWith("progress=", StringComparison.Ordinal))
                        instance.Started.TrySetResult(true);

                    // Of the current pipeline only - a straggler still draining after a
                    // switch must not mask a genuinely unfed current one.
                    if (generation == _pipelineGeneration)
                        _lastDataUtc = DateTime.UtcNow;
                    continue;
                }

                // Keep the messages that explain a stopped stream.
                if (!string.IsNullOrWhiteSpace(line))
                    instance.LastMessage = StripContext(line);
                // Matching is done on the raw line, but the stored text has its leading context
                // removed.
                if (instance.FirstError is null && ErrorLineRegex.IsMatch(line))
                    instance.FirstError = StripContext(line);
                if (MediaPortUnreachableRegex.IsMatch(line))
                    instance.MediaPortUnreachable = true;

                await LogAsync($"[#{generation}] {line}");
            }
        }
        catch
        {
            // the process went away
        }
        finally
        {
            // releases anyone waiting on Started the moment ffmpeg dies.
            instance.Started.TrySetResult(false);
            try
            {
                // The exit code is shown only if the process has already exited. Otherwise "?" is
                // logged.
                await LogAsync($"--- ffmpeg #{generation} exited ({(proc.HasExited ? proc.ExitCode.ToString() : "?")}) ---");
            }
            catch
            {
                // process handle may already be gone
            }
        }
    }

    // Returns null on any failure (best-effort) so callers can treat the report as missing.
    // A successful response also updates the server's view of this publisher: active
    // session, viewers and the target bitrate.
    private async Task<StatsResponse?> ReportStatsAsync(string streamInfo, int? encoderKbps, double? pipelineMs = null)
    {
        try
        {
            var http = _statsHttp;
            if (http is null)
                return null;

            // During a switch, the report states the rate being switched to instead of the current
            // one.
            var sendingKbps = _switchingToKbps;
            var sentAt = UnixNowMs();
            // Not tied to the stop token, so a report in flight finishes or times out after the 5
            // s client timeout.
            using var resp = await http.PostAsJsonAsync("/api/video-stream/publisher-stats",
                new { actualKbps = encoderKbps ?? 0, encodeMs = EncodeMsPerFrame, pipelineMs, clockOffsetMs = _clockOffsetMs, notice = Notice, adaptiveBitrate = true, maxBitrateKbps = MaxBitrateKbps, bitrateKbps = sendingKbps > 0 ? sendingKbps : CurrentBitrateKbps, resolution = streamInfo, privateToCall = PrivateToCall },
                cancellationToken: default).ConfigureAwait(false);
            var receivedAt = UnixNowMs();
            if (!resp.IsSuccessStatusCode)
                return null;

            var body = await resp.Content.ReadFromJsonAsync<StatsResponse>().ConfigureAwait(false);
            if (body is null)
                return null;

            if (body.ServerTimeMs is { } serverNow)
                AddClockSample(receivedAt - sentAt, serverNow - (sentAt + receivedAt) / 2);

            var activeSession = body.ActiveSession;
            if (activeSession is not null)
            {
                _serverActiveSession = activeSession;
                _serverReportsSession = true;
            }
            _serverPublisher = body.Publisher;

            if (body.ReducedFor is { } reducedFor)
            {
                ReducedFor = reducedFor;
                ReducedViewers = body.ReducedViewers ?? 0;
            }
            else if (CurrentBitrateKbps >= MaxBitrateKbps)
            {
                ReducedFor = null;
            }

            ViewerCount = body.Viewers ?? 0;
            ServerTargetKbps = body.TargetBitrateKbps;
            if (body.ViewerNames is { } viewerNames)
                ViewerNames = viewerNames;

            return body;
        }
        catch
        {
            return null;
        }
    }

    // Best-RTT sample over the last 30 reports wins: the one with the least queueing
    // delay on it is the least distorted, so its offset estimate is the most trustworthy.
    private void AddClockSample(double rttMs, double offsetMs)
    {
        lock (_clockSamples)
        {
            _clockSamples.Enqueue((rttMs, offsetMs));
            while (_clockSamples.Count > 30)
                _clockSamples.Dequeue();
            // Recomputed on every sample, so one slow report can never displace a better sample
            // still in the window of 30.
            _clockOffsetMs = _clockSamples.MinBy(s => s.Rtt).Offset;
        }
    }

    private static double UnixNowMs() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;

    /// <summary>
    /// Once a second: reports stats to the server, applies the bitrate target it returns,
    /// and ends the stream if another user has taken over publishing.
    /// </summary>
    private async Task ControlLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (_pipelineFailed)
                    return;

                try
                {
                    if (_direct is { } direct)
                    {
                        // An exited one has nothing live to adjust - leave it to the watchdog.
                        if (direct.HasExited)
                            continue;

                        // The direct streamer measures its own rate and encode time. The values
                        // are copied before reporting.
                        ActualBitrateKbps = direct.ActualBitrateKbps;
                        EncodeMsPerFrame = direct.EncodeMsPerFrame;
                        CurrentBitrateKbps = direct.TargetBitrateKbps;
                        if ((await ReportStatsAsync(StreamInfo, direct.ActualBitrateKbps, direct.PipelineMs))?.TargetBitrateKbps is { } serverDirectTarget
                            && ReferenceEquals(_direct, direct))
                        {
                            // A server target above the user's ceiling is capped.
                            var neededDirect = Math.Min(serverDirectTarget, MaxBitrateKbps);
                            if (neededDirect != direct.TargetBitrateKbps)
                                direct.SetTargetBitrate(neededDirect);
                        }
                    }
                    else if (_ffmpeg is { } ffmpeg)
                    {
                        // An exited one the watchdog hasn't replaced yet has nothing live to
                        // adjust, unless a switch is bringing up its replacement.
                        if (!ffmpeg.Proc.HasExited || _switchingToKbps > 0)
                        {
                            // Stats report fires on every tick, so the server keeps its usual
                            // liveness cadence even while a switch is in flight.
                            var activeStatsReport = await ReportStatsAsync(StreamInfo, null);
                            if (activeStatsReport?.ActualKbps is { } actual)
                                ActualBitrateKbps = actual;

                            ApplyFfmpegTarget(activeStatsReport?.TargetBitrateKbps, ct);
                        }
                    }

                    // Checked after each tick's report for either engine, using the publisher the
                    // server returned last.
                    if (TakenOverBy() is { } takenOverBy)
                    {
                        _pipelineFailed = true;
                        LastError = takenOverBy + " started streaming, which ended this stream.";
                        State = StreamState.Error;
                        StateChanged?.Invoke();
                        await StopPipelineAsync();
                        return;
                    }

                    StateChanged?.Invoke();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // status report failing shouldn't take down the loop
                }
            }
        }
        catch (OperationCanceledException)
        {
            // expected on stop
        }
    }

    // Moves the ffmpeg pipeline toward the server's target bitrate, capped at MaxBitrateKbps.
    private void ApplyFfmpegTarget(int? target, CancellationToken ct)
    {
        // Don't stack a second switch on top of one still in flight.
        if (_switchingToKbps > 0 || (_switchTask is { IsCompleted: false }))
            return;

        var now = DateTime.UtcNow;
        var current = CurrentBitrateKbps;

        // A max-bitrate change from SetMaxBitrate, applied once its delay has passed.
        if (_manualSwitchDueUtc is { } due)
        {
            // A pending manual change also holds back server-driven switches until it is due.
            if (now < due)
                return;
            _manualSwitchDueUtc = null;

            // Without a server target, a pending manual change goes straight to the new maximum.
            var desired = Math.Min(target ?? MaxBitrateKbps, MaxBitrateKbps);
            if (desired != current)
                StartSwitch(desired, ct);
            return;
        }

        if (target is not { } targetValue)
            return;

        var needed = Math.Min(targetValue, MaxBitrateKbps);

        var timeSinceLastSwitch = now - _lastBitrateSwitchUtc;

        // Down is quick (8s after the last switch); up waits 20s and needs a 25% step
        // unless it reaches the maximum.
        var shouldSwitch = (needed <= current * 0.8 && timeSinceLastSwitch >= TimeSpan.FromSeconds(8))
            || (needed > current && (needed >= current * 1.25 || needed == MaxBitrateKbps)
                && timeSinceLastSwitch >= TimeSpan.FromSeconds(20));
        if (shouldSwitch)
            StartSwitch(needed, ct);
    }

    private void StartSwitch(int kbps, CancellationToken ct)
    {
        _lastBitrateSwitchUtc = DateTime.UtcNow;
        _switchTask = Task.Run(() => SwitchFfmpegBitrateAsync(kbps, ct));
    }

    private async Task SwitchFfmpegBitrateAsync(int kbps, CancellationToken ct)
    {
        // A zero timeout makes this non-blocking. A switch that finds the lock taken is dropped,
        // not queued.
        if (!await _restartLock.WaitAsync(0, ct))
            return; // another restart/switch already in flight - skip this one
        try
        {
            await SwitchFfmpegAsync(_settings!, kbps, ct);
        }
        finally
        {
            _restartLock.Release();
        }
    }

    /// <summary>
    /// Starts a second ffmpeg with the new settings and swaps to it once the server has taken
    /// it over, so viewers see no gap. On refusal or failure the new process is stopped and
    /// the old one keeps streaming. Caller must hold _restartLock. Returns whether the swap
    /// happened.
    /// </summary>
    private async Task<bool> SwitchFfmpegAsync(StreamSettings settings, int kbps, CancellationToken ct)
    {
        // Returns without switching when there is no live ffmpeg to replace. A stopped or exited
        // pipeline is not touched.
        if (_ffmpeg is not { } previous || _pipelineFailed || previous.Proc.HasExited)
            return false; // mid-restart - the new process will pick up the target directly

        // Set before the new process starts, so the watchdog and stats reports see the switch from
        // the start.
        _switchingToKbps = kbps;
        FfmpegInstance? next = null;
        try
        {
            next = await StartFfmpegAsync(settings, kbps, ct);
            _switchCandidate = next;

            // The new process has 15 s to produce its first progress line. Otherwise the old one
            // keeps streaming.
            if (await Task.WhenAny(next.Started.Task, Task.Delay(TimeSpan.FromSeconds(15), ct)) != next.Started.Task
                || !next.Started.Task.Result || next.Proc.HasExited)
            {
                await LogAsync($"--- switch to {kbps}kbps abandoned: the new ffmpeg process didn't start streaming ---");
                return false;
            }

            // progress=continue only proves media frames flowing locally.
            if (!await WaitForServerTakeoverAsync(previous, next, ct))
            {
                await LogAsync($"--- switch to {kbps}kbps abandoned: the server kept the old stream ---");
                return false;
            }

            // The new instance becomes current before the old one stops, so the watchdog never
            // sees the stopping process as the current, exited pipeline.
            MakeCurrent(next);
            _switchCandidate = null;
            // Cleared so the finally block does not stop the process that is now live.
            next = null;
            StateChanged?.Invoke();

            await StopInstanceAsync(previous);
            return true;
        }
        catch (OperationCanceledException)
        {
            // shutting down - the finally below stops the new process.
            return false;
        }
        catch (Exception ex)
        {
            await LogAsync($"--- switch to {kbps}kbps failed: {ex.Message} ---");
            return false;
        }
        finally
        {
            if (next is not null)
            {
                _switchCandidate = null;
                await StopInstanceAsync(next);
            }
            // Always reset, so ApplyFfmpegTarget and the watchdog resume even after a failed
            // switch.
            _switchingToKbps = 0;
        }
    }

    public async Task ApplySettingsAsync(StreamSettings settings, bool privateToCall)
    {
        var applied = settings.Clone();

        // The same switch path a bitrate change uses - one new process attempt only,
        // rather than killing the stream up front.
        if (State == StreamState.Streaming && _ffmpeg is { } ffmpeg && _cts is { } cts && applied.Engine != "Direct"
            && privateToCall == PrivateToCall)
        {
            var newMax = MaxBitrateFor(applied);
            // While reduced, the current rate is kept but capped by the new maximum. At full rate,
            // the stream moves to the new maximum. Example: current 3000, max 6000, new max 4000
            // gives 3000. Current 6000 at max 6000 gives 4000.
            var desired = CurrentBitrateKbps < MaxBitrateKbps ? Math.Min(CurrentBitrateKbps, newMax) : newMax;
            var switched = false;
            // If the lock is not free within 20 s, the seamless path is skipped and the stream
            // restarts below.
            if (await _restartLock.WaitAsync(TimeSpan.FromSeconds(20), cts.Token))
            {
                try
                {
                    switched = await SwitchFfmpegAsync(applied, desired, cts.Token);
                }
                finally
                {
                    _restartLock.Release();
                }
            }
            if (switched)
            {
                // Settings, ceiling and stream info are adopted only after a successful swap. A
                // failed swap restarts with the new settings anyway.
                _settings = applied;
                MaxBitrateKbps = newMax;
                _lastBitrateSwitchUtc = DateTime.UtcNow;
                StreamInfo = FfmpegStreamInfo(applied);
                StateChanged?.Invoke();
                return;
            }
        }

        // Anything else (direct engine, changed call privacy, a failed switch) restarts the stream.
        var server = _baseUri;
        var cookies = _cookies;
        await StopAsync();
        if (server is not null && cookies is not null)
            await StartAsync(applied, server, cookies, privateToCall);
    }

    private static int MaxBitrateFor(StreamSettings settings)
        => settings.BitrateManuallySet
            ? settings.BitrateKbps
            : FfmpegCommandBuilder.ResolveDefaultBitrateKbps(settings.Resolution, SourceOf(settings)?.Height);

    private static string FfmpegStreamInfo(StreamSettings settings)
    {
        var output = SourceOf(settings);
        return output is not null && output.Width > 0 && output.Height > 0
            ? $"H.264 (x264) · {FormatSize(FfmpegCommandBuilder.OutputSize(settings.Resolution, output.Width, output.Height))} · {settings.FramerateFps} fps"
            : $"H.264 (x264) · {settings.FramerateFps} fps";
    }

    /// <summary>
    /// Waits for the server to report the new process's session as the active one.
    /// </summary>
    private async Task<bool> WaitForServerTakeoverAsync(FfmpegInstance current, FfmpegInstance next, CancellationToken ct)
    {
        if (!_serverReportsSession)
        {
            // An older Hub deployment has no activeSession field at all - just give the new
            // stream a moment.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            return true;
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            var active = _serverActiveSession;
            if (active == next.SessionTag)
                return true;
            if (next.Proc.HasExited)
                return false;
            await Task.Delay(100, ct);
        }
        // At the deadline the swap is still accepted if the server no longer names the old
        // session, or if the old process has exited anyway.
        return _serverActiveSession != current.SessionTag || current.Proc.HasExited;
    }

    /// <summary>
    /// Adopts a new bitrate ceiling. The direct pipeline lowers its target at once; the
    /// ffmpeg pipeline re-reads the server's target after a short delay, so quick changes
    /// collapse into one switch.
    /// </summary>
    public void SetMaxBitrate(int kbps)
    {
        // Ignored unless streaming and the value is positive. A zero or negative ceiling is never
        // stored.
        if (State != StreamState.Streaming || kbps <= 0)
            return;

        MaxBitrateKbps = kbps;
        if (_direct is { } direct)
        {
            // The direct pipeline is only ever lowered here. Raising is left to later server
            // targets.
            if (direct.TargetBitrateKbps > kbps)
                direct.SetTargetBitrate(kbps);
        }
        else
        {
            // Each call pushes the due time 1.5 s further, so rapid changes lead to a single
            // switch.
            _manualSwitchDueUtc = DateTime.UtcNow.AddSeconds(1.5);
        }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Restarts a pipeline that has exited or stopped producing frames, with backoff, and
    /// gives up after three strikes.
    /// </summary>
    private async Task WatchdogAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                if (_pipelineFailed)
                    return;

                // A switch in flight owns the pipeline; the frame clock may legitimately be
                // silent for its whole duration.
                if (_switchingToKbps > 0)
                    continue;

                // The direct pipeline tracks its own last frame time.
                if (_direct is { } lastFrameSource)
                    _lastDataUtc = lastFrameSource.LastFrameUtc;

                // A closed window ends the stream on the first check, without using strikes or
                // retries.
                if (_direct?.WindowClosed == true)
                {
                    // The captured window is gone - stop for good and say which window it was.
                    _pipelineFailed = true;
                    var title = _settings?.WindowTitle;
                    LastError = (string.IsNullOrEmpty(title) ? "The window you were streaming" : "\"" + title + "\"") + " was closed, so the stream stopped.";
                    State = StreamState.Error;
                    StateChanged?.Invoke();
                    await StopPipelineAsync();
                    return;
                }

                // ffmpeg is checked before direct. Only one of the two is expected to be set.
                object? failed = _ffmpeg is { Proc.HasExited: true } exitedFfmpeg ? exitedFfmpeg
                    : _direct is { HasExited: true } exitedDirect ? exitedDirect
                    : null;

                if (failed is not null)
                {
                    _watchdogStrikes++;
                    _lastWatchdogStrikeUtc = DateTime.UtcNow;
                    // Strikes 1 and 2 retry. The third consecutive strike ends the stream for
                    // good.
                    if (_watchdogStrikes > 2)
                    {
                        _pipelineFailed = true;
                        LastError = failed switch
                        {
                            DirectStreamer failedDirect => failedDirect.FailureReason
                                ?? "The capture/encode pipeline stopped unexpectedly and could not be recovered.",
                            FfmpegInstance failedPipeline =>
                                $"The stream stopped and couldn't be restarted: {failedPipeline.Failure()} Details are in {FfmpegLogPath}.",
                            _ => "The capture/encode pipeline stopped unexpectedly and could not be recovered.",
                        };
                        State = StreamState.Error;
                        StateChanged?.Invoke();
                        await StopPipelineAsync();
                        return;
                    }

                    Notice = $"The stream stopped unexpectedly - retrying ({_watchdogStrikes}/3)...";
                    StateChanged?.Invoke();
                    // Backoff is 2^(strikes-1) seconds: 1 s after the first strike, 2 s after the
                    // second. The third strike fails the stream before any wait.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, _watchdogStrikes - 1)), ct);
                    if (_pipelineFailed)
                        return;

                    await _restartLock.WaitAsync(ct);
                    try
                    {
                        // A switch may already have started its own fresh process while the
                        // backoff above waited - RestartPipelineAsync would kill that too.
                        if (ReferenceEquals(_ffmpeg, failed) || ReferenceEquals(_direct, failed))
                            await RestartPipelineAsync(CurrentBitrateKbps, ct);
                    }
                    finally
                    {
                        _restartLock.Release();
                    }
                    continue;
                }

                // Ten seconds without progress lines (ffmpeg) or frames (direct) counts as a stall
                // and takes a strike.
                if (DateTime.UtcNow - _lastDataUtc < TimeSpan.FromSeconds(10))
                {
                    // Healthy spells clear old strikes - unrelated one-off hiccups must not
                    // add up to the permanent-failure threshold.
                    if (_watchdogStrikes > 0 && DateTime.UtcNow - _lastWatchdogStrikeUtc > TimeSpan.FromSeconds(60))
                    {
                        // Strikes are cleared only after 60 s without a new strike while data is
                        // flowing.
                        _watchdogStrikes = 0;
                        Notice = null;
                        StateChanged?.Invoke();
                    }
                    continue;
                }

                _watchdogStrikes++;
                _lastWatchdogStrikeUtc = DateTime.UtcNow;
                if (_watchdogStrikes > 2)
                {
                    _pipelineFailed = true;
                    LastError = _direct is not null
                        ? "The encoder stopped responding and could not be recovered. This can happen if NVENC fails to reacquire an encoder session - try restarting the stream."
                        : $"The encoder stopped responding and could not be recovered. Details are in {FfmpegLogPath}.";
                    State = StreamState.Error;
                    StateChanged?.Invoke();
                    await StopPipelineAsync();
                    return;
                }

                await _restartLock.WaitAsync(ct);
                try
                {
                    // Restarts at the current bitrate. A stalled direct pipeline also waits 300 ms
                    // between teardown and relaunch.
                    await RestartPipelineAsync(CurrentBitrateKbps, ct);
                }
                finally
                {
                    _restartLock.Release();
                }

                Notice = "The encoder stopped responding and was automatically restarted.";
                StateChanged?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            // expected on stop
        }
        catch (Exception ex)
        {
            // An error that arrives after cancellation is not reported, so a normal stop never
            // shows as a failure.
            if (!ct.IsCancellationRequested)
            {
                _pipelineFailed = true;
                LastError = ex.Message;
                State = StreamState.Error;
                StateChanged?.Invoke();
            }
        }
    }

    private async Task StopPipelineAsync()
    {
        if (_direct is not null)
        {
            // Awaited before clearing, so the streamer is fully stopped before it is released.
            await _direct.StopAsync();
            _direct = null;
        }
        if (_ffmpeg is { } current)
        {
            // The field is cleared before the slow stop, so other code stops treating this
            // instance as live.
            _ffmpeg = null;
            await StopInstanceAsync(current);
        }
    }

    public async Task StopAsync()
    {
        await ShutdownAsync();
        State = StreamState.Idle;
        StateChanged?.Invoke();
    }

    private async Task ShutdownAsync()
    {
        // Cancelling first ends both loops and any switch wait, so the awaits below do not hang.
        _cts?.Cancel();

        if (_watchdogTask is not null)
        {
            try { await _watchdogTask; } catch { }
        }
        if (_controlTask is not null)
        {
            try { await _controlTask; } catch { }
        }
        // After the control loop returns, so no new switch can be started behind the wait.
        if (_switchTask is not null)
        {
            try { await _switchTask; } catch { }
        }

        // Cleared so a later StartAsync does not await tasks from this run.
        _watchdogTask = _controlTask = _switchTask = null;

        await StopPipelineAsync();

        _statsHttp?.Dispose();
        _statsHttp = null;
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        if (_direct is not null)
        {
            try
            {
                // Dispose is synchronous, so this blocks until the direct streamer stops.
                _direct.StopAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // best effort on app exit
            }
        }
        // The switch candidate is included, so a process that was starting for a swap is not left
        // running.
        FfmpegInstance[] instances = [.. new[] { _ffmpeg, _switchCandidate }.OfType<FfmpegInstance>()];
        if (instances.Length > 0)
        {
            try
            {
                // The graceful stop is capped at 5 s overall. Anything still alive is killed with
                // its process tree below.
                Task.Run(() => Task.WhenAll(instances.Select(StopInstanceAsync)))
                    .Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
                // best effort on app exit; the kill below covers anything still running
            }
            foreach (var instance in instances)
            {
                try
                {
                    if (!instance.Proc.HasExited)
                        instance.Proc.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }
        }
        _cts?.Dispose();
        _statsHttp?.Dispose();
    }


    private record WhipTokenResponse(string Token);

    private record MeResponse(string Username, List<string>? Features);

    private record StatsResponse(
        int? TargetBitrateKbps,
        int? ActualKbps,
        string? ActiveSession,
        string? Publisher,
        double? ServerTimeMs,
        string? ReducedFor = null,
        int? ReducedViewers = null,
        int? Viewers = null,
        List<string>? ViewerNames = null);
}
