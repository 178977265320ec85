/*
 * Key-and-label pairs for the stream's resolution, codec, framerate and engine choices.
 */
namespace HubDesktop.Streaming;

public record ResolutionOption(string Key, string Label);

public record CodecOption(string Key, string Label);

public record FramerateOption(int Fps, string Label);

public record EngineOption(string Key, string Label);
