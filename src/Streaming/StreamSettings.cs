using System.Text.Json;

namespace HubDesktop.Streaming;

/// <summary>What to broadcast, and how - kept in the hub's own data folder.</summary>
public sealed class StreamSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string SourceType { get; set; } = "monitor";   // "monitor", "window" or "camera"
    public string SourceId { get; set; } = "";
    public string SourceLabel { get; set; } = "";
    public string WindowExe { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public bool WindowAudioOnly { get; set; } = true;
    public string Resolution { get; set; } = "Native";
    public int FramerateFps { get; set; } = 30;
    public int BitrateKbps { get; set; } = 8000;
    /// <summary>Whether the bitrate was set by hand and shouldn't follow the resolution.</summary>
    public bool BitrateManuallySet { get; set; }
    /// <summary>Whether the engine was chosen - false means the first one that works gets picked.</summary>
    public bool EngineChosen { get; set; }
    public string Engine { get; set; } = "Ffmpeg";
    public string Codec { get; set; } = "h264_sw";
    public string EncoderSpeed { get; set; } = "Balanced";
    public string LatencyMode { get; set; } = "LowLatency";
    public bool AudioEnabled { get; set; } = true;
    public string AudioDeviceId { get; set; } = "";
    public bool ExcludeHubAudio { get; set; } = true;
    /// <summary>Broadcast the desktop in HDR (captured and shared as PQ, same colours as SDR).</summary>
    public bool Hdr { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }

    /// <summary>What the stand-alone stream tool saved, to take over on the first run.</summary>
    private static string OldClientSettingsPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoStreamer", "settings.json");

    /// <summary>
    /// A shallow copy; every field is a string or value, so the copy and the original change
    /// independently.
    /// </summary>
    public StreamSettings Clone() => (StreamSettings)MemberwiseClone();

    private string _path = "";

    public static StreamSettings Load(string dataDir)
    {
        var path = Path.Combine(dataDir, "stream.json");
        StreamSettings? settings = null;
        try
        {
            if (File.Exists(path))
            {
                // A file that reads back as JSON null gives null here and falls through to
                // defaults below.
                settings = JsonSerializer.Deserialize<StreamSettings>(File.ReadAllText(path));
            }
            else if (File.Exists(OldClientSettingsPath))
            {
                // Coming from the stand-alone stream tool: keep its choices.
                settings = JsonSerializer.Deserialize<StreamSettings>(File.ReadAllText(OldClientSettingsPath));
                if (settings != null)
                {
                    // Settings taken from the old tool count as a chosen engine, so its engine
                    // stays rather than being replaced by the first one that works.
                    settings.EngineChosen = true;
                    Log.Info("stream settings taken over from the stand-alone stream client");
                }
            }
        }
        catch (Exception ex) { Log.Error("reading the stream settings", ex); }
        // A missing, unreadable or broken file gives defaults, and _path still points at
        // stream.json, so the next Save writes there, never to the old tool's file.
        settings ??= new StreamSettings();
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a side file and then moving it over means a failure partway leaves the
            // previous stream.json whole.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { Log.Error("saving the stream settings", ex); }
    }
}
