namespace HubDesktop.Streaming;

/// <summary>The raw sample layout on the audio pipe, which ffmpeg can't detect and has to be told
/// (-f f32le|s16le -ar -ac).</summary>
public sealed record WaveFormatInfo(int SampleRate, int Channels, bool IsFloat);
