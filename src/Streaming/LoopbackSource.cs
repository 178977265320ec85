using NAudio.Wave;
namespace HubDesktop.Streaming;

// What the stream's sound comes from: one program's sound only, everything but the Hub's own, or
// the whole output of a device.
internal static class LoopbackSource
{
    // The process whose sound counts as the Hub's own; this process unless it's set otherwise.
    public static Func<int> HubAudioProcessId { get; set; } = () => Environment.ProcessId;

    // When a per-process capture isn't possible, the next source is tried and Problem says why.
    public static async Task<(IWaveIn Wave, string? Problem)> CreateAsync(
        string? deviceId, bool excludeHub, int? onlyProcessId = null)
    {
        // Stays null when a per-process capture succeeds; otherwise it holds the last failure's
        // message.
        string? problem = null;

        // A chosen program comes first; without Windows' per-process capture it falls back.
        if (onlyProcessId is { } selected)
        {
            try
            {
                // Whatever Windows throws is treated as unsupported and falls through to the next
                // source.
                var capture = await ProcessLoopbackCapture.CreateAsync(selected, exclude: false).ConfigureAwait(false);
                Log.Info("stream sound: only the streamed window's program");
                return (capture, null);
            }
            catch (Exception e)
            {
                Log.Error("capturing only the window's sound", e);
                problem = "This version of Windows can't capture just one program's sound, so the stream has the PC's sound instead.";
            }
        }
        if (excludeHub)
        {
            try
            {
                // exclude leaves out child processes of the Hub as well as the Hub itself.
                var capture = await ProcessLoopbackCapture.CreateAsync(HubAudioProcessId(), exclude: true).ConfigureAwait(false);
                Log.Info("stream sound: everything except AC-Server Hub");
                return (capture, null);
            }
            catch (Exception e)
            {
                Log.Error("capturing everything but the Hub's sound", e);
                // When both per-process attempts fail, this message overwrites the one-program
                // message.
                problem = "This version of Windows can't leave AC-Server Hub's own sound out of the stream, so calls and YouTube Sync are in it too.";
            }
        }

        using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        // An empty or null id means the default multimedia output device.
        var device = string.IsNullOrEmpty(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia)
            : enumerator.GetDevice(deviceId);
        return (new NAudio.Wave.WasapiLoopbackCapture(device), problem);
    }
}
