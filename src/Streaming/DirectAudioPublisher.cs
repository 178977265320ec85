using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Concentus.Structs;
using Concentus.Enums;

namespace HubDesktop.Streaming;

/// <summary>
/// Desktop audio: loopback capture → float → resample to 48k stereo → Opus encoder → the publisher's audio
/// track, one 20 ms frame at a time, paced by a stopwatch.
/// </summary>
public sealed class DirectAudioPublisher : IDisposable
{
    const int SampleRate = 48000, Channels = 2;
    /// <summary>
    /// Opus accepts only a few frame sizes; 960 samples is the 20 ms size at 48 kHz.
    /// </summary>
    const int FrameSamplesPerChannel = 960;                             // 20 ms at 48 kHz
    /// <summary>
    /// RTP timestamps for Opus advance at 48 kHz, so each frame moves the clock by 960.
    /// </summary>
    const uint RtpDurationPerFrame = 960;
    const int FrameFloats = FrameSamplesPerChannel * Channels;          // 1920 interleaved floats

    readonly IWaveIn _capture;
    readonly BufferedWaveProvider _buffer;
    readonly ISampleProvider _resampled;      // 48k stereo float
    readonly OpusEncoder _encoder;
    readonly WebRtcPublisher _publisher;
    CancellationTokenSource? _cts;
    Task? _writerTask;

    public string? Note { get; }              // note from the capture source, for the log

    public static async Task<DirectAudioPublisher> CreateAsync(
        string? deviceId,
        bool excludeHub,
        WebRtcPublisher publisher,
        int? onlyProcessId = null)
    {
        var (capture, note) = await LoopbackSource.CreateAsync(deviceId, excludeHub, onlyProcessId).ConfigureAwait(false);
        return new DirectAudioPublisher(capture, note, publisher);
    }

    DirectAudioPublisher(IWaveIn capture, string? note, WebRtcPublisher publisher)
    {
        _publisher = publisher;
        Note = note;
        _capture = capture;
        // ReadFully pads short reads with silence so the pacer always gets whole frames; on overflow the
        // excess is dropped rather than growing the delay.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat) { ReadFully = true, DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromMilliseconds(500) };

        // Channels are fixed before resampling so the resampler only ever sees one or two
        // channels.
        ISampleProvider sp = _buffer.ToSampleProvider(); // handles float/PCM16 from the device
        // Normalise channel count up front: 1ch → 2ch mono-to-stereo; >2ch (a 5.1/7.1 "Speakers" endpoint)
        // → downmix to stereo.
        if (sp.WaveFormat.Channels == 1) sp = new MonoToStereoSampleProvider(sp);
        else if (sp.WaveFormat.Channels > 2) sp = new SurroundDownmixProvider(sp);

        if (sp.WaveFormat.SampleRate != SampleRate)
        {
            _resampled = new WdlResamplingSampleProvider(sp, SampleRate);
        }
        else _resampled = sp;

        // The encoder is fixed at 48 kHz stereo, so every frame passed to it must be 960 stereo
        // samples.
        _encoder = new OpusEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO) { Bitrate = 128000 };

        var capturePriorityBoosted = false;
        _capture.DataAvailable += (_, e) =>
        {
            // Raises the priority of whichever thread delivers capture data, once; a failure is
            // ignored and not retried.
            if (!capturePriorityBoosted)
            {
                try { Thread.CurrentThread.Priority = ThreadPriority.Highest; } catch { }
                capturePriorityBoosted = true;
            }

            if (e.BytesRecorded > 0) _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        };
    }

    public void Start(CancellationToken ct)
    {
        _capture.StartRecording();
        // Linked so either the caller's token or StopAsync can end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _writerTask = Task.Run(() => PrimeThenEncodeLoop(_cts.Token));
    }

    /// <summary>Prime the delay buffer before pacing: wait until ~150ms is buffered (or 2s passes) so the
    /// first encode doesn't have to start sending tiny already-late chunks while the loopback capture is still warming up.</summary>
    void PrimeThenEncodeLoop(CancellationToken ct)
    {
        var prime = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested && _buffer.BufferedDuration < TimeSpan.FromMilliseconds(150) && prime.ElapsedMilliseconds < 2000)
            Thread.Sleep(10);
        EncodeLoop(ct);
    }

    void EncodeLoop(CancellationToken ct)
    {
        var floatBuf = new float[FrameFloats];
        var shortBuf = new short[FrameFloats];
        var encoded = new byte[4000];
        var sw = Stopwatch.StartNew();
        long producedFrames = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The frame count is derived from elapsed time instead of a sleep count, so drift
                // from Sleep's jitter doesn't build up; at 1000 ms the target is 50 frames.
                var targetFrames = (long)(sw.Elapsed.TotalMilliseconds / 20.0);
                var due = targetFrames - producedFrames;
                // After a long stall, skip ahead rather than machine-gunning to catch up (it'd arrive late anyway).
                if (due > 25) { producedFrames = targetFrames - 25; due = 25; }
                // Cap the catch-up burst per pass.
                if (due > 2) due = 2;
                for (int i = 0; i < due && !ct.IsCancellationRequested; i++)
                {
                    int n = _resampled.Read(floatBuf, 0, floatBuf.Length);
                    // Short reads are filled with silence so the encoder always gets a whole
                    // frame.
                    if (n < floatBuf.Length) System.Array.Clear(floatBuf, n, floatBuf.Length - n);
                    for (int j = 0; j < floatBuf.Length; j++)
                    {
                        var s = floatBuf[j];
                        // Clamped so out-of-range float samples don't wrap when cast to short.
                        if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
                        shortBuf[j] = (short)(s * 32767f);
                    }
                    int len = _encoder.Encode(shortBuf, 0, FrameSamplesPerChannel, encoded, 0, encoded.Length);
                    // Copied because the encode buffer is reused on the next frame.
                    _publisher.SendAudioFrame(encoded.AsSpan(0, len).ToArray(), RtpDurationPerFrame);
                    producedFrames++;
                }
                // A 5 ms sleep is finer than the 20 ms frame, keeping pacing error small.
                Thread.Sleep(5);
            }
        }
        catch (Exception ex) { Log.Error("streaming the sound", ex); /* capture or encoder error — stop the loop */ }
    }

    public async Task StopAsync()
    {
        // Cancellation comes first so the loop exits before capture stops feeding it.
        _cts?.Cancel();
        try { _capture.StopRecording(); } catch { }
        if (_writerTask != null) { try { await _writerTask.ConfigureAwait(false); } catch { } }
    }

    public void Dispose() { try { _capture.Dispose(); } catch { } _cts?.Dispose(); }
}

/// <summary>Downmix a surround float stream (5.1/7.1) to stereo using BS.775 coefficients:
/// front L/R passed, centre + surrounds folded in at −3 dB, LFE dropped. Output is stereo.</summary>
sealed class SurroundDownmixProvider : ISampleProvider
{
    const float M3dB = 0.7071f;
    readonly ISampleProvider _source;
    readonly int _sourceChannels;
    readonly float[] _leftGains, _rightGains;   // indexed by source channel
    public WaveFormat WaveFormat { get; }
    float[] _sourceBuffer = System.Array.Empty<float>();

    public SurroundDownmixProvider(ISampleProvider source)
    {
        _source = source;
        _sourceChannels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        // Positions: FL FR [FC] [LFE] [RL RR | SL SR]
        (_leftGains, _rightGains) = _sourceChannels switch
        {
            6 => (new float[] { 1, 0, M3dB, 0,    M3dB, 0 },    new float[] { 0, 1, M3dB, 0,    0, M3dB }),
            8 => (new float[] { 1, 0, M3dB, 0, M3dB, 0, M3dB, 0 }, new float[] { 0, 1, M3dB, 0, 0, M3dB, 0, M3dB }),
            _ => (FrontOnly(_sourceChannels, 0),                   FrontOnly(_sourceChannels, 1)),
        };
    }

    static float[] FrontOnly(int channels, int index) { var g = new float[channels]; g[index] = 1f; return g; }

    public int Read(float[] buffer, int offset, int count)
    {
        // count is in stereo floats; for example, 1920 floats with 6 channels asks the source for
        // 5760.
        int sourceFloats = count / 2 * _sourceChannels;
        if (_sourceBuffer.Length < sourceFloats) _sourceBuffer = new float[sourceFloats];
        int read = _source.Read(_sourceBuffer, 0, sourceFloats);
        // Only whole source frames are mixed, so a trailing partial frame is dropped.
        int frames = read / _sourceChannels;
        for (int f = 0; f < frames; f++)
        {
            int s = f * _sourceChannels;
            float left = 0, right = 0;
            for (int ch = 0; ch < _sourceChannels; ch++)
            {
                float sample = _sourceBuffer[s + ch];
                left += sample * _leftGains[ch];
                right += sample * _rightGains[ch];
            }
            buffer[offset + f * 2] = left;
            buffer[offset + f * 2 + 1] = right;
        }
        // Returns stereo floats written, which is twice the number of whole source frames read.
        return frames * 2;
    }
}
