using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using HubDesktop.Streaming;
using Vortice.Direct3D11;

namespace HubDesktop.Replay;

// When something is already capturing the source monitor (an active stream), a second DXGI
// duplication on that output fails with a generic E_INVALIDARG and can yield no frames at all —
// with "Try Again" that means the request hangs forever. Reject it up front with a clear reason instead.

// Encode-only capture pipeline for replay (no local display, no decoder). Grabs desktop frames via
// Desktop Duplication, optionally scales or HDR-tonemaps on the GPU, NVENC-encodes H.265 with
// periodic IDRs, and writes an Annex-B stream to the output stream.
sealed class DirectReplaySource : IDisposable
{
    // fps (not the monitor's refresh rate) is the capture rate, so the encoder keeps emitting IDRs
    readonly DesktopDuplicationCapture _capture;
    readonly HdrToP010Converter? _hdr;
    readonly GpuScaler? _scaler;
    readonly NvEncVideoEncoder _encoder;
    readonly int _fps;
    bool _disposed;
    /// <summary>
    /// Per-monitor count of live sources, guarded by locking the dictionary itself. Dispose
    /// decrements it exactly once.
    /// </summary>
    static readonly Dictionary<int, int> Capturing = new();

    public bool IsHdr => _capture.Hdr != null;
    public int Width { get; }
    public int Height { get; }
    public int MonitorIndex { get; }

    public static bool IsCapturing(int monitorIndex)
    {
        lock (Capturing) return Capturing.GetValueOrDefault(monitorIndex) > 0;
    }

    public DirectReplaySource(int monitorIndex, Rectangle area,
        int width, int height, int fps, int bitrateKbps, bool hdr)
    {
        _fps = fps;
        MonitorIndex = monitorIndex;
        _capture = new DesktopDuplicationCapture(monitorIndex, hdr);
        try
        {
            // an area covering the whole capture (ignoring the 2px encoder padding) is a no-op
            bool wholeDesktop = area.X == 0 && area.Y == 0
                && area.Width == (_capture.Width & ~1) && area.Height == (_capture.Height & ~1);
            if (_capture.Hdr != null)
                _hdr = new HdrToP010Converter(_capture.Device, _capture.Width, _capture.Height, width, height,
                    wholeDesktop ? null : area);
            else if (!wholeDesktop || width != _capture.Width || height != _capture.Height)
                _scaler = new GpuScaler(_capture.Device, _capture.Width, _capture.Height, width, height,
                    wholeDesktop ? null : area);
            // The HDR converter may settle on its own output size, so the encoder uses that size
            // rather than the requested one.
            Width = _hdr?.Width ?? width;
            Height = _hdr?.Height ?? height;
            _encoder = new NvEncVideoEncoder(_capture.Device, Width, Height, VideoCodec.H265, _capture.Hdr,
                bitrateKbps, fps, "Quality", "Normal", 1000);
        }
        catch
        {
            _scaler?.Dispose();
            _hdr?.Dispose();
            _capture.Dispose();
            throw;
        }
        // Count this monitor as captured only once every resource exists, so a failed constructor
        // never leaves the count raised.
        lock (Capturing) Capturing[monitorIndex] = Capturing.GetValueOrDefault(monitorIndex) + 1;
    }

    public void Run(Stream output, CancellationToken ct)
    {
        double frameMs = 1000.0 / _fps;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double nextFrameMs = 0;
        bool everCaptured = false;
        while (!ct.IsCancellationRequested)
        {
            // wait only until the next capture slot
            double waitMs = nextFrameMs - sw.Elapsed.TotalMilliseconds;
            // Once frames are flowing, sleep until the next slot, but skip waits of 0.3 ms or
            // less, where sleeping would likely overshoot the slot.
            if (everCaptured && waitMs > 0.3) FrameClock.Sleep(waitMs);
            // Until the first frame arrives, block up to one frame interval so the loop doesn't
            // spin. After that, poll with zero timeout and re-encode the held texture when the
            // desktop is unchanged, keeping output at a fixed fps.
            if (_capture.AcquireFrame(everCaptured ? 0 : (int)frameMs)) everCaptured = true;
            if (!everCaptured || sw.Elapsed.TotalMilliseconds < nextFrameMs) continue;
            var tex = _capture.HoldTexture!;
            if (_hdr != null) { _hdr.Convert(_capture.HoldTexture!); tex = _hdr.Output!; }
            else if (_scaler != null) { _scaler.Scale(_capture.HoldTexture!); tex = _scaler.Output!; }
            var data = _encoder.EncodeFrame(tex, sw.ElapsedMilliseconds);
            output.Write(data);
            output.Flush();
            nextFrameMs += frameMs;
            // If encoding fell behind by more than one slot, restart the schedule from now instead
            // of bursting to catch up. For example, at 60 fps (16.67 ms) a 50 ms stall skips the
            // missed slots.
            if (nextFrameMs < sw.Elapsed.TotalMilliseconds) nextFrameMs = sw.Elapsed.TotalMilliseconds + frameMs;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The encoder is released first, before the textures it reads from and the capture device
        // it was created on.
        _encoder.Dispose();
        _scaler?.Dispose();
        _hdr?.Dispose();
        _capture.Dispose();
        lock (Capturing) Capturing[MonitorIndex] = Capturing.GetValueOrDefault(MonitorIndex) - 1;
    }
}
