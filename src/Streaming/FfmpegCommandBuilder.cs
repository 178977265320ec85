namespace HubDesktop.Streaming;

/// <summary>The ffmpeg engine's command line, and the sizes and bitrates it picks.</summary>
internal static class FfmpegCommandBuilder
{
    /// <summary>The bitrate a resolution gets when it wasn't set by hand; "Native" follows the
    /// source's height, when it is known.</summary>
    public static int ResolveDefaultBitrateKbps(string resolution, int? sourceHeight) =>
        throw new NotImplementedException("[stream]");

    /// <summary>The size the stream goes out at, from the chosen resolution and the source's size.</summary>
    public static (int W, int H) OutputSize(string resolution, int sourceWidth, int sourceHeight) =>
        throw new NotImplementedException("[stream]");

    /// <summary>
    /// ffmpeg's arguments. Progress goes to stderr (the publisher reads only that) and stdin stays
    /// open, since the publisher quits ffmpeg by writing "q" to it. The audio pipe, when there is
    /// one, is raw PCM in preambleFormat.
    /// </summary>
    public static IReadOnlyList<string> BuildArgs(StreamSettings settings, int bitrateKbps,
        string? preamblePath, WaveFormatInfo? preambleFormat, string whipUrl, string bearerToken) =>
        throw new NotImplementedException("[stream]");
}
