using System.Diagnostics;

namespace HubDesktop.Streaming;

/// <summary>
/// The Direct engine: desktop capture on the GPU, NVENC encoding and a WebRTC (WHIP) publisher of its
/// own, with no ffmpeg. It measures its own rate and frame times, since there is no ffmpeg progress
/// output for the publisher's watchdog to read. It captures whole monitors (Desktop Duplication).
/// </summary>
internal sealed class DirectStreamer
{
    private DesktopDuplicationCapture? _capture;
    private GpuScaler? _scaler;
    private HdrToP010Converter? _hdr;
    private NvEncVideoEncoder? _encoder;
    private WebRtcPublisher? _publisher;
    private DirectAudioPublisher? _audio;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private StreamSettings _settings = new();
    private Uri? _whipUri;
    private Func<CancellationToken, Task<string>>? _mintToken;
    /// <summary>What was sent in the last two seconds, for the measured rate.</summary>
    private readonly Queue<(DateTime At, int Bytes)> _sent = new();
    /// <summary>Set from any thread, applied by the encoding thread: NVENC is driven from one thread.</summary>
    private volatile int _targetKbps;
    /// <summary>The process went ahead in the GPU's queue, and goes back when this stops.</summary>
    private bool _prioritised;

    /// <summary>A note from the sound capture (for example why the Hub's own sound is in it).</summary>
    public string? AudioNote { get; private set; }

    /// <summary>Why HDR was asked for but not used; null when HDR is on or wasn't asked for.</summary>
    public string? HdrUnavailableReason { get; private set; }

    /// <summary>Codec, size and frame rate, reported to the server as the stream's setup.</summary>
    public string StreamDetails { get; private set; } = "";

    /// <summary>When the last frame went out, for the publisher's stall check.</summary>
    public DateTime LastFrameUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>The captured window has gone, which ends the stream without retries. This engine
    /// streams monitors only (StartAsync refuses a window), so no window closes under it.</summary>
    public bool WindowClosed => false;

    public bool HasExited { get; private set; }

    /// <summary>Why it stopped, shown to the user when the watchdog gives up.</summary>
    public string? FailureReason { get; private set; }

    public int ActualBitrateKbps { get; private set; }

    /// <summary>Null until measured.</summary>
    public double? EncodeMsPerFrame { get; private set; }

    /// <summary>Capture to send time of a frame; null until measured.</summary>
    public double? PipelineMs { get; private set; }

    public int TargetBitrateKbps => _targetKbps;

    /// <summary>Why the Direct engine can't stream the settings' source on this PC - NvencSupport's answer
    /// for the monitor and codec - or null when it can; with the capability of the monitor's GPU.</summary>
    public static string? Problem(StreamSettings settings, out NvencCapability? capability)
    {
        capability = null;
        if (settings.SourceType != "monitor")
            return "The Direct engine streams a whole monitor - pick a monitor, or use the ffmpeg / software engine for a window or a camera.";
        var monitor = int.TryParse(settings.SourceId, out var m) ? m : 0;
        var capabilities = NvencSupport.ProbeMonitors();
        if (monitor >= capabilities.Count)
            return capabilities.Count == 0
                ? "This PC has no graphics card with a monitor on it that the Direct engine can capture and encode on (no NVIDIA GPU with NVENC). Use the ffmpeg / software engine."
                : $"Monitor {monitor + 1} isn't connected any more - pick another monitor.";
        capability = capabilities[monitor];
        return capability.ProblemWith(settings.Codec);
    }

    /// <summary>
    /// Connects and starts sending. The token minter lets it reconnect with a fresh token on its
    /// own. On failure it cleans up after itself: the publisher hasn't kept a reference to stop it.
    /// </summary>
    public async Task StartAsync(StreamSettings settings, int bitrateKbps, Uri whipUri, string token,
        Func<CancellationToken, Task<string>> mintToken, CancellationToken ct)
    {
        if (Problem(settings, out var found) is { } problem) throw new InvalidOperationException(problem);
        var capability = found!;
        var monitor = int.TryParse(settings.SourceId, out var m) ? m : 0;
        var codec = settings.Codec == "h265_nvenc" ? VideoCodec.H265 : VideoCodec.H264;
        _settings = settings;
        _whipUri = whipUri;
        _mintToken = mintToken;
        _targetKbps = bitrateKbps;
        try
        {
            // HDR goes out as HEVC Main10 only, so the capture is asked for it only when that can be encoded.
            _capture = new DesktopDuplicationCapture(monitor, settings.Hdr && codec == VideoCodec.H265 && capability.Hdr10Bit);
            HdrUnavailableReason = !settings.Hdr || _capture.Hdr != null ? null
                : codec != VideoCodec.H265 ? "HDR needs H.265 (NVENC)"
                : !capability.Hdr10Bit ? capability.GpuName + " can't encode 10-bit H.265"
                : _capture.HdrUnavailableReason ?? "the monitor isn't in HDR mode";
            var (width, height) = FfmpegCommandBuilder.OutputSize(settings.Resolution, _capture.Width, _capture.Height);
            if (_capture.Hdr != null)
            {
                _hdr = new HdrToP010Converter(_capture.Device, _capture.Width, _capture.Height, width, height);
                (width, height) = (_hdr.Width, _hdr.Height);
            }
            else if (width != _capture.Width || height != _capture.Height)
                _scaler = new GpuScaler(_capture.Device, _capture.Width, _capture.Height, width, height);
            _encoder = new NvEncVideoEncoder(_capture.Device, width, height, codec, _capture.Hdr, bitrateKbps,
                settings.FramerateFps, settings.EncoderSpeed, settings.LatencyMode);
            GpuPriority.Raise(_capture.Device);
            _publisher = await WebRtcPublisher.ConnectAsync(whipUri, token, ct);
            _cts = new CancellationTokenSource();
            await StartAudioAsync();
            StreamDetails = $"{(codec == VideoCodec.H265 ? "H.265" : "H.264")} (NVENC) · {width}×{height} · {settings.FramerateFps} fps";
            GpuPriority.Streaming(_prioritised = true);
            LastFrameUtc = DateTime.UtcNow;
            var stop = _cts.Token;
            _loop = Task.Factory.StartNew(() => Run(stop), TaskCreationOptions.LongRunning);
        }
        catch
        {
            await StopAsync();
            throw;
        }
    }

    /// <summary>The sound goes on the publisher's connection, so a new connection gets a new one.</summary>
    private async Task StartAudioAsync()
    {
        if (!_settings.AudioEnabled) return;
        _audio = await DirectAudioPublisher.CreateAsync(_settings.AudioDeviceId, _settings.ExcludeHubAudio, _publisher!);
        AudioNote = _audio.Note;
        _audio.Start(_cts!.Token);
    }

    /// <summary>Captures at the frame rate, re-sending the held picture while the desktop stands still,
    /// as the replay's direct source does.</summary>
    private void Run(CancellationToken ct)
    {
        var frameMs = 1000.0 / _settings.FramerateFps;
        var clock = Stopwatch.StartNew();
        double next = 0;
        bool captured = false, keyframe = true;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var wait = next - clock.Elapsed.TotalMilliseconds;
                if (captured && wait > 0.3) FrameClock.Sleep(wait);
                if (_capture!.AcquireFrame(captured ? 0 : (int)frameMs)) captured = true;
                if (!captured || clock.Elapsed.TotalMilliseconds < next) continue;

                var began = clock.Elapsed.TotalMilliseconds;
                if (_targetKbps != _encoder!.BitrateKbps) _encoder.Reconfigure(_targetKbps);
                var texture = _capture.HoldTexture;
                if (_hdr != null) { _hdr.Convert(texture); texture = _hdr.Output; }
                else if (_scaler != null) { _scaler.Scale(texture); texture = _scaler.Output; }
                var encodeBegan = clock.Elapsed.TotalMilliseconds;
                // A new connection's viewers can only start decoding at a keyframe.
                var data = _encoder.EncodeFrame(texture, clock.ElapsedMilliseconds, keyframe);
                var encodeMs = clock.Elapsed.TotalMilliseconds - encodeBegan;
                keyframe = false;
                _publisher!.SendVideoFrame(data, (uint)(90000 / _settings.FramerateFps));
                if (_publisher.Failure != null)
                {
                    Reconnect(ct);
                    keyframe = true;
                }
                Measure(data.Length, encodeMs, clock.Elapsed.TotalMilliseconds - began);

                next += frameMs;
                // Fallen behind by more than a frame: the schedule starts again from now, no burst.
                if (next < clock.Elapsed.TotalMilliseconds) next = clock.Elapsed.TotalMilliseconds + frameMs;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Error("direct stream", ex);
            FailureReason = "The Direct engine stopped: " + ex.Message;
            HasExited = true;
        }
    }

    /// <summary>A lost connection is made again with a fresh token, three tries a second or two apart.</summary>
    private void Reconnect(CancellationToken ct)
    {
        Log.Info("direct stream: " + _publisher!.Failure + " - connecting again");
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var token = _mintToken!(ct).GetAwaiter().GetResult();
                var next = WebRtcPublisher.ConnectAsync(_whipUri!, token, ct).GetAwaiter().GetResult();
                StopAudio();
                _publisher.Dispose();
                _publisher = next;
                StartAudioAsync().GetAwaiter().GetResult();
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                if (attempt == 3) throw new InvalidOperationException("the connection to the server broke and couldn't be made again (" + ex.Message + ").", ex);
                Thread.Sleep(1000 * attempt);
            }
        }
    }

    private void Measure(int bytes, double encodeMs, double pipelineMs)
    {
        var now = DateTime.UtcNow;
        LastFrameUtc = now;
        _sent.Enqueue((now, bytes));
        while (_sent.Peek().At < now.AddSeconds(-2)) _sent.Dequeue();
        ActualBitrateKbps = (int)(_sent.Sum(s => (long)s.Bytes) * 8 / 2000);
        // Smoothed over the last few dozen frames, so one slow frame doesn't swing the figure.
        EncodeMsPerFrame = EncodeMsPerFrame is { } e ? e * 0.95 + encodeMs * 0.05 : encodeMs;
        PipelineMs = PipelineMs is { } p ? p * 0.95 + pipelineMs * 0.05 : pipelineMs;
    }

    /// <summary>Changes the encoder's bitrate on the fly, without a new session.</summary>
    public void SetTargetBitrate(int kbps) => _targetKbps = kbps;

    private void StopAudio()
    {
        if (_audio is not { } audio) return;
        _audio = null;
        try { audio.StopAsync().GetAwaiter().GetResult(); } catch (Exception ex) { Log.Error("stopping the direct stream's sound", ex); }
        audio.Dispose();
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop is { } loop)
        {
            try { await loop; } catch { /* it has already said why */ }
        }
        _loop = null;
        StopAudio();
        _publisher?.Dispose();
        _encoder?.Dispose();
        _scaler?.Dispose();
        _hdr?.Dispose();
        _capture?.Dispose();
        (_publisher, _encoder, _scaler, _hdr, _capture) = (null, null, null, null, null);
        if (_prioritised) GpuPriority.Streaming(_prioritised = false);
    }
}
