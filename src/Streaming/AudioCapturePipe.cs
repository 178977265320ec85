using System.Diagnostics;
using System.IO.Pipes;
using NAudio.Wave;

namespace HubDesktop.Streaming;

/// <summary>
/// Runs the stream's audio loopback capture and streams the raw samples to a named pipe,
/// which ffmpeg reads as its audio input.
///
/// WASAPI loopback delivers audio only while something renders, so during quiet
/// stretches the pipe is filled with silence to keep the audio timeline in step with
/// the wall clock.
/// </summary>
public sealed class AudioCapturePipe : IDisposable
{
    readonly IWaveIn _capture;
    readonly NamedPipeServerStream _pipe;
    readonly int _bytesPerSecond;
    readonly int _blockAlign;
    /// <summary>
    /// Capture callbacks only enqueue copies under _lock. The writer drains the queue every 20 ms,
    /// so the capture thread never blocks on the pipe.
    /// </summary>
    readonly Queue<byte[]> _queue = new();
    readonly object _lock = new();
    CancellationTokenSource? _cts;
    Task? _writerTask;

    public string PipeName { get; }
    public string PipePath => $@"\\.\pipe\{PipeName}";
    public WaveFormatInfo Format { get; }
    /// <summary>Human-readable note about how this audio was captured, for the log.</summary>
    public string Note { get; }

    /// <summary>
    /// Opens the loopback capture for the given device and wraps it in a pipe.
    /// </summary>
    public static async Task<AudioCapturePipe> CreateAsync(string deviceId, bool excludeHub)
    {
        // No sound device at all (a PC or VM without one): a capture that never delivers, so the writer
        // gives ffmpeg silence and it still has its audio input.
        try
        {
            var (capture, note) = await LoopbackSource.CreateAsync(deviceId, excludeHub);
            return new AudioCapturePipe(capture, note);
        }
        catch (Exception e)
        {
            Log.Info("no sound to capture (" + e.Message + "): silence instead");
            return new AudioCapturePipe(new Silence(), "No sound device, so the sound is silence.");
        }
    }

    sealed class Silence : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable { add { } remove { } }
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public void StartRecording() { }
        public void StopRecording() { }
        public void Dispose() { }
    }

    AudioCapturePipe(IWaveIn capture, string note)
    {
        // A fresh pipe name per stream; only one client may connect.
        PipeName = "vsaudio_" + Guid.NewGuid().ToString("N");
        Note = note;

        _capture = capture;
        Format = new WaveFormatInfo(_capture.WaveFormat.SampleRate, _capture.WaveFormat.Channels,
            _capture.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat);
        _bytesPerSecond = _capture.WaveFormat.AverageBytesPerSecond;
        _blockAlign = _capture.WaveFormat.BlockAlign;

        // The pipe allows a single instance and is write-only from this side. The async option is
        // needed for WaitForConnectionAsync and WriteAsync.
        _pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        _capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded == 0) return;
            // The event's buffer may be reused by the capture after the handler returns, so the
            // bytes are copied out first.
            var copy = new byte[e.BytesRecorded];
            Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
            lock (_lock) _queue.Enqueue(copy);
        };
    }

    /// <summary>Starts capture and the pipe writer; returns once ffmpeg has connected.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This caps the wait for ffmpeg to connect at 8 seconds. The catch filter turns only this
        // timeout into a TimeoutException; a caller cancellation propagates unchanged.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));

        try
        {
            // WaitAsync: Mono's pipe wait doesn't end on cancellation, so a dead ffmpeg would hang it.
            await _pipe.WaitForConnectionAsync(timeoutCts.Token).WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"ffmpeg never connected to the audio pipe - it likely failed to start. Check {StreamPublisher.FfmpegLogPath}.");
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Recording starts only after the connection is made, so nothing queues up while no reader
        // exists.
        _capture.StartRecording();
        _writerTask = Task.Run(() => WriteLoopAsync(_cts.Token));
    }

    async Task WriteLoopAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        double writtenSeconds = 0;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            while (!ct.IsCancellationRequested && await timer.WaitForNextTickAsync(ct))
            {
                List<byte[]>? batch = null;
                lock (_lock)
                {
                    if (_queue.Count > 0)
                    {
                        batch = new List<byte[]>(_queue);
                        _queue.Clear();
                    }
                }

                if (batch is not null)
                {
                    foreach (var chunk in batch)
                    {
                        await _pipe.WriteAsync(chunk, ct);
                    }
                    // After real audio is written, the timeline is treated as caught up to now.
                    // Silence only fills time after the last captured batch.
                    writtenSeconds = sw.Elapsed.TotalSeconds;
                }
                else
                {
                    // Nothing captured: write silence up to the wall clock so ffmpeg's
                    // audio timeline keeps pace with the video.
                    double now = sw.Elapsed.TotalSeconds;
                    // The silence length is the elapsed gap times the byte rate. For example, 48
                    // kHz stereo float is 384,000 B/s, so a 20 ms gap is 7,680 bytes.
                    int gapBytes = (int)((now - writtenSeconds) * _bytesPerSecond);
                    gapBytes -= gapBytes % _blockAlign; // whole sample frames only
                    if (gapBytes > 0)
                    {
                        await _pipe.WriteAsync(new byte[gapBytes], ct);
                        // Only the whole frames written are counted. The leftover fraction carries
                        // into the next gap instead of being lost.
                        writtenSeconds += (double)gapBytes / _bytesPerSecond;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // ffmpeg went away
    }

    public async Task StopAsync()
    {
        // Cancelling first makes the writer loop exit before recording stops and the task is
        // awaited.
        _cts?.Cancel();
        try { _capture.StopRecording(); } catch { }
        if (_writerTask is not null)
        {
            try { await _writerTask; } catch { }
        }
    }

    public void Dispose()
    {
        try { _capture.Dispose(); } catch { }
        try { _pipe.Dispose(); } catch { }
        _cts?.Dispose();
    }
}
