namespace HubDesktop.Streaming;

/// <summary>
/// The Direct engine: desktop or window capture on the GPU, NVENC encoding and a WebRTC (WHIP)
/// publisher of its own, with no ffmpeg. It measures its own rate and frame times, since there is
/// no ffmpeg progress output for the publisher's watchdog to read.
/// </summary>
internal sealed class DirectStreamer
{
    /// <summary>A note from the sound capture (for example why the Hub's own sound is in it).</summary>
    public string? AudioNote => throw new NotImplementedException("[stream]");

    /// <summary>Why HDR was asked for but not used; null when HDR is on or wasn't asked for.</summary>
    public string? HdrUnavailableReason => throw new NotImplementedException("[stream]");

    /// <summary>Codec, size and frame rate, reported to the server as the stream's setup.</summary>
    public string StreamDetails => throw new NotImplementedException("[stream]");

    /// <summary>When the last frame went out, for the publisher's stall check.</summary>
    public DateTime LastFrameUtc => throw new NotImplementedException("[stream]");

    /// <summary>The captured window has gone, which ends the stream without retries.</summary>
    public bool WindowClosed => throw new NotImplementedException("[stream]");

    public bool HasExited => throw new NotImplementedException("[stream]");

    /// <summary>Why it stopped, shown to the user when the watchdog gives up.</summary>
    public string? FailureReason => throw new NotImplementedException("[stream]");

    public int ActualBitrateKbps => throw new NotImplementedException("[stream]");

    /// <summary>Null until measured.</summary>
    public double? EncodeMsPerFrame => throw new NotImplementedException("[stream]");

    /// <summary>Capture to send time of a frame; null until measured.</summary>
    public double? PipelineMs => throw new NotImplementedException("[stream]");

    public int TargetBitrateKbps => throw new NotImplementedException("[stream]");

    /// <summary>
    /// Connects and starts sending. The token minter lets it reconnect with a fresh token on its
    /// own. On failure it cleans up after itself: the publisher hasn't kept a reference to stop it.
    /// </summary>
    public Task StartAsync(StreamSettings settings, int bitrateKbps, Uri whipUri, string token,
        Func<CancellationToken, Task<string>> mintToken, CancellationToken ct) =>
        throw new NotImplementedException("[stream]");

    /// <summary>Changes the encoder's bitrate on the fly, without a new session.</summary>
    public void SetTargetBitrate(int kbps) => throw new NotImplementedException("[stream]");

    public Task StopAsync() => throw new NotImplementedException("[stream]");
}
