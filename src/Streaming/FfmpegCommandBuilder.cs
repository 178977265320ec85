using System.Globalization;

namespace HubDesktop.Streaming;

/// <summary>The ffmpeg engine's command line, and the sizes and bitrates it picks.</summary>
internal static class FfmpegCommandBuilder
{
    /// <summary>The resolutions offered besides "Native", by height, with the bitrate each gets by default
    /// (H.264 at up to 60 fps looks clean at these).</summary>
    private static readonly (string Key, int Height, int Kbps)[] Resolutions =
    [
        ("480p", 480, 2500), ("720p", 720, 5000), ("1080p", 1080, 8000), ("1440p", 1440, 14000), ("2160p", 2160, 25000),
    ];

    /// <summary>What the stream window offers.</summary>
    public static IEnumerable<ResolutionOption> Options =>
        [new("Native", "Native (as captured)"), .. Resolutions.Select(r => new ResolutionOption(r.Key, r.Key))];

    /// <summary>The bitrate a resolution gets when it wasn't set by hand; "Native" follows the
    /// source's height, when it is known: the bitrate of the largest listed height the source reaches.</summary>
    public static int ResolveDefaultBitrateKbps(string resolution, int? sourceHeight)
    {
        if (Resolutions.FirstOrDefault(r => r.Key == resolution) is { Key: not null } listed) return listed.Kbps;
        // Without a size, as the settings' own default bitrate is.
        if (sourceHeight is not { } height) return 8000;
        return Resolutions.LastOrDefault(r => r.Height <= height) is { Key: not null } reached ? reached.Kbps : Resolutions[0].Kbps;
    }

    /// <summary>The size the stream goes out at, from the chosen resolution and the source's size:
    /// never larger than the source, the aspect kept, both sides even (H.264's 4:2:0 needs it).</summary>
    public static (int W, int H) OutputSize(string resolution, int sourceWidth, int sourceHeight)
    {
        var height = Resolutions.FirstOrDefault(r => r.Key == resolution).Height;
        if (height <= 0 || height >= sourceHeight) return (sourceWidth & ~1, sourceHeight & ~1);
        return ((int)Math.Round(sourceWidth * (double)height / sourceHeight / 2) * 2, height);
    }

    /// <summary>
    /// ffmpeg's arguments. Progress goes to stderr (the publisher reads only that) and stdin stays
    /// open, since the publisher quits ffmpeg by writing "q" to it. The audio pipe, when there is
    /// one, is raw PCM in audioFormat. WHIP takes H.264 without B-frames and 48 kHz stereo Opus.
    /// </summary>
    public static IReadOnlyList<string> BuildArgs(StreamSettings settings, int bitrateKbps,
        string? audioPipePath, WaveFormatInfo? audioFormat, string whipUrl, string bearerToken)
    {
        var fps = settings.FramerateFps.ToString(CultureInfo.InvariantCulture);
        var args = new List<string> { "-hide_banner", "-nostats", "-progress", "pipe:2" };
        args.AddRange(VideoInput(settings, fps));
        if (audioPipePath != null && audioFormat != null)
            args.AddRange(["-thread_queue_size", "1024", "-f", audioFormat.IsFloat ? "f32le" : "s16le",
                "-ar", audioFormat.SampleRate.ToString(CultureInfo.InvariantCulture),
                "-ac", audioFormat.Channels.ToString(CultureInfo.InvariantCulture), "-i", audioPipePath]);
        args.AddRange(["-map", "0:v"]);
        if (audioPipePath != null) args.AddRange(["-map", "1:a"]);

        var height = Resolutions.FirstOrDefault(r => r.Key == settings.Resolution).Height;
        // Even sides for 4:2:0; a smaller resolution scales down by height, never up.
        args.AddRange(["-vf", height > 0
            ? $"scale=-2:'min({height},trunc(ih/2)*2)',format=yuv420p"
            : "scale=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p"]);
        var kbps = bitrateKbps.ToString(CultureInfo.InvariantCulture);
        // The buffer is the time the rate may run over in a burst: shorter for lower latency.
        var bufferKbits = settings.LatencyMode switch { "UltraLowLatency" => bitrateKbps / 4, "LowLatency" => bitrateKbps / 2, _ => bitrateKbps };
        args.AddRange(["-c:v", "libx264", "-preset", X264Preset(settings.EncoderSpeed)]);
        if (settings.LatencyMode != "Normal") args.AddRange(["-tune", "zerolatency"]);
        args.AddRange(["-bf", "0", "-g", (settings.FramerateFps * 2).ToString(CultureInfo.InvariantCulture),
            "-b:v", kbps + "k", "-maxrate", kbps + "k", "-bufsize", bufferKbits.ToString(CultureInfo.InvariantCulture) + "k"]);
        if (audioPipePath != null)
            args.AddRange(["-af", "aresample=async=1", "-c:a", "libopus", "-b:a", "128k", "-ar", "48000", "-ac", "2"]);
        args.AddRange(["-f", "whip", "-strict", "experimental", "-authorization", bearerToken, whipUrl]);
        return args;
    }

    /// <summary>The screen grab of the source: gdigrab for a monitor (its place on the desktop) or a
    /// window (by title), dshow for a camera (by device name).</summary>
    private static IEnumerable<string> VideoInput(StreamSettings settings, string fps)
    {
        switch (settings.SourceType)
        {
            case "window":
                return ["-f", "gdigrab", "-framerate", fps, "-i", "title=" + settings.WindowTitle];
            case "camera":
                return ["-f", "dshow", "-framerate", fps, "-i", "video=" + settings.SourceId];
            default:
                var args = new List<string> { "-f", "gdigrab", "-framerate", fps };
                if (CaptureSources.MonitorBounds(settings.SourceId) is { } bounds)
                    args.AddRange(["-offset_x", bounds.X.ToString(CultureInfo.InvariantCulture),
                        "-offset_y", bounds.Y.ToString(CultureInfo.InvariantCulture),
                        "-video_size", bounds.Width.ToString(CultureInfo.InvariantCulture) + "x" + bounds.Height.ToString(CultureInfo.InvariantCulture)]);
                args.AddRange(["-i", "desktop"]);
                return args;
        }
    }

    /// <summary>The encoder speed setting as an x264 preset: faster ones leave more of the CPU to the game.</summary>
    private static string X264Preset(string speed) => speed switch
    {
        "Fastest" => "ultrafast",
        "Fast" => "superfast",
        "Quality" => "faster",
        "Best Quality" => "fast",
        _ => "veryfast",
    };
}
